/*
 * Builds the catalog of Boost recipes that the rest of the program evaluates against a
 * BoostContext snapshot. Each BoostAction pairs bilingual user-facing text (title, description,
 * conditions, contraindications, expected effect, rollback) with a category, risk, scope,
 * verification kind and an Evaluate delegate. Evaluate reads the context and returns
 * BoostEligibility.Yes or BoostEligibility.No, each with a reason string. The class holds no
 * state. Its private properties produce shared reason texts, and Build creates a new list of
 * actions on every call. Evaluate only decides eligibility and explains it. Applying, verifying
 * and rolling back an action happen outside these delegates.
 */
using System;
using System.Collections.Generic;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Services;

/// <summary>
/// The declarative Boost recipe catalog. Every recipe is a condition, a
/// mechanism, a verifier, a rollback and a risk. There is no timer loop and no
/// bare "FPS" hook in this file: a recipe that has no evidence simply reports
/// that the situation is not there.
/// </summary>
public static class BoostRegistry
{
    /// <summary>
    /// Shared reason for every action that needs a running game, returned whenever c.Game is null.
    /// It is an expression-bodied property, so Lang.T is called again on each read rather than the
    /// result being stored once.
    /// </summary>
    private static string NoGame => Lang.T(
        "Игра не запущена — действие применяется только во время сессии.",
        "No game is running — the action only applies during a session.");

    /// <summary>
    /// Shared reason for actions that need elevation, returned when c.IsAdministrator is false.
    /// Actions that also require a game differ in order: some test the game first and some test
    /// admin rights first, so with neither present the reason shown depends on the action.
    /// </summary>
    private static string NeedsAdmin => Lang.T(
        "Нужны права администратора.",
        "Administrator rights are required.");

    /// <summary>
    /// Shared reason for the Extreme-only actions. Each of them tests c.ExtremeArmed before
    /// anything else, so this text wins over the admin, game and per-toggle reasons whenever
    /// Extreme is not armed.
    /// </summary>
    private static string NotExtreme => Lang.T(
        "Действие только для Экстрима и только после принятия риска на его экране.",
        "The action belongs to Extreme and only after the risk is accepted on its page.");

    /// <summary>
    /// Reason used when c.GpuSaturated is true, for the foreground-quantum, timer-resolution and
    /// esports CPU-set actions. The decision comes from the GpuSaturated flag, while the text shows
    /// GpuLoadPercent formatted with "0", so a load of 97.6 prints as 98. Both interpolated strings
    /// are built before Lang.T receives them.
    /// </summary>
    private static string GpuSaturatedReason(BoostContext context) => Lang.T(
        $"Видеокарта загружена на {context.GpuLoadPercent:0}% — процессорные настройки здесь кадров не дадут.",
        $"The GPU is at {context.GpuLoadPercent:0}% — CPU-side settings win nothing here.");

