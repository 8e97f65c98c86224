/*
 * Turns a collected hardware profile and an optional metrics snapshot into one OptimizationAdvice:
 * a focus, a localized headline and explanation, a preset and a short list of suggested tweaks.
 * Recommend tests conditions in a fixed order and returns at the first match: no scores, low
 * memory, a hard drive, CPU far behind GPU, GPU far behind CPU, heavy background load, and
 * otherwise a balanced verdict. SelectPreset derives the preset from the readiness score, and
 * every branch after the first exit shares it. Every text passes through Lang.T with a Russian and
 * an English form.
 */
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

// Разбор конфигурации по реальной спецификации: эта служба показывает пользователю, каков
// слабый узел его системы, какие факты это подтверждают и к какому профилю оно ведёт.
// Чистая функция без состояния — её дёшево проверять и повторно использовать.
public sealed class ProfileAdvisorService
{
    /// <summary>
    /// Only one bottleneck is reported, so branch order sets priority: a PC with 8 GB of RAM on an
    /// HDD gets the memory advice, never the storage one. A null metrics value only disables the
    /// background-process branch.
    /// </summary>
    public OptimizationAdvice Recommend(HardwareProfile hardware, SystemMetricsSnapshot? metrics = null)
    {
        // Both scores at zero or below means no scan has run, so this exit uses the Base preset.
        // If just one score is positive, the code goes on, but both CPU-versus-GPU branches stay
        // closed because they need both scores above zero.
        if (hardware.CpuScore <= 0 && hardware.GpuScore <= 0)
        {
            return new OptimizationAdvice(
                OptimizationFocus.Balanced,
                Lang.T("Нужен анализ", "Analysis required"),
                Lang.T("Характеристики ещё не собраны — запустите проверку, чтобы получить профиль под этот ПК.", "The specifications have not been collected yet — run a scan to get a profile for this PC."),
                ProPreset.Base,
                [Lang.T("Нажмите «Пересканировать» на главной.", "Press “Rescan” on the home screen.")]);
        }

        // A zero or negative refresh rate is treated as 60 Hz, which keeps the high-refresh
        // remarks (120 Hz and up) out of the texts.
        var refresh = hardware.RefreshRate > 0 ? hardware.RefreshRate : 60;
        // Without a snapshot the count is 0, below the 200 threshold, so the background branch
        // cannot fire.
        var background = metrics?.BackgroundProcessCount ?? 0;
        // Storage is judged only by a case-insensitive "HDD" substring in the type text; any other
        // value counts as not mechanical.
        var drivesSeal = hardware.StorageType.Contains("HDD", StringComparison.OrdinalIgnoreCase);
        var preset = SelectPreset(hardware.ReadinessScore);

        // A RamGb of 0 or less means the amount is unknown and skips this branch; 11.9 GB matches,
        // 12 GB does not. The 0.# format prints 7.9 as 7.9 and 16.0 as 16.
        if (hardware.RamGb > 0 && hardware.RamGb < 12)
        {
            return new OptimizationAdvice(
                OptimizationFocus.Memory,
                Lang.T($"{hardware.RamGb:0.#} ГБ памяти — узкое место", $"{hardware.RamGb:0.#} GB of memory is the bottleneck"),
                Lang.T($"Памяти меньше, чем нужно современным играм, поэтому Windows начинает выгружать данные на диск. При {hardware.CpuName.Trim()} это заметнее любых настроек графики.", $"There is less memory than modern games need, so Windows starts paging to disk. With a {hardware.CpuName.Trim()} that shows more than any graphics setting."),
                preset,
                [
                Lang.T("Закрывать фоновые программы через GameFocus во время игры", "Close background apps with GameFocus while playing"),
                Lang.T("Очистка кэшей и временных файлов в Deep Tuning", "Clear caches and temporary files in Deep Tuning"),
                Lang.T("Отключить прозрачность и анимации оболочки", "Disable shell transparency and animation"),
                Lang.T("Не включать «Держать ядро в оперативной памяти» — на этом объёме это вредит", "Do not enable “Keep the kernel in RAM” — it hurts at this amount")
                ]);
        }

        if (drivesSeal)
        {
            return new OptimizationAdvice(
                OptimizationFocus.Storage,
                Lang.T("Игры стоят на жёстком диске", "Games are installed on a hard drive"),
                Lang.T($"{hardware.StorageName.Trim()} — механический накопитель. Он даёт долгие загрузки и подгрузку текстур на лету, и это ощущается сильнее, чем разница в настройках графики.", $"{hardware.StorageName.Trim()} is a mechanical drive. It causes long load times and texture streaming hitches, which is felt more than any graphics setting."),
                preset,
                [
                Lang.T("NTFS: не обновлять время последнего доступа", "NTFS: do not update last access time"),
                Lang.T("Отключить имена 8.3", "Disable 8.3 names"),
                Lang.T("Очистка кэшей, Prefetch и шейдерных кэшей", "Clear caches, Prefetch and shader caches"),
                Lang.T("Оставить плановую оптимизацию дисков включённой", "Leave scheduled drive optimization enabled")
                ]);
        }

        // The GPU must lead by more than 6 points: CPU 50 with GPU 57 gives 56 < 57 and fires with
        // a gap of 7, while GPU 56 gives 56 < 56 and falls through.
        if (hardware.CpuScore > 0 && hardware.GpuScore > 0 && hardware.CpuScore + 6 < hardware.GpuScore)
        {
            // Always at least 7 here because of the condition above.
            var gap = hardware.GpuScore - hardware.CpuScore;
            return new OptimizationAdvice(
                OptimizationFocus.Cpu,
                Lang.T("Процессор ограничивает видеокарту", "The processor is limiting the graphics card"),
                Lang.T($"{hardware.GpuName.Trim()} сильнее процессора на {gap} пунктов, поэтому FPS упирается в {hardware.CpuName.Trim()}, а не в графику. Выигрыш даст разгрузка процессора, а не настройки картинки." + (refresh >= 120 ? $" На {refresh} Гц это особенно заметно." : string.Empty),
                $"The {hardware.GpuName.Trim()} is {gap} points ahead of the processor, so frame rate is capped by the {hardware.CpuName.Trim()}, not by graphics. Relieving the CPU wins here, image settings do not." + (refresh >= 120 ? $" At {refresh} Hz this is especially visible." : string.Empty)),
                preset,
                [
                Lang.T("Приоритет активного окна (Win32PrioritySeparation 0x26)", "Foreground window priority (Win32PrioritySeparation 0x26)"),
                Lang.T("MMCSS: игровой профиль Games — приоритет и планирование", "MMCSS Games profile — priority and scheduling"),
                Lang.T("Глобальный Power Throttling OFF", "Global Power Throttling OFF"),
                Lang.T("Закрывать фоновые программы через GameFocus", "Close background apps with GameFocus"),
                Lang.T("Отключить фоновую запись Game DVR и App Capture", "Disable Game DVR background recording and App Capture")
                ]);
        }

        // The CPU needs a lead of more than 8, wider than the GPU lead required above: CPU 60 with
        // GPU 51 gives 59 < 60 and fires, CPU 58 with GPU 50 gives 58 < 58 and falls through. CPU
        // leads of 1 to 8 and GPU leads of 1 to 6 reach the background or balanced branches.
        if (hardware.CpuScore > 0 && hardware.GpuScore > 0 && hardware.GpuScore + 8 < hardware.CpuScore)
        {
            return new OptimizationAdvice(
                OptimizationFocus.Gpu,
                Lang.T("Видеокарта ограничивает качество", "The graphics card is limiting quality"),
                Lang.T($"{hardware.CpuName.Trim()} с запасом опережает {hardware.GpuName.Trim()}, поэтому потолок задаёт графика. Процессорные твики почти ничего не изменят.", $"The {hardware.CpuName.Trim()} is comfortably ahead of the {hardware.GpuName.Trim()}, so graphics set the ceiling. CPU tweaks will change almost nothing."),
                preset,
                [
                Lang.T("Отключить Multi-Plane Overlay (частая причина микрофризов)", "Disable Multi-Plane Overlay (a common cause of micro-stutter)"),
                Lang.T("Hardware-accelerated GPU scheduling", "Hardware-accelerated GPU scheduling"),
                Lang.T("Предпочтение высокопроизводительного GPU для игры", "Prefer the high-performance GPU for the game"),
                Lang.T("Очистить шейдерные кэши NVIDIA / AMD / Intel", "Clear the NVIDIA / AMD / Intel shader caches"),
                Lang.T("Отключить Game DVR и оверлеи", "Disable Game DVR and overlays")
                ]);
        }

        // Reached only with balanced scores, enough or unknown memory and no HDD; 200 or more
        // background processes outranks the balanced verdict.
        if (background >= 200)
        {
            return new OptimizationAdvice(
                OptimizationFocus.Background,
                Lang.T($"{background} фоновых процессов", $"{background} background processes"),
                Lang.T("Железо сбалансировано, но фон отъедает заметную часть процессора и памяти. Здесь выигрыш даёт не тюнинг, а разгрузка системы.", "The hardware is balanced, but background work is eating a noticeable share of CPU and memory. The win here comes from unloading the system, not from tuning."),
                preset,
                [
                Lang.T("GameFocus: закрывать фон при запуске игры", "GameFocus: close background apps when a game starts"),
                Lang.T("Отключить лишние задачи планировщика и службы", "Disable unnecessary scheduled tasks and services"),
                Lang.T("Убрать задержку автозапуска и лишние программы из автозагрузки", "Remove the startup delay and unneeded startup programs"),
                Lang.T("Отключить телеметрию и подсказки Windows", "Disable Windows telemetry and tips")
                ]);
        }

        // Fallback for everything that passed the checks above, including a PC where only one of
        // the two scores is above zero.
        return new OptimizationAdvice(
            OptimizationFocus.Balanced,
            Lang.T("Конфигурация сбалансирована", "The configuration is balanced"),
            Lang.T($"{hardware.CpuName.Trim()} и {hardware.GpuName.Trim()} примерно равны по классу, явного узкого места нет. Подойдёт ровный профиль без перекоса." + (refresh >= 120 ? $" Дисплей {refresh} Гц — есть смысл добавить твики задержки ввода." : string.Empty), $"The {hardware.CpuName.Trim()} and {hardware.GpuName.Trim()} are of a similar class with no clear bottleneck. An even profile without a bias suits it." + (refresh >= 120 ? $" With a {refresh} Hz display it is worth adding the input latency tweaks." : string.Empty)),
            preset,
            [
            Lang.T("Игровой режим Windows и MMCSS-профиль Games", "Windows Game Mode and the MMCSS Games profile"),
            Lang.T("Отключить ускорение мыши и задержки ввода", "Disable mouse acceleration and input delays"),
            Lang.T("Отключить Game DVR и фоновую запись", "Disable Game DVR and background recording"),
            Lang.T("Сетевые твики: RSS и приоритет игрового трафика", "Network tweaks: RSS and game traffic priority")
            ]);
    }

    /// <summary>
    /// Maps readiness to a preset: 85 and above gives Optimal, any value from 1 to 84 gives
    /// Maximum, and 0 or below gives Base. Readiness 70 and readiness 20 therefore both get
    /// Maximum.
    /// </summary>
    private static ProPreset SelectPreset(int readiness)
    {
        if (readiness >= 85) return ProPreset.Optimal;
        if (readiness >= 65) return ProPreset.Maximum;
        if (readiness > 0) return ProPreset.Maximum;
        return ProPreset.Base;
    }
}