    /// <summary>
    /// Returns a freshly built list on every call, so every caller gets its own BoostAction
    /// instances and delegates. The order of entries is the declaration order below. Inside each
    /// Evaluate, the checks are ternary chains read top to bottom: the first failing test decides
    /// the No reason, and Yes appears only after every earlier test has passed. Reordering those
    /// tests changes which explanation the user sees, even when the final verdict stays the same.
    /// Property patterns such as c.Storage is { Available: true, LowSpace: true } do not match a
    /// null object, so a null Storage yields No and is never dereferenced.
    /// </summary>
    public static IReadOnlyList<BoostAction> Build() =>
    [
        new BoostAction
        {
            // Ids are dotted strings grouped by area (session, power, cpu, net, extreme,
            // headroom). Every entry in this list uses a distinct Id. For this first action,
            // eligibility depends only on whether c.Game is null. The priority level, the core
            // count and the streaming state mentioned in its texts are not read by this delegate.
            // Across the list, lifted comparisons on nullable numbers, such as c.JitterMs >= 8 in
            // the Wi-Fi action, evaluate to false when the value is null, so an unmeasured value
            // leads to No there.
            Id = "boost.session.game-priority",
            Category = BoostCategory.Session,
            Title = Lang.T("Приоритет игрового процесса", "Game process priority"),
            Description = Lang.T(
                "Поднимает класс приоритета игры до Above Normal, а на многоядерном CPU при процессорном ограничении — до High.",
                "Raises the game's priority class to Above Normal, and to High on a many-core CPU when the game is CPU-bound."),
            Conditions = Lang.T("Игра запущена и опознана; High — только при CPU-bound и от 8 логических ядер.", "A recognised game is running; High only when CPU-bound and with 8 or more logical cores."),
            Contraindications = Lang.T(
                "Realtime не используется никогда: на нём поток игры вытесняет драйверы ввода и звука. High не выдаётся при активном стриме.",
                "Realtime is never used: it starves the input and audio drivers. High is not granted while a stream is live."),
            ExpectedEffect = Lang.T(
                "Меньше вытеснений игрового потока фоновыми задачами, ровнее фреймтайм.",
                "Fewer preemptions of the game thread by background work, steadier frametime."),
            RollbackText = Lang.T("Прежний класс приоритета возвращается при закрытии игры.", "The previous priority class is restored when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ProofEngine,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame) : BoostEligibility.Yes(Lang.T("Игра опознана.", "The game is recognised."))
        },

        new BoostAction
        {
            Id = "boost.session.game-highqos",
            Category = BoostCategory.Session,
            Title = Lang.T("HighQoS для горячих потоков игры", "HighQoS for the game's hot threads"),
            Description = Lang.T(
                "Ставит официальную подсказку планировщику Windows 11 только тем потокам игры, которые сейчас действительно на горячем пути: их отбирают по приросту процессорного времени, а число ограничено количеством быстрых ядер.",
                "Applies the official Windows 11 scheduler hint only to the game threads that are actually on the hot path: they are picked by their CPU-time growth and capped by the number of performance cores."),
            Conditions = Lang.T("Windows 11 (сборка 22000+) и запущенная игра.", "Windows 11 (build 22000+) with a running game."),
            Contraindications = Lang.T(
                "На Windows 10 механизм отсутствует — действие не применяется. Подсказка не выдаётся всему пулу воркеров: у движков вроде Source 2 их десятки, и объявить критичными к задержке сразу все значит заставить их конкурировать за быстрые ядра, оставив экономичные простаивать. Thread Director не переопределяется вручную.",
                "The mechanism does not exist on Windows 10, so the action is skipped. The hint is never handed to the whole worker pool: engines like Source 2 run dozens of them, and declaring all of them latency-critical only makes them compete for the performance cores while the efficiency cores idle. Thread Director is never overridden by hand."),
            ExpectedEffect = Lang.T(
                "На гибридных CPU кадровые потоки реже попадают на энергоэффективные ядра, а пул воркеров при этом продолжает ими пользоваться.",
                "On hybrid CPUs the frame-critical threads land on efficiency cores less often, while the worker pool keeps using them."),
            RollbackText = Lang.T("Подсказка снимается при закрытии игры.", "The hint is removed when the game exits."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
                    ? BoostEligibility.Yes(Lang.T("Windows 11 поддерживает подсказку.", "Windows 11 supports the hint."))
                    : BoostEligibility.No(Lang.T("Механизм есть только в Windows 11.", "The mechanism exists only on Windows 11."))
        },

        new BoostAction
        {
            Id = "boost.session.game-memory-priority",
            Category = BoostCategory.Session,
            Title = Lang.T("Приоритет памяти игры", "Game memory priority"),
            Description = Lang.T(
                "Повышает приоритет страниц игры, чтобы её рабочий набор вытеснялся последним.",
                "Raises the priority of the game's pages so its working set is the last one to be evicted."),
            Conditions = Lang.T(
                "Игра запущена, а памяти на машине не с запасом: занято от 65% либо всего меньше 16 ГБ.",
                "A game is running and memory is not abundant: 65% or more in use, or less than 16 GB installed."),
            Contraindications = Lang.T(
                "При свободной памяти не применяется — менять нечего.",
                "Not applied when memory is free; there is nothing to change."),
            ExpectedEffect = Lang.T("Меньше подгрузок текстур и микрофризов при высокой занятости памяти.", "Fewer texture reloads and micro-stutters when memory is busy."),
            RollbackText = Lang.T("Исходный приоритет памяти возвращается при закрытии игры.", "The original memory priority is restored when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ProofEngine,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : c.RamPressurePercent < 65 && c.RamTotalGb >= 16
                    ? BoostEligibility.No(Lang.T($"Памяти достаточно: {c.RamTotalGb:0.#} ГБ, занято {c.RamPressurePercent:0}%.", $"Memory is sufficient: {c.RamTotalGb:0.#} GB, {c.RamPressurePercent:0}% used."))
                    : BoostEligibility.Yes(Lang.T($"Занято памяти {c.RamPressurePercent:0}%.", $"{c.RamPressurePercent:0}% of memory is in use."))
        },

        new BoostAction
        {
            Id = "boost.session.background-hold",
            Category = BoostCategory.Background,
            Title = Lang.T("Придержать безопасный фон", "Hold back the safe background"),
            Description = Lang.T(
                "Переводит облачные синхронизаторы, обновлялки, RGB-панели и телеметрию в EcoQoS на время игры.",
                "Moves cloud sync clients, updaters, RGB panels and telemetry to EcoQoS while the game runs."),
            Conditions = Lang.T(
                "Найден хотя бы один безопасный фоновый процесс; процессов в системе много либо CPU занят.",
                "At least one safe background process was found, and either the process count is high or the CPU is busy."),
            Contraindications = Lang.T(
                "Discord, OBS, браузер с окном, лаунчеры, античиты, антивирус, звук и ввод исключены на уровне классификации. Ничего не завершается и не приостанавливается.",
                "Discord, OBS, a browser with a window, launchers, anti-cheats, security, audio and input are excluded by classification. Nothing is terminated or suspended."),
            ExpectedEffect = Lang.T("Меньше конкуренции за процессор, ровнее 1% Low.", "Less CPU competition and a steadier 1% Low."),
            RollbackText = Lang.T("Каждому процессу возвращается его исходный QoS при закрытии игры.", "Every process gets its original QoS back when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : c.LimitableBackground.Count == 0
                    ? BoostEligibility.No(Lang.T("Безопасного фона, который стоит придержать, не найдено.", "No safe background worth holding back was found."))
                    : BoostEligibility.Yes(Lang.T($"Кандидатов в фоне: {c.LimitableBackground.Count}.", $"{c.LimitableBackground.Count} background candidates."))
        },

        new BoostAction
        {
            Id = "boost.session.background-dynamic",
            Category = BoostCategory.Background,
            Title = Lang.T("Динамическое ограничение фона", "Dynamic background limiting"),
            Description = Lang.T(
                "Следит за фреймтаймом и загрузкой CPU во время игры: если фон начинает мешать — ограничение усиливается, если запас есть — ослабляется.",
                "Watches frametime and CPU load during the game: tightens the limit when the background starts to interfere, relaxes it when there is headroom."),
            Conditions = Lang.T(
                "Игра запущена, EcoQoS поддерживается, найден безопасный фон.",
                "A game is running, EcoQoS is supported and safe background processes exist."),
            Contraindications = Lang.T(
                "Не трогает whitelist и процессы игры. При активном стриме кодировщик и его источники выведены из-под ограничения полностью.",
                "Never touches the whitelist or the game's own processes. While streaming, the encoder and its sources are fully exempt."),
            ExpectedEffect = Lang.T(
                "Ограничение ровно тогда, когда фон реально мешает, и ноль вмешательства, когда ресурсов хватает.",
                "Limiting exactly when the background actually interferes, and no interference when resources are sufficient."),
            RollbackText = Lang.T(
                "Все затронутые процессы возвращаются в исходное состояние при закрытии игры и при следующем запуске после сбоя.",
                "Every touched process is restored when the game exits, and on the next start after a crash."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : !BoostProcessTools.EcoQosSupported ? BoostEligibility.No(Lang.T("Сборка Windows не поддерживает EcoQoS.", "This Windows build has no EcoQoS."))
                : c.LimitableBackground.Count == 0 ? BoostEligibility.No(Lang.T("Ограничивать нечего.", "There is nothing to limit."))
                : BoostEligibility.Yes(Lang.T("Фон под наблюдением сессии.", "The background is watched during the session."))
        },

        new BoostAction
        {
            Id = "boost.power.session-plan",
            Category = BoostCategory.Power,
            Title = Lang.T("Схема питания на время игры", "Power plan for the game session"),
            Description = Lang.T(
                "Создаёт отдельную обратимую схему питания на время сессии: без парковки ядер, с готовым к нагрузке буст-режимом.",
                "Creates a separate revertible power plan for the session: no core parking and a boost mode that is ready for load."),
            Conditions = Lang.T(
                "Настольный ПК либо ноутбук от сети. Права администратора и читаемая текущая схема.",
                "A desktop, or a laptop on AC power. Administrator rights and a readable current plan."),
            Contraindications = Lang.T(
                "На батарее не применяется: заряд уходит быстрее, а частоты всё равно упираются в тепловой пакет. C-состояния не запрещаются — это забирает буст-бюджет. HPET и настройки BCD не трогаются.",
                "Never applied on battery: it drains the charge while clocks stay capped by the thermal budget. C-states are not blocked — that would eat the boost budget. HPET and BCD settings are left alone."),
            ExpectedEffect = Lang.T("Быстрее реакция частот на нагрузку, меньше просадок в начале боя.", "Faster clock response to load and fewer dips at the start of a fight."),
            RollbackText = Lang.T("Исходная схема возвращается при закрытии игры; временная схема удаляется.", "The original plan is restored when the game exits and the temporary plan is deleted."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            RequiresElevation = true,
            Verification = BoostVerification.ReadBack,
            Evaluate = c => !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : c.OnBattery ? BoostEligibility.No(Lang.T("Ноутбук работает от батареи — производительная схема здесь съест заряд, а частоты упрутся в тепловой пакет.", "The laptop is on battery — a performance plan would drain it while clocks stay capped by the thermal budget."))
                : BoostEligibility.Yes(c.IsLaptop ? Lang.T("Ноутбук подключён к сети.", "The laptop is on AC power.") : Lang.T("Настольный ПК.", "Desktop PC."))
        },

        new BoostAction
        {
            Id = "boost.power.battery-guard",
            Category = BoostCategory.Power,
            Title = Lang.T("Питание от батареи", "Running on battery"),
            Description = Lang.T(
                "Пока ноутбук на батарее, Smart Core не переключает схему питания и не поднимает лимиты — это дало бы нагрев и расход заряда вместо кадров.",
                "While the laptop is on battery Smart Core does not switch the power plan or raise limits — that would cost heat and charge instead of frames."),
            Conditions = Lang.T("Обнаружена батарея и питание не от сети.", "A battery is present and AC power is disconnected."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T("Подключите зарядку — Smart Core применит игровую схему питания.", "Plug the charger in and Smart Core will apply the gaming power plan."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c is { IsLaptop: true, OnBattery: true }
                ? BoostEligibility.Yes(Lang.T("Питание от батареи.", "On battery power."))
                : BoostEligibility.No(Lang.T("Питание от сети.", "On AC power."))
        },

        new BoostAction
        {
            Id = "boost.cpu.foreground-quantum",
            Category = BoostCategory.CpuScheduling,
            Title = Lang.T("Квант активного окна", "Foreground quantum"),
            Description = Lang.T(
                "Win32PrioritySeparation = 0x26: короткий переменный квант и тройное усиление активного процесса — документированная настройка планировщика Windows.",
                "Win32PrioritySeparation = 0x26: a short variable quantum with a 3x foreground boost — a documented Windows scheduler setting."),
            Conditions = Lang.T(
                "Игра упирается в процессор или в фоновую нагрузку, видеокарта не загружена под потолок, значение отличается от игрового.",
                "The game is CPU-bound or background-bound, the GPU is not saturated and the current value differs from the gaming one."),
            Contraindications = Lang.T(
                "Не применяется на GPU-bound: там процессорные твики кадров не дают. Не применяется без прав администратора и без читаемого исходного значения.",
                "Not applied when GPU-bound: CPU tweaks win nothing there. Not applied without administrator rights or a readable original value."),
            ExpectedEffect = Lang.T("Активная игра реже уступает квант фоновым потокам.", "The active game yields its quantum to background threads less often."),
            RollbackText = Lang.T("Исходное значение реестра возвращается через снимок Stability Guard.", "The original registry value is restored from the Stability Guard snapshot."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Persistent,
            RequiresElevation = true,
            Verification = BoostVerification.ReadBack,
            Evaluate = c => !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : c.GpuSaturated ? BoostEligibility.No(GpuSaturatedReason(c))
                : c.Bottleneck.Is(BottleneckKind.CpuBound) || c.Bottleneck.Is(BottleneckKind.BackgroundLimited) || c.Bottleneck.Is(BottleneckKind.Mixed)
                    ? BoostEligibility.Yes(Lang.T("Ограничивает процессор.", "The CPU is the limit."))
                    : BoostEligibility.No(Lang.T("Ограничение не процессорное: " + c.Bottleneck.Title.ToLowerInvariant() + ".", "The bottleneck is not the CPU: " + c.Bottleneck.Title.ToLowerInvariant() + "."))
        },

        new BoostAction
        {
            Id = "boost.cpu.timer-resolution",
            Category = BoostCategory.CpuScheduling,
            Title = Lang.T("Не игнорировать таймер игры", "Honor the game's timer resolution"),
            Description = Lang.T(
                "Windows 11 по умолчанию отклоняет запрос приложения на разрешение системного таймера в 1 мс. Действие снимает это игнорирование для процесса игры — свой запрос программа не создаёт.",
                "Windows 11 rejects an application's request for a 1 ms system timer by default. This action lifts that rejection for the game's process — the app never raises a request of its own."),
            Conditions = Lang.T(
                "Windows 11 (сборка 22000+), игра запущена, питание от сети, видеокарта не под потолком.",
                "Windows 11 (build 22000+), a running game, AC power and a GPU that is not saturated."),
            Contraindications = Lang.T(
                "На батарее не применяется: более частые прерывания таймера съедают заряд. Глобальное разрешение таймера в системе не меняется — только отношение Windows к запросу самой игры.",
                "Not applied on battery: a finer timer interval drains it. The system-wide timer resolution is never changed — only how Windows treats the game's own request."),
            ExpectedEffect = Lang.T(
                "Ровнее шаг фреймтайма у движков, которые считают кадр по таймеру: это видно в 1% Low, а не в среднем FPS.",
                "A steadier frametime step for engines that pace frames off the timer — visible in 1% Low rather than in average FPS."),
            RollbackText = Lang.T("Исходное состояние QoS процесса возвращается при закрытии игры.", "The process's original QoS state is restored when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ProofEngine,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
                    ? BoostEligibility.No(Lang.T("На Windows 10 запрос таймера и так не игнорируется — менять нечего.", "Windows 10 does not ignore the request in the first place, so there is nothing to change."))
                : c.OnBattery ? BoostEligibility.No(Lang.T("Питание от батареи — более частый таймер здесь только съест заряд.", "On battery power a finer timer would only drain the charge."))
                : c.GpuSaturated ? BoostEligibility.No(GpuSaturatedReason(c))
                : BoostEligibility.Yes(Lang.T("Windows 11 и питание от сети.", "Windows 11 on AC power."))
        },

        new BoostAction
        {
            Id = "boost.cpu.esports-cpusets",
            Category = BoostCategory.CpuScheduling,
            Title = Lang.T("Быстрые ядра для киберспортивной игры", "Performance cores for an esports title"),
            Description = Lang.T(
                "Через CPU Sets предлагает игре лучшие ядра: производительные на гибридном Intel и чиплет с большим кэшем на AMD с 3D V-Cache. Это подсказка планировщику, а не жёсткая маска affinity.",
                "Uses CPU Sets to steer the game to the best cores: the performance cores on hybrid Intel and the larger-cache chiplet on AMD with 3D V-Cache. This is a scheduler hint, not a hard affinity mask."),
            Conditions = Lang.T(
                "Windows 11, класс игры — киберспорт, процессорное ограничение и процессор, у которого ядра действительно разные: гибридный либо с разным кэшем у чиплетов.",
                "Windows 11, an esports-class title, a CPU bottleneck and a CPU whose cores genuinely differ: hybrid, or with different cache per chiplet."),
            Contraindications = Lang.T(
                "Не применяется к тяжело многопоточным играм: у них E-ядра заняты полезной работой, и отбирать их — терять кадры. Ядра не отключаются, случайные маски affinity не выставляются, Thread Director не ломается.",
                "Never applied to heavily threaded games: their E-cores are doing useful work and taking them away costs frames. No cores are disabled, no arbitrary affinity masks are set and Thread Director is left intact."),
            ExpectedEffect = Lang.T("Ниже задержка на паре горячих потоков в соревновательных играх.", "Lower latency on the couple of hot threads that competitive titles depend on."),
            RollbackText = Lang.T("Исходный выбор CPU Sets возвращается при закрытии игры.", "The original CPU Set selection is restored when the game exits."),
            Risk = BoostRisk.Medium,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ProofEngine,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? BoostEligibility.No(Lang.T("CPU Sets требуют Windows 11.", "CPU Sets need Windows 11."))
                : !c.HasCoreChoice ? BoostEligibility.No(Lang.T("Процессор однородный — выбирать нечего.", "The CPU is homogeneous, so there is nothing to select."))
                : !c.GameClass.Equals("esports", StringComparison.OrdinalIgnoreCase) ? BoostEligibility.No(Lang.T("Игра не киберспортивного класса: отбирать у неё энергоэффективные ядра значит терять кадры.", "This is not an esports title: taking its efficiency cores away would cost frames."))
                : c.Game.GameId.Equals("cs2", StringComparison.OrdinalIgnoreCase) || c.Game.GameId.Equals("dota2", StringComparison.OrdinalIgnoreCase)
                    ? BoostEligibility.No(Lang.T("Source 2 активно использует worker-потоки: ограничение всего процесса P-ядрами уменьшает ширину планировщика и может снижать FPS.", "Source 2 actively uses worker threads: constraining the whole process to P-cores reduces scheduler width and can lower FPS."))
                    : c.GpuSaturated ? BoostEligibility.No(GpuSaturatedReason(c))
                    : BoostEligibility.Yes(Lang.T("Гибридный CPU и киберспортивная игра.", "A hybrid CPU with an esports title."))
        },

        new BoostAction
        {
            Id = "boost.background.maintenance-hold",
            Category = BoostCategory.Storage,
            Title = Lang.T("Пауза планового обслуживания Windows", "Pause Windows scheduled maintenance"),
            Description = Lang.T(
                "На время сессии приостанавливает автоматическое обслуживание: дефрагментацию и TRIM, индексацию, проверки целостности и фоновые сканы.",
                "Pauses automatic maintenance for the session: defragmentation and TRIM, indexing, integrity checks and background scans."),
            Conditions = Lang.T("Права администратора и запущенная игра.", "Administrator rights and a running game."),
            Contraindications = Lang.T(
                "Службы не отключаются, расписания не удаляются, Defender и Windows Update не трогаются. Пауза снимается сразу после сессии.",
                "No services are disabled, no schedules are deleted, and Defender and Windows Update are untouched. The pause is lifted right after the session."),
            ExpectedEffect = Lang.T("Пропадает источник подгрузок посреди боя на медленных и заполненных дисках.", "Removes a source of mid-fight hitching on slow and full drives."),
            RollbackText = Lang.T("Значение политики возвращается по снимку; после аварийного закрытия — при следующем запуске.", "The policy value is restored from the snapshot, and after a crash on the next start."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            RequiresElevation = true,
            Verification = BoostVerification.ReadBack,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : c.IsAdministrator ? BoostEligibility.Yes(Lang.T("Обслуживание можно приостановить на время сессии.", "Maintenance can be paused for the session."))
                : BoostEligibility.No(NeedsAdmin)
        },

        new BoostAction
        {
            Id = "boost.background.startup-advice",
            Category = BoostCategory.Background,
            Title = Lang.T("Автозагрузка перегружена", "The startup list is crowded"),
            Description = Lang.T(
                "Часть программ стартует вместе с Windows и держит процессор и диск всё время работы. Smart Core их не удаляет — это решение пользователя.",
                "Some programs start with Windows and keep the CPU and disk busy the whole time. Smart Core does not remove them — that is the user's call."),
            Conditions = Lang.T("В системе больше 180 процессов и найден безопасный фон.", "More than 180 processes are running and safe background apps were found."),
            Contraindications = Lang.T("Ничего не отключается автоматически.", "Nothing is disabled automatically."),
            ExpectedEffect = Lang.T("Разовая чистка автозагрузки убирает нагрузку насовсем, а не на одну сессию.", "Cleaning the startup list once removes the load permanently, not just for one session."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.BackgroundProcessCount >= 180 && c.LimitableBackground.Count >= 3
                ? BoostEligibility.Yes(Lang.T($"Процессов в системе: {c.BackgroundProcessCount}.", $"{c.BackgroundProcessCount} processes are running."))
                : BoostEligibility.No(Lang.T("Автозагрузка в норме.", "The startup list is fine."))
        },

        new BoostAction
        {
            Id = "boost.memory.pressure-trim",
            Category = BoostCategory.Memory,
            Title = Lang.T("Снизить давление памяти", "Relieve memory pressure"),
            Description = Lang.T(
                "Один проход по рабочим наборам безопасного фона: страницы уходят в резервный список Windows, откуда возвращаются без обращения к диску.",
                "A single pass over the safe background working sets: pages move to the Windows standby list and come back without touching the disk."),
            Conditions = Lang.T("Занято от 82% оперативной памяти.", "82% or more of physical memory is in use."),
            Contraindications = Lang.T(
                "Никаких циклов «очистки RAM» по таймеру: они выбрасывают горячие страницы игры и дают подгрузки. Игра, лаунчер, античит и кодировщик не затрагиваются. Файл подкачки не отключается.",
                "No timer-driven \"RAM cleaner\" cycles: they evict the game's hot pages and cause hitching. The game, launcher, anti-cheat and encoder are untouched. The pagefile is never disabled."),
            ExpectedEffect = Lang.T("Меньше вероятность фризов из-за нехватки памяти. Итог подтверждает Proof Engine.", "Lower chance of stutter caused by memory shortage. Proof Engine confirms the outcome."),
            RollbackText = Lang.T("Настроек не остаётся: Windows сама возвращает страницы из резервного списка.", "No settings are left behind: Windows returns the pages from the standby list itself."),
            Risk = BoostRisk.Medium,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ProofEngine,
            Evaluate = c => c.RamPressurePercent >= 82
                ? BoostEligibility.Yes(Lang.T($"Занято памяти {c.RamPressurePercent:0}%.", $"{c.RamPressurePercent:0}% of memory is used."))
                : BoostEligibility.No(Lang.T($"Памяти достаточно — занято {c.RamPressurePercent:0}%, вмешательство навредит.", $"Memory is sufficient — {c.RamPressurePercent:0}% used, interfering would hurt."))
        },

        new BoostAction
        {
            Id = "boost.memory.pagefile-guard",
            Category = BoostCategory.Memory,
            Title = Lang.T("Файл подкачки отключён", "The pagefile is disabled"),
            Description = Lang.T(
                "Без файла подкачки современные игры падают при исчерпании commit, а Windows начинает убивать процессы. Smart Core его не трогает — это решение пользователя.",
                "Without a pagefile modern games crash when the commit charge runs out and Windows starts killing processes. Smart Core does not touch it — that is the user's call."),
            Conditions = Lang.T("В конфигурации Windows не задан ни один файл подкачки.", "The Windows configuration lists no pagefile at all."),
            Contraindications = Lang.T("Smart Core никогда не отключает и не переразмечает файл подкачки сам.", "Smart Core never disables or resizes the pagefile on its own."),
            ExpectedEffect = Lang.T("Верните управление размером системе — это уберёт вылеты по нехватке commit.", "Hand the size back to the system to remove out-of-commit crashes."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c is { PagefileAutomatic: false, PagefileSizeGb: <= 0 }
                ? BoostEligibility.Yes(Lang.T("Файл подкачки не найден.", "No pagefile was found."))
                : BoostEligibility.No(Lang.T("Файл подкачки настроен.", "The pagefile is configured."))
        },

        new BoostAction
        {
            Id = "boost.io.low-disk-space",
            Category = BoostCategory.Storage,
            Title = Lang.T("Диск с игрой почти заполнен", "The game drive is nearly full"),
            Description = Lang.T(
                "На заполненном разделе тормозит и потоковая подгрузка, и файл подкачки, и shader-кэш. Это ограничение железа, а не настроек.",
                "A full volume slows down texture streaming, the pagefile and the shader cache alike. That is a hardware limit, not a settings problem."),
            Conditions = Lang.T("Свободно меньше 10% раздела или меньше 20 ГБ.", "Less than 10% of the volume, or less than 20 GB, is free."),
            Contraindications = Lang.T("Никаких «SSD-твиков» и принудительной дефрагментации Smart Core не выполняет.", "Smart Core performs no \"SSD tweaks\" and no forced defragmentation."),
            ExpectedEffect = Lang.T("Освободите место — это уберёт подгрузки, которых не уберёт ни один твик.", "Free up space: it removes hitching that no tweak can remove."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.Storage is { Available: true, LowSpace: true }
                ? BoostEligibility.Yes(Lang.T($"Свободно {c.Storage!.FreeSpaceGb:0.#} ГБ из {c.Storage.TotalSpaceGb:0.#} ГБ.", $"{c.Storage!.FreeSpaceGb:0.#} GB free of {c.Storage.TotalSpaceGb:0.#} GB."))
                : BoostEligibility.No(Lang.T("Места на диске достаточно.", "There is enough disk space."))
        },

        new BoostAction
        {
            Id = "boost.gpu.background-hold",
            Category = BoostCategory.Gpu,
            Title = Lang.T("Ограничить фоновых потребителей видеокарты", "Limit background GPU consumers"),
            Description = Lang.T(
                "Переводит невидимые вспомогательные процессы браузера в EcoQoS, пока видеопамять под давлением.",
                "Moves invisible browser helper processes to EcoQoS while video memory is under pressure."),
            Conditions = Lang.T("Занято от 88% видеопамяти и найдены фоновые процессы браузера.", "88% or more of VRAM is used and browser background processes are present."),
            Contraindications = Lang.T(
                "Видимое окно браузера не трогается. При активном стриме действие не применяется вовсе: источники браузера OBS обязаны работать в полном режиме. Параметры драйверов NVIDIA и AMD не меняются.",
                "A visible browser window is untouched. The action is skipped entirely while streaming, because OBS browser sources must run at full speed. NVIDIA and AMD driver settings are never changed."),
            ExpectedEffect = Lang.T("Освобождается часть видеопамяти, уходит источник фризов при её нехватке.", "Frees some video memory and removes a source of stutter when VRAM is short."),
            RollbackText = Lang.T("Исходный QoS возвращается при закрытии игры.", "The original QoS is restored when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : c.StreamActive ? BoostEligibility.No(Lang.T("Идёт стрим — источники браузера OBS должны работать без ограничений.", "A stream is live: the OBS browser sources must run unrestricted."))
                : c.VramPressurePercent < 88 ? BoostEligibility.No(Lang.T($"Видеопамяти хватает — занято {c.VramPressurePercent:0}%.", $"VRAM is sufficient — {c.VramPressurePercent:0}% used."))
                : BoostEligibility.Yes(Lang.T($"Занято видеопамяти {c.VramPressurePercent:0}%.", $"{c.VramPressurePercent:0}% of VRAM is used."))
        },

        new BoostAction
        {
            Id = "boost.gpu.vram-pressure",
            Category = BoostCategory.Gpu,
            Title = Lang.T("Не хватает видеопамяти", "Video memory is short"),
            Description = Lang.T(
                "Видеопамять заполнена почти полностью — это и есть причина фризов. Ни один системный твик её не добавит: снижайте текстуры и разрешение теней.",
                "VRAM is almost full, and that is what the stutter comes from. No system tweak can add more: lower texture and shadow settings."),
            Conditions = Lang.T("Занято от 92% видеопамяти во время игры.", "92% or more of VRAM is used during the game."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T("Честная причина вместо обещания прироста от процессорных настроек.", "An honest cause instead of a promise of gains from CPU settings."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.VramPressurePercent >= 92
                ? BoostEligibility.Yes(Lang.T($"Занято видеопамяти {c.VramPressurePercent:0}%.", $"{c.VramPressurePercent:0}% of VRAM is used."))
                : BoostEligibility.No(Lang.T("Видеопамяти достаточно.", "There is enough VRAM."))
        },

        new BoostAction
        {
            Id = "boost.net.game-qos",
            Category = BoostCategory.Network,
            Title = Lang.T("Приоритет игрового трафика", "Game traffic priority"),
            Description = Lang.T(
                "Временная политика QoS помечает трафик игры DSCP-приоритетом, пока сессия активна.",
                "A temporary QoS policy tags the game's traffic with a DSCP priority while the session is active."),
            Conditions = Lang.T("Сетевая игра, права администратора, живое подключение.", "An online game, administrator rights and a live connection."),
            Contraindications = Lang.T(
                "Никаких универсальных TCP-твиков реестра. Если проблема на маршруте провайдера, действие не применяется и Smart Core говорит об этом прямо.",
                "No blanket TCP registry tweaks. When the problem is on the provider's route, the action is skipped and Smart Core says so plainly."),
            ExpectedEffect = Lang.T("Пакеты игры обходят фоновую очередь на локальном узле.", "The game's packets skip the background queue on the local host."),
            RollbackText = Lang.T("Политика удаляется при закрытии игры.", "The policy is removed when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            RequiresElevation = true,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : c.PingMs is null ? BoostEligibility.No(Lang.T("Сетевой активности игры не видно.", "No network activity from the game was seen."))
                : BoostEligibility.Yes(Lang.T("Игра работает по сети.", "The game is online."))
        },

        new BoostAction
        {
            Id = "boost.net.background-shaper",
            Category = BoostCategory.Network,
            Title = Lang.T("Ограничить фоновые загрузки", "Cap background downloads"),
            Description = Lang.T(
                "Ограничивает полосу пользовательским процессам, которые реально занимают канал во время игры.",
                "Caps the bandwidth of user processes that actually occupy the link during the game."),
            Conditions = Lang.T("Джиттер или потери выше нормы, либо найдена активная фоновая загрузка.", "Jitter or loss is above normal, or an active background download was found."),
            Contraindications = Lang.T("Ограничиваются только пользовательские программы, не системные службы. Windows Update не отключается.", "Only user programs are capped, never system services. Windows Update is not disabled."),
            ExpectedEffect = Lang.T("Пропадает источник скачков пинга, если канал занимал не провайдер, а собственная загрузка.", "Removes a source of ping spikes when the link was occupied by a local download rather than by the provider."),
            RollbackText = Lang.T("Ограничение снимается при закрытии игры.", "The cap is lifted when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            RequiresElevation = true,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Game is null ? BoostEligibility.No(NoGame)
                : !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : c.JitterMs.GetValueOrDefault() < 8 && c.PacketLossPercent.GetValueOrDefault() <= 0 && c.LimitableBackground.Count == 0
                    ? BoostEligibility.No(Lang.T("Сеть спокойна, фоновых загрузок не видно.", "The network is calm and no background downloads are visible."))
                    : BoostEligibility.Yes(Lang.T($"Джиттер {c.JitterMs.GetValueOrDefault():0.#} мс · потери {c.PacketLossPercent.GetValueOrDefault():0.#}%.", $"Jitter {c.JitterMs.GetValueOrDefault():0.#} ms · loss {c.PacketLossPercent.GetValueOrDefault():0.#}%."))
        },

        new BoostAction
        {
            Id = "boost.net.route-report",
            Category = BoostCategory.Network,
            Title = Lang.T("Проблема на стороне провайдера или маршрута", "The problem is on the provider or the route"),
            Description = Lang.T(
                "Локальная сеть чистая, а потери и джиттер начинаются дальше по маршруту. Настройками Windows это не лечится, и выдавать твики за исправление Smart Core не станет.",
                "The local network is clean while loss and jitter start further along the route. Windows settings cannot fix that, and Smart Core will not pass tweaks off as a fix."),
            Conditions = Lang.T("Потери или джиттер выше нормы при спокойном локальном сегменте.", "Loss or jitter is above normal while the local segment is calm."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T("Обход маршрута в Network Lab называет узел, с которого начинается потеря.", "The route trace in Network Lab names the hop where the loss starts."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c =>
            {
                // A missing jitter measurement is treated as 0 ms. Together with the loss default
                // below, an action with no network data at all falls into the "route is fine"
                // branch instead of reporting a problem.
                double jitter = c.JitterMs ?? 0;
                // Missing loss data is treated as 0%. Example: a loss of 2.5 with JitterMs null
                // gives loss 2.5 and jitter 0. The loss exceeds 1, so the method goes past the
                // first guard even though jitter was never measured.
                double loss = c.PacketLossPercent ?? 0;

                // Both values must be inside their limits for the route to count as healthy: loss
                // up to and including 1%, and jitter strictly under 12 ms. Loss of exactly 1
                // passes, but jitter of exactly 12 does not. Loss 0.5 with jitter 15 therefore
                // continues to the checks below, as does loss 1.5 with jitter 3.
                if (loss <= 1 && jitter < 12)
                {
                    // This early exit happens before LocalSegmentMeasured is read. A calm route
                    // therefore never produces the "not checked yet" prompt, even if no route
                    // trace has been done.
                    return BoostEligibility.No(Lang.T("Маршрут в норме.", "The route is fine."));
                }

                // When the local segment has not been traced, the action still reports Yes,
                // because the symptoms are real, but the reason only asks the user to trace the
                // route. This test comes before LocalNetworkClean, so that flag is read only after
                // a measurement exists.
                if (!c.LocalSegmentMeasured)
                {
                    // The "0.#" format keeps at most one decimal: loss 2.0 prints as 2 and jitter
                    // 14.46 prints as 14.5. The same numbers come from the defaulted locals, so an
                    // unmeasured value shows as 0 here.
                    return BoostEligibility.Yes(Lang.T(
                        $"Потери {loss:0.#}% · джиттер {jitter:0.#} мс. Где именно теряется время, пока не проверено — пройдите маршрут в Network Lab.",
                        $"Loss {loss:0.#}% · jitter {jitter:0.#} ms. Where exactly the time is lost has not been checked yet — trace the route in Network Lab."));
                }

                // A measured segment that is not clean places the fault in the home network. In
                // that case this action says No and gives the home-network reason. The
                // local-segment action's Evaluate then returns Yes for the same !LocalNetworkClean
                // state, whatever the loss and jitter are. When loss or jitter is high, the two
                // actions therefore point at different places and do not both return Yes.
                if (!c.LocalNetworkClean)
                {
                    // This branch is reached only when loss or jitter is over the limits, the
                    // segment was measured, and it is not clean. The reason tells the user to look
                    // at the home network rather than the provider.
                    return BoostEligibility.No(Lang.T(
                        "Проблема нашлась в домашней сети, а не на маршруте.",
                        "The problem was found in the home network, not on the route."));
                }

                // A positive hop number appends a sentence naming the hop and ProblemZoneText;
                // zero or a negative value appends nothing. The text starts with a space so it
                // follows the period of the main sentence directly. Example: hop 4 gives " The
                // first bad hop is 4 (…)." after "…with a clean local segment."
                string where = c.FirstProblemHop > 0
                    ? Lang.T($" Первый проблемный узел — {c.FirstProblemHop} ({c.ProblemZoneText}).", $" The first bad hop is {c.FirstProblemHop} ({c.ProblemZoneText}).")
                    : "";

                // The only outcome that blames the route with evidence behind it: the limits are
                // exceeded and the local segment was measured clean. The optional hop sentence is
                // placed at the end of both language variants.
                return BoostEligibility.Yes(Lang.T(
                    $"Потери {loss:0.#}% · джиттер {jitter:0.#} мс при чистом локальном сегменте.{where}",
                    $"Loss {loss:0.#}% · jitter {jitter:0.#} ms with a clean local segment.{where}"));
            }
        },

        new BoostAction
        {
            Id = "boost.net.bufferbloat",
            Category = BoostCategory.Network,
            Title = Lang.T("Канал раздувает задержку под нагрузкой", "The link inflates latency under load"),
            Description = Lang.T(
                "Замер показал bufferbloat: в покое пинг один, а стоит чему-то занять канал — он вырастает в разы. Причина не в игре и не в Windows, а в очереди на маршрутизаторе: он копит пакеты вместо того, чтобы их отбрасывать, и пакеты игры ждут в этой очереди наравне с загрузкой.",
                "The measurement found bufferbloat: the ping is one thing at idle and multiplies the moment something occupies the link. The cause is neither the game nor Windows but the router queue: it hoards packets instead of dropping them, and the game's packets wait in that queue along with the download."),
            Conditions = Lang.T("Тест Network Lab измерил рост задержки под нагрузкой выше 40 мс.", "The Network Lab test measured over 40 ms of added latency under load."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T(
                "Пока канал свободен, скачков нет. Ограничение фоновых загрузок на время игры убирает большую часть эпизодов; полностью это лечится включением SQM/Smart Queue на роутере, если он это умеет.",
                "While the link is free there are no spikes. Capping background downloads during the game removes most episodes; the full fix is SQM/Smart Queue on the router, if it supports it."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.BufferbloatMs >= 40
                ? BoostEligibility.Yes(Lang.T($"Под нагрузкой задержка растёт на {c.BufferbloatMs:0} мс.", $"Under load the latency grows by {c.BufferbloatMs:0} ms."))
                : BoostEligibility.No(c.BufferbloatMs > 0 ? Lang.T("Канал держит задержку под нагрузкой.", "The link holds its latency under load.") : Lang.T("Рост задержки под нагрузкой не измерялся.", "Added latency under load has not been measured."))
        },

        new BoostAction
        {
            Id = "boost.net.wireless",
            Category = BoostCategory.Network,
            Title = Lang.T("Игра идёт по Wi-Fi", "The game is running over Wi-Fi"),
            Description = Lang.T(
                "Беспроводное соединение даёт скачки задержки само по себе, без всякой нагрузки: помехи соседних сетей, переключение между точками, повторные передачи на слабом сигнале. Ни одна программная настройка это не убирает — она может только не мешать.",
                "A wireless link produces latency spikes on its own, with no load at all: interference from neighbouring networks, roaming between access points, retransmissions on a weak signal. No software setting removes that — it can only avoid making it worse."),
            Conditions = Lang.T("Активное подключение — беспроводное.", "The active connection is wireless."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T(
                "Кабель убирает такие скачки целиком. Если кабель невозможен — диапазон 5 ГГц и канал, свободный от соседей, дают заметно меньше повторных передач.",
                "A cable removes such spikes entirely. Where a cable is impossible, the 5 GHz band and a channel free of neighbours produce noticeably fewer retransmissions."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.WirelessLink && c.JitterMs >= 8
                ? BoostEligibility.Yes(Lang.T($"Беспроводное подключение · джиттер {c.JitterMs:0.#} мс.", $"Wireless link · jitter {c.JitterMs:0.#} ms."))
                : BoostEligibility.No(c.WirelessLink ? Lang.T("Wi-Fi держит задержку ровно.", "The Wi-Fi is holding its latency steady.") : Lang.T("Подключение проводное.", "The connection is wired."))
        },

        new BoostAction
        {
            Id = "boost.net.guard-shape",
            Category = BoostCategory.Network,
            Title = Lang.T("Придержать источник скачков пинга", "Hold back the source of ping spikes"),
            Description = Lang.T(
                "Сетевой сторож следит за пингом до игрового сервера и разбирает каждый скачок. Когда объём трафика одной программы совпадает с ростом нагрузки на канале в момент скачка — и совпадает повторно, — эта программа получает EcoQoS и пониженный приоритет на время сессии.",
                "Network Guard watches the ping to the game server and takes apart every spike. When one program's traffic volume matches the link load at the moment of a spike — and matches again — that program gets EcoQoS and a lowered priority for the session."),
            Conditions = Lang.T("Функция PRO. Нужен повторившийся виновник с совпадением по объёму выше порога.", "A PRO feature. Requires a repeat culprit whose volume match is above the threshold."),
            Contraindications = Lang.T("Защищённые процессы, голосовые чаты и античиты в кандидаты не попадают.", "Protected processes, voice chats and anti-cheats never become candidates."),
            ExpectedEffect = Lang.T("Загрузка перестаёт выигрывать очередь у игры: пакеты матча уходят раньше, и скачок не повторяется.", "The download stops winning the queue against the game: match packets leave first and the spike does not repeat."),
            RollbackText = Lang.T("EcoQoS и приоритет возвращаются при выходе из игры.", "EcoQoS and the priority are restored when the game exits."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.Settings.EnableNetworkGuardShaping
                ? BoostEligibility.Yes(Lang.T("Сторож назовёт виновника, когда поймает повтор.", "The guard names a culprit once it catches a repeat."))
                : BoostEligibility.No(Lang.T("Придерживание источника скачков выключено.", "Holding back the spike source is off."))
        },

        new BoostAction
        {
            Id = "boost.net.local-segment",
            Category = BoostCategory.Network,
            Title = Lang.T("Проблема в домашней сети", "The problem is in the home network"),
            Description = Lang.T(
                "Обход маршрута нашёл потерю или лишнюю задержку на первом же участке — до роутера включительно. Это единственный случай, когда сеть чинится своими руками, и говорить про провайдера здесь было бы неправдой.",
                "The route trace found loss or extra latency on the very first segment — the router and everything before it. This is the one case where the network is fixable by hand, and blaming the provider here would be untrue."),
            Conditions = Lang.T("Обход маршрута выполнен, и первый проблемный узел относится к домашней сети.", "The route has been traced and the first bad hop belongs to the home network."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T(
                "Кабель вместо Wi-Fi, другой канал точки доступа и снятые фоновые загрузки убирают источник скачков целиком.",
                "A cable instead of Wi-Fi, a different access point channel and stopped background downloads remove the source of the spikes entirely."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => !c.LocalSegmentMeasured || c.LocalNetworkClean
                ? BoostEligibility.No(Lang.T("Домашняя сеть в порядке или ещё не проверена.", "The home network is fine or has not been checked yet."))
                : BoostEligibility.Yes(Lang.T($"Узел {c.FirstProblemHop} ({c.ProblemZoneText}) — первый, где начинается потеря.", $"Hop {c.FirstProblemHop} ({c.ProblemZoneText}) is the first where the loss begins."))
        },

        new BoostAction
        {
            Id = "boost.stream.encoder-guard",
            Category = BoostCategory.Stream,
            Title = Lang.T("Защита кодировщика", "Encoder guard"),
            Description = Lang.T(
                "Пока идёт эфир, ни одно действие Boost Layer не забирает ресурсы у OBS, его источников браузера и кодировщика.",
                "While the stream is live, no Boost Layer action takes resources away from OBS, its browser sources or the encoder."),
            Conditions = Lang.T("Стрим-режим активен.", "Stream mode is active."),
            Contraindications = Lang.T(
                "Приоритет игры не поднимается до High, фоновые ограничители обходят процессы стрима стороной.",
                "The game priority is not raised to High and the background limiters step around the streaming processes."),
            ExpectedEffect = Lang.T("Ровный фреймтайм и стабильный стрим важнее максимального среднего FPS.", "A steady frametime and a stable stream matter more than a maximum average FPS."),
            RollbackText = Lang.T("Ограничение снимается вместе со стрим-режимом.", "The guard is lifted together with stream mode."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => c.StreamActive
                ? BoostEligibility.Yes(Lang.T("Стрим-режим активен.", "Stream mode is active."))
                : BoostEligibility.No(Lang.T("Стрим не запущен.", "No stream is running."))
        },

        new BoostAction
        {
            Id = "boost.stutter.rescue",
            Category = BoostCategory.Background,
            Title = Lang.T("Адаптация фона во время игры", "Live background adaptation"),
            Description = Lang.T(
                "Smart Core использует живые счётчики Stutter Hunter: один безопасный фоновый процесс с устойчивой нагрузкой временно получает EcoQoS и BelowNormal. Результат проверяется по кадрам Proof Engine.",
                "Smart Core uses live Stutter Hunter counters: one safe background process with sustained load temporarily receives EcoQoS and BelowNormal. Proof Engine frame metrics check the result."),
            Conditions = Lang.T(
                "30 секунд свежих кадров; минимум 8 отсчётов конкуренции за CPU за 10 секунд; игра активна. При упоре в GPU, нехватке RAM, стриме и неполных данных вмешательства нет.",
                "30 seconds of fresh frames; at least 8 samples of CPU contention within 10 seconds; foreground game. No intervention at the GPU limit, under RAM pressure, while streaming, or with incomplete data."),
            Contraindications = Lang.T(
                "Система, драйверы, Defender, античиты, сама игра и её каталог, Discord, OBS, лаунчеры и пользовательский список не трогаются никогда. Процессы не завершаются и не приостанавливаются — только приоритет и EcoQoS.",
                "System processes, drivers, Defender, anti-cheats, the game and its folder, Discord, OBS, launchers and the user list are never touched. No process is killed or suspended — only priority and EcoQoS."),
            ExpectedEffect = Lang.T(
                "После 5 секунд стабилизации собирается новое окно кадров. Ухудшение или неподтверждённая польза снимают изменение. Живая сцена не доказывает причинность и не обучает подтверждённый профиль.",
                "A fresh frame window follows 5 seconds of settling. Regression or unproven benefit restores the change. A live scene does not prove causation or train a proven profile."),
            RollbackText = Lang.T(
                "Снимок пишется до изменения. Восстановление при спаде нагрузки, потере фокуса или телеметрии, выходе из игры и после сбоя. Максимальный срок одного вмешательства — 3 минуты.",
                "The snapshot is persisted before mutation. Restore on pressure release, loss of focus or telemetry, game exit, and after a crash. One intervention lasts at most 3 minutes."),
            Risk = BoostRisk.Low,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            Evaluate = c => !c.Settings.EnableStutterAutoRescue
                ? BoostEligibility.No(Lang.T("Auto Rescue выключен в настройках.", "Auto Rescue is turned off in settings."))
                : c.Game is null ? BoostEligibility.No(NoGame)
                : !BoostProcessTools.EcoQosSupported ? BoostEligibility.No(Lang.T("Эта сборка Windows не поддерживает EcoQoS.", "This Windows build has no EcoQoS support."))
                : BoostEligibility.Yes(Lang.T("Вмешательство станет возможным, как только появятся улики.", "Intervention becomes possible as soon as there is evidence."))
        },

        // Extreme-only catalog. Every action below is unreachable without the administrator's explicit armed choice
        // on the Extreme page.
        new BoostAction
        {
            Id = "boost.extreme.defender-exclusion",
            Category = BoostCategory.Storage,
            Title = Lang.T("Игра вне проверки Defender", "The game outside Defender scanning"),
            Description = Lang.T(
                "Добавляет папку игры и её процесс в исключения Microsoft Defender официальным Add-MpPreference на время сессии. Сам Defender продолжает работать и защищать остальную систему.",
                "Adds the game folder and its process to Microsoft Defender exclusions through the official Add-MpPreference for the session. Defender itself keeps running and protecting the rest of the system."),
            Conditions = Lang.T(
                "Экстрим с принятым риском, права администратора, опознанная игра и Defender как активный антивирус.",
                "Extreme with the risk accepted, administrator rights, a recognised game and Defender as the active antivirus."),
            Contraindications = Lang.T(
                "Defender целиком не отключается никогда: на Windows 11 с Tamper Protection это не срабатывает, а программу, которая пробует, начинают детектить антивирусные вендоры. Уже существующие исключения пользователя при откате не трогаются.",
                "Defender is never disabled outright: on Windows 11 with Tamper Protection it does not work, and a program that tries gets flagged by antivirus vendors. Exclusions the user already had are left alone on rollback."),
            ExpectedEffect = Lang.T(
                "Меньше обращений к диску и процессору на загрузках уровней и компиляции шейдеров — там, где и живут просадки 1% Low.",
                "Fewer disk and CPU hits during level loads and shader compilation — exactly where the 1% Low drops live."),
            RollbackText = Lang.T(
                "Исключения снимаются при выходе из игры, кнопкой «Восстановить» и при следующем запуске после аварийного закрытия.",
                "The exclusions are removed when the game exits, by the Restore button, and at the next start after an abnormal shutdown."),
            Risk = BoostRisk.Medium,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ReadBack,
            RequiresElevation = true,
            Evaluate = c => !c.ExtremeArmed ? BoostEligibility.No(NotExtreme)
                : !c.Settings.ExtremeDefenderGameExclusions ? BoostEligibility.No(Lang.T("Отключено на экране Экстрима.", "Turned off on the Extreme page."))
                : !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : c.Game is null ? BoostEligibility.No(NoGame)
                : BoostEligibility.Yes(Lang.T("Игра опознана, путь известен.", "The game is recognised and its path is known."))
        },

        new BoostAction
        {
            Id = "boost.extreme.update-hold",
            Category = BoostCategory.Background,
            Title = Lang.T("Пауза обновлений Windows", "Windows Update on hold"),
            Description = Lang.T(
                "Ставит обновления на паузу тем же механизмом, что и кнопка «Приостановить обновления» в параметрах Windows, и останавливает раздачу Delivery Optimization на время сессии.",
                "Pauses updates with the same mechanism as the Pause updates button in Windows Settings and stops Delivery Optimization peer sharing for the session."),
            Conditions = Lang.T("Экстрим с принятым риском и права администратора.", "Extreme with the risk accepted and administrator rights."),
            Contraindications = Lang.T(
                "Обновления не отключаются насовсем и не удаляются: пауза снимается при выходе из игры. Служба обновлений может подняться по триггеру — удерживает загрузку именно пауза, а не остановленный процесс.",
                "Updates are never disabled permanently or removed: the pause is lifted when the game exits. The update service may come back on a trigger — what holds the download is the pause, not the stopped process."),
            ExpectedEffect = Lang.T(
                "Посреди матча не начинается загрузка пакета на несколько гигабайт и распаковка с полной нагрузкой на диск.",
                "No multi-gigabyte package download and unpack at full disk load in the middle of a match."),
            RollbackText = Lang.T(
                "Пауза и состояние служб возвращаются при выходе из игры и при следующем запуске после аварийного закрытия.",
                "The pause and the service state are restored when the game exits and at the next start after an abnormal shutdown."),
            Risk = BoostRisk.Medium,
            Scope = BoostScope.Session,
            Verification = BoostVerification.ReadBack,
            RequiresElevation = true,
            Evaluate = c => !c.ExtremeArmed ? BoostEligibility.No(NotExtreme)
                : !c.Settings.ExtremeHoldWindowsUpdate ? BoostEligibility.No(Lang.T("Отключено на экране Экстрима.", "Turned off on the Extreme page."))
                : !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : BoostEligibility.Yes(Lang.T("Обновления можно поставить на паузу.", "Updates can be paused."))
        },

        new BoostAction
        {
            Id = "boost.extreme.service-hold",
            Category = BoostCategory.Background,
            Title = Lang.T("Пауза тяжёлых служб", "Heavy services on hold"),
            Description = Lang.T(
                "Останавливает на время сессии четыре службы, которые реально работают во время игры: SysMain перекладывает страницы памяти, Windows Search индексирует диск, DiagTrack пишет телеметрию.",
                "Stops for the session the services that actually do work while a game runs: SysMain shuffles memory pages, Windows Search indexes the disk, DiagTrack writes telemetry."),
            Conditions = Lang.T("Экстрим с принятым риском и права администратора.", "Extreme with the risk accepted and administrator rights."),
            Contraindications = Lang.T(
                "Список именной и коротким останется. Массовое отключение служб кадров не даёт: простаивающая служба занимает память, а не процессор, — зато ломает поиск, печать, звук и обновления. Тип запуска не меняется, служб ввода, звука, сети, античита и защиты в списке нет.",
                "The list is by name and stays short. Disabling services wholesale wins no frames: an idle service costs memory, not CPU — but it breaks search, printing, audio and updates. The start type is not changed, and no input, audio, network, anti-cheat or security service is on the list."),
            ExpectedEffect = Lang.T(
                "Заметно на слабом процессоре и на жёстком диске: пропадают фоновые всплески чтения и записи во время игры.",
                "Noticeable on a weak CPU and on a hard drive: the background read and write spikes during the game disappear."),
            RollbackText = Lang.T(
                "Службы запускаются обратно при выходе из игры и при следующем запуске после аварийного закрытия.",
                "The services are started again when the game exits and at the next start after an abnormal shutdown."),
            Risk = BoostRisk.Medium,
            Scope = BoostScope.Session,
            Verification = BoostVerification.Counter,
            RequiresElevation = true,
            Evaluate = c => !c.ExtremeArmed ? BoostEligibility.No(NotExtreme)
                : !c.Settings.ExtremeHoldHeavyServices ? BoostEligibility.No(Lang.T("Отключено на экране Экстрима.", "Turned off on the Extreme page."))
                : !c.IsAdministrator ? BoostEligibility.No(NeedsAdmin)
                : BoostEligibility.Yes(Lang.T("Службы можно приостановить.", "The services can be paused."))
        },

        // Headroom catalog. Every action here is advice: the firmware lives in the BIOS and no program process is
        // allowed to change it. The phrasing is deliberate — "enable XMP" would be a lie, and "you may be running with"
        // is the honest way to say that a readable setting points at something the user can check in the BIOS.
        new BoostAction
        {
            Id = "boost.headroom.memory-profile",
            Category = BoostCategory.Memory,
            Title = Lang.T("Память работает ниже своего профиля", "The memory runs below its own profile"),
            Description = Lang.T(
                "Модули заявляют одну частоту, а работают на другой: профиль XMP или EXPO в BIOS не включён. Это самый крупный бесплатный резерв на обычном ПК.",
                "The modules are rated for one speed and run at another: the XMP or EXPO profile is not enabled in the BIOS. This is the largest free reserve on an ordinary PC."),
            Conditions = Lang.T("Заявленная частота модулей выше фактической.", "The rated module speed is higher than the actual one."),
            Contraindications = Lang.T(
                "Программа не включает профиль сама: частоты и напряжения памяти задаются в BIOS, и менять их из Windows фоновым процессом нельзя.",
                "The program does not enable the profile itself: memory speed and voltage are set in the BIOS, and changing them from Windows in a background process is not acceptable."),
            ExpectedEffect = Lang.T(
                "Включите XMP (Intel) или EXPO (AMD) в BIOS и снимите замер до и после: обычно растут именно 1% Low и ровность фреймтайма.",
                "Enable XMP (Intel) or EXPO (AMD) in the BIOS and take a before/after run: what usually grows is the 1% Low and the frametime evenness."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c =>
            {
                // Headroom is read without a null check, so this delegate expects the context to
                // always carry a Headroom object. The two flags below come from it, and this code
                // only reads them.
                var h = c.Headroom;
                // The rated-versus-configured comparison is tested first, so when both flags are
                // set the message with both speeds wins over the vaguer base-speed hint. The MHz
                // values are printed as they are. Example: rated 3600 and configured 2133 gives
                // "Rated 3600 MHz, running at 2133 MHz."
                if (h.MemoryBelowRatedProfile)
                {
                    // The reason quotes the two speeds that triggered the advice, so the user can
                    // compare them with what the BIOS shows.
                    return BoostEligibility.Yes(Lang.T(
                        $"Заявлено {h.RamRatedMhz} МГц, работает {h.RamConfiguredMhz} МГц.",
                        $"Rated {h.RamRatedMhz} MHz, running at {h.RamConfiguredMhz} MHz."));
                }

                // This is the fallback when no rated speed shows a gap. Memory at the base speed
                // still yields Yes, but the wording only says the profile "may be" inactive. When
                // both flags are false, the memory is reported as running at its own speed and the
                // action is No.
                return h.MemoryAtJedecBase
                    ? BoostEligibility.Yes(Lang.T(
                        $"Память на базовой частоте {h.RamConfiguredMhz} МГц — возможно, профиль не активен. Проверьте в BIOS.",
                        $"The memory runs at the {h.RamConfiguredMhz} MHz base speed — the profile may be inactive. Check the BIOS."))
                    : BoostEligibility.No(Lang.T("Память работает на своей частоте.", "The memory runs at its own speed."));
            }
        },

        new BoostAction
        {
            Id = "boost.headroom.memory-channels",
            Category = BoostCategory.Memory,
            Title = Lang.T("Память в одноканальном режиме", "The memory runs single-channel"),
            Description = Lang.T(
                "В плату вставлена одна планка при нескольких слотах. Пропускная способность памяти при этом вдвое ниже возможной.",
                "One module is installed while the board has several slots. Memory bandwidth is half of what it could be."),
            Conditions = Lang.T("Один модуль при двух и более слотах.", "One module with two or more slots."),
            Contraindications = Lang.T("—", "—"),
            ExpectedEffect = Lang.T(
                "Вторая планка того же объёма даёт двухканальный режим. На встроенной графике и в процессорозависимых играх это крупнейшая потеря, какую вообще можно найти на обычном ПК.",
                "A second module of the same size gives dual-channel. On integrated graphics and in CPU-bound games this is the largest single loss you can find on an ordinary PC."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.Headroom.SingleChannelSuspected
                ? BoostEligibility.Yes(Lang.T($"Модулей: 1, слотов: {c.Headroom.MemorySlotCount}.", $"Modules: 1, slots: {c.Headroom.MemorySlotCount}."))
                : BoostEligibility.No(Lang.T("Память стоит как минимум в двух каналах.", "The memory occupies at least two channels."))
        },

        new BoostAction
        {
            Id = "boost.headroom.resizable-bar",
            Category = BoostCategory.Gpu,
            Title = Lang.T("Resizable BAR выключен", "Resizable BAR is off"),
            Description = Lang.T(
                "Процессор видит видеопамять окном в 256 МБ вместо всего объёма карты. Определено по размеру окна памяти, которое Windows выдала видеокарте, а не по названию модели.",
                "The processor sees video memory through a 256 MB window instead of the whole card. Detected from the memory window Windows allocated to the card, not from the model name."),
            Conditions = Lang.T("Окно памяти видеокарты меньше гигабайта и ресурсы устройства удалось прочитать.", "The card's memory window is under a gigabyte and the device resources could be read."),
            Contraindications = Lang.T(
                "Программа не включает ReBAR сама: это настройка BIOS. Одной галочки может не хватить — нужен процессор Intel 11-го поколения или новее (у AMD — Ryzen 3000 и новее), поддержка в BIOS платы, включённый Above 4G Decoding и загрузка в UEFI без CSM. На Intel 10-го поколения опция в BIOS бывает, но ReBAR не включается.",
                "The program does not enable ReBAR itself: it is a BIOS setting. One checkbox may not be enough — it needs an 11th-generation Intel processor or newer (Ryzen 3000 or newer on AMD), board support in the BIOS, Above 4G Decoding on, and UEFI boot without CSM. On 10th-generation Intel the option may exist in the BIOS but ReBAR will not turn on."),
            ExpectedEffect = Lang.T(
                "Включите Resizable BAR (Smart Access Memory у AMD) в BIOS и сравните замеры. На видеокартах последних поколений прирост реальный, на более старых — нулевой. Если опция уже включена, а здесь по-прежнему «выключен» — не выполнено одно из условий выше, и окно памяти осталось прежним.",
                "Enable Resizable BAR (Smart Access Memory on AMD) in the BIOS and compare the runs. On recent cards the gain is real; on older ones it is nil. If the option is already on and this still says off, one of the conditions above is not met and the memory window stayed as it was."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c => c.Headroom.ResizableBarActive != false
                ? BoostEligibility.No(c.Headroom.ResizableBarActive is null
                    ? Lang.T("Состояние Resizable BAR определить не удалось.", "The Resizable BAR state could not be determined.")
                    : Lang.T("Resizable BAR уже включён.", "Resizable BAR is already on."))
                : BoostEligibility.Yes(Lang.T("Окно памяти видеокарты стандартное.", "The card's memory window is the standard one."))
        },

        new BoostAction
        {
            Id = "boost.headroom.cpu-boost",
            Category = BoostCategory.Power,
            Title = Lang.T("Турбо процессора ограничен", "The processor turbo is capped"),
            Description = Lang.T(
                "В активной схеме питания запрещён турбо-режим или выставлен потолок частоты ниже 100%. Обычно это приходит из готовой сборки OEM или из чужого «оптимизирующего» пресета.",
                "The active power plan forbids turbo or caps the maximum frequency below 100%. This usually comes from an OEM build or from someone else's optimizer preset."),
            Conditions = Lang.T("PERFBOOSTMODE = 0 или PROCTHROTTLEMAX ниже 100 в текущей схеме.", "PERFBOOSTMODE = 0 or PROCTHROTTLEMAX below 100 in the current plan."),
            Contraindications = Lang.T(
                "Чужая схема питания не правится: игровая сессия работает в собственной временной схеме и возвращает исходную при выходе.",
                "Someone else's power plan is not edited: the game session works in its own temporary plan and restores the original on exit."),
            ExpectedEffect = Lang.T(
                "Верните схему питания «Сбалансированная» в параметрах Windows: процессор перестанет держать частоту искусственно низкой и вне игры.",
                "Switch back to the Balanced plan in Windows settings: the processor will stop holding an artificially low frequency outside the game too."),
            RollbackText = Lang.T("Ничего не меняется.", "Nothing is changed."),
            Risk = BoostRisk.None,
            Scope = BoostScope.Advice,
            Verification = BoostVerification.None,
            Evaluate = c =>
            {
                // Headroom is dereferenced directly here as well. The turbo and frequency-cap
                // flags come from it, and this delegate only turns them into advice.
                var h = c.Headroom;
                // A forbidden boost mode is tested before the frequency cap. If both are present,
                // only the turbo message is shown and the cap percentage is not mentioned.
                if (h.BoostDisabled)
                {
                    // This reason carries no number, because a disabled boost mode is a single
                    // on/off state rather than a level.
                    return BoostEligibility.Yes(Lang.T("Турбо запрещён схемой питания.", "Turbo is forbidden by the power plan."));
                }

                // Reached only when turbo is not disabled. A capped processor reports
                // ProcessorMaximumPercent as it is: a value of 80 gives "Processor frequency cap:
                // 80%." With neither flag set, the action is No and no turbo limits are reported.
                return h.ProcessorCapped
                    ? BoostEligibility.Yes(Lang.T($"Потолок частоты процессора: {h.ProcessorMaximumPercent}%.", $"Processor frequency cap: {h.ProcessorMaximumPercent}%."))
                    : BoostEligibility.No(Lang.T("Ограничений турбо не найдено.", "No turbo limits found."));
            }
        },
    ];
}
