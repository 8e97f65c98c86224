/*
 * Turns captured per-frame latency values, a mouse polling result, the display refresh rate and
 * values read from the game's INI settings file into one InputLagReport: a three-link latency
 * chain, a sorted list of findings, a headline, an explanation and a frame-queue verdict. Build
 * filters and averages raw frames and then hands off to BuildFromMeasured, which is also the entry
 * point for callers that already hold averages. ReadSettings parses the INI file, and Apply
 * rewrites up to three of its keys and then re-reads the file to confirm the change. Everything
 * except Apply is static and stateless. SelfCheck runs fixtures through these same public paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services
{
    // Задержка ввода, причём не по ощущениям, а раскладом на звенья. Считается из кадров, которые уже
    // снимает программа, плюс частота опроса мыши и то, что записано в файле настроек игры.
    public sealed class InputLagService
    {
        /// <summary>
        /// Used only by Apply, to log success or failure; the static report builders never write to
        /// the log.
        /// </summary>
        private readonly LogService _log;

        /// <summary>
        /// Only Apply needs an instance; the rest of the class is called statically.
        /// </summary>
        public InputLagService(LogService log)
        {
            _log = log;
        }

        /// <summary>
        /// Section that holds the VSync, fullscreen, frame rate limit, low latency and
        /// LatencyTweak2 keys; Apply writes to this section only.
        /// </summary>
        private const string SettingsSection = "/Script/FortniteGame.FortGameUserSettings";
        /// <summary>
        /// Separate section read only for PreferredRhi; Apply never writes to it, and
        /// SelfCheckApply checks that it survives a save.
        /// </summary>
        private const string RhiSection = "D3DRHIPreference";
        /// <summary>
        /// A measured mouse reporting below this rate gets a Costly "mouse-polling" finding; at or
        /// above it, a Fine "mouse-polling-ok" finding.
        /// </summary>
        private const int SlowMouseHz = 500;

        // Средняя задержка из меньшего числа кадров — не звено цепи, а разброс одного запуска.
        public const int MinFramesForLatency = 600;

        /// <summary>
        /// Returns FortniteLatencySettings.Missing for a blank or nonexistent path and for any
        /// exception during load or parse. A Missing result turns off every settings-based finding
        /// in BuildFindings.
        /// </summary>
        public static FortniteLatencySettings ReadSettings(string configPath)
        {
            try
            {
                // Checked before loading, so an absent file is an ordinary Missing result rather
                // than an exception.
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    return FortniteLatencySettings.Missing;
                }

                // Keys that are absent or do not parse fall back per field. FullscreenMode becomes
                // -1, so no fullscreen finding fires. VSync becomes false and FrameRateLimit
                // becomes 0. LowInputLatencyMode and LatencyTweak2 stay null, so their findings
                // are skipped entirely. PreferredRhi becomes an empty string.
                var ini = IniDocument.Load(configPath);
                return new FortniteLatencySettings(
                    Found: true,
                    FullscreenMode: ParseInt(ini.Get(SettingsSection, "PreferredFullscreenMode")) ?? -1,
                    VSync: ParseBool(ini.Get(SettingsSection, "bUseVSync")) ?? false,
                    FrameRateLimit: ParseDouble(ini.Get(SettingsSection, "FrameRateLimit")) ?? 0,
                    LowInputLatencyMode: ParseBool(ini.Get(SettingsSection, "LowInputLatencyModeIsEnabled")),
                    LatencyTweak2: ParseInt(ini.Get(SettingsSection, "LatencyTweak2")),
                    PreferredRhi: (ini.Get(RhiSection, "PreferredRHI") ?? "").Trim());
            }
            catch
            {
                // A catch-all, so an unreadable or malformed file looks the same to callers as a
                // missing one.
                return FortniteLatencySettings.Missing;
            }
        }

        // Собирает отчёт из готовых кадров и опроса мыши. Всё считается функцией, потому что подмена
        // риги в самопроверке обязана идти тем же путём, что и боевой замер — иначе проверка проверяет
        // не то, что выполняется.
        public static InputLagReport Build(
            IReadOnlyList<double> latencies,
            string latencySource,
            MousePollingResult mouse,
            int refreshRate,
            FortniteLatencySettings settings,
            bool mouseAccelerationOn,
            double? frameTimeMs = null)
        {
            // Values at or below 0 and above 500 are dropped before counting. In the self-check,
            // -1, 0 and 9000 added to 1010 good frames still leave FrameCount at 1010.
            var usable = latencies.Where(value => value > 0 && value <= 500).ToList();
            // With fewer than MinFramesForLatency usable frames, average and worst are both null,
            // but the real count is still passed on as FrameCount. Example: 1000 frames of 10 ms
            // plus 10 of 40 ms average (10000 + 400) / 1010 = 10.297 ms.
            double? average = usable.Count >= MinFramesForLatency ? usable.Average() : null;
            // Worst is the mean of the top 1%, not the maximum. For the same 1010 frames, 1% is
            // 10.1, which rounds to 10, and those 10 values are all 40 ms, so worst = 40.
            double? worst = usable.Count >= MinFramesForLatency ? WorstFraction(usable, 0.01) : null;

            // Both paths meet here, so reports from raw frames and from precomputed averages come
            // out of the same chain, findings and text builders.
            return BuildFromMeasured(average, worst, usable.Count, latencySource, mouse, refreshRate, settings, mouseAccelerationOn, frameTimeMs);
        }

        // Отчёт из уже посчитанных задержек — тем же путём идёт и сводный замер Proof engine, у которого
        // кадры считаются по другим порогам. Перевести сотни тысяч кадров обратно в список задержек,
        // чтобы прогнать через Build, значило бы терять звенья, которых там нет.
        public static InputLagReport BuildFromMeasured(
            double? averageMs,
            double? worstMs,
            int frameCount,
            string latencySource,
            MousePollingResult mouse,
            int refreshRate,
            FortniteLatencySettings settings,
            bool mouseAccelerationOn,
            double? frameTimeMs = null)
        {
            // The chain needs only mouse, average latency and refresh rate. Worst latency and
            // frame time do not affect it.
            var chain = BuildChain(mouse, averageMs, refreshRate);
            // Findings depend on the average latency only through whether it is null: a null
            // average adds the "no-measurement" finding.
            var findings = BuildFindings(mouse, settings, mouseAccelerationOn, averageMs);

            // Latency, frame count and source go into the report unchanged. The derived totals
            // that SelfCheck reads from it (KnownTotalMs, LatencyInFrames, HasMeasurement) are
            // computed by InputLagReport from these fields and Chain.
            return new InputLagReport
            {
                PcLatencyMs = averageMs,
                PcLatencyWorstMs = worstMs,
                FrameCount = frameCount,
                LatencySource = latencySource,
                Mouse = mouse,
                RefreshRate = refreshRate,
                FrameTimeMs = frameTimeMs,
                Chain = chain,
                Findings = findings,
                Headline = BuildHeadline(averageMs, worstMs, frameCount),
                Explanation = BuildExplanation(averageMs, frameCount, latencySource),
                QueueVerdict = BuildQueueVerdict(averageMs, frameTimeMs)
            };
        }

        // Есть ли у этой задержки закрытая статья. На пределе нет: она целиком внутри одного периода
        // кадра, и Reflex управлять нечем. При замере у запрета кадры запаздывают минимум на один период,
        // выше любого предела — и Reflex начинает иметь к задержке отношение.
        private static string BuildQueueVerdict(double? latencyMs, double? frameTimeMs)
        {
            // Returns an empty string when latency or frame time is unknown, or when frame time is
            // zero or negative; the self-check expects no verdict without a frame time. Callers
            // treat an empty string as "no verdict".
            if (!latencyMs.HasValue || !frameTimeMs.HasValue || frameTimeMs.Value <= 0)
            {
                return "";
            }

            // Latency expressed in frame periods. Examples at 5.39 ms per frame: 6.27 ms → 1.16
            // frames, 10.297 ms → 1.91, 22 ms → 4.08.
            double frames = latencyMs.Value / frameTimeMs.Value;
            // Up to 1.5 frames counts as an empty queue; 1.16 lands here.
            if (frames <= 1.5)
            {
                return Lang.T(
                    $"Это {frames:0.0} кадра при вашей частоте — очередь готовых кадров пуста. Меньше на этой связке не будет: кадр уходит на экран сразу, как нарисован.",
                    $"That is {frames:0.0} frames at your frame rate — the queue of finished frames is empty. It will not get lower on this setup: a frame goes to the screen as soon as it is drawn.");
            }

            // Above 1.5 and up to 3 frames counts as a small queue; 1.91 lands here. Anything
            // above 3, such as 4.08, falls through to the queued message, and the self-check looks
            // for its "queuing up" wording.
            if (frames <= 3)
            {
                return Lang.T(
                    $"Это {frames:0.0} кадра — очередь есть, но небольшая. Убрать её целиком помогает Reflex; на глаз разница здесь уже почти не читается.",
                    $"That is {frames:0.0} frames — there is a queue, but a small one. Reflex removes it entirely; by eye the difference here is already hard to tell.");
            }

            return Lang.T(
                $"Это {frames:0.0} кадра — кадры стоят в очереди и ждут своей очереди на экран. Именно эту очередь убирают Reflex и ограничение частоты кадров; здесь у них есть что забрать.",
                $"That is {frames:0.0} frames — finished frames are queuing up for the screen. This is exactly the queue Reflex and a frame rate cap remove; here they have something to take.");
        }

        /// <summary>
        /// Always returns exactly three links in a fixed order: mouse wait, PC latency, then
        /// scanout. SelfCheck reads Chain[0] and Chain[2] by position, so reordering or inserting
        /// links breaks it.
        /// </summary>
        private static IReadOnlyList<InputLagChainLink> BuildChain(MousePollingResult mouse, double? pcLatency, int refreshRate)
        {
            var links = new List<InputLagChainLink>(3);

            // Mouse wait comes from MousePollingResult.AverageWaitMs. An unmeasured mouse gives a
            // null value and a prompt to move the mouse instead of a number.
            links.Add(new InputLagChainLink(
                Lang.T("Мышь ждёт своей очереди", "The mouse waits its turn"),
                mouse.Measured ? mouse.AverageWaitMs : null,
                mouse.Measured
                    ? Lang.T(
                        $"Опрос {mouse.Hz} раз в секунду — сообщение раз в {mouse.MedianIntervalMs:0.0} мс. Нажатие приходится на случайный момент между двумя опросами, поэтому в среднем ждать половину этого.",
                        $"Polled {mouse.Hz} times a second — one report every {mouse.MedianIntervalMs:0.0} ms. A click lands at a random point between two polls, so on average it waits half of that.")
                    : Lang.T(
                        "Не измерено: для замера нужно поводить мышью над окном программы.",
                        "Not measured: move the mouse over the app window to measure it."),
                mouse.Measured,
                true));

            // Its value is the average passed in, and it is null when fewer than
            // MinFramesForLatency usable frames came through Build.
            links.Add(new InputLagChainLink(
                Lang.T("Компьютер рисует и показывает кадр", "The PC draws and shows the frame"),
                pcLatency,
                pcLatency.HasValue
                    ? Lang.T(
                        "От начала работы над кадром до его появления на экране. Сюда входит очередь кадров, работа процессора и видеокарты и вывод на экран.",
                        "From the start of work on a frame to it appearing on screen. Includes the frame queue, CPU and GPU work, and presentation.")
                    : Lang.T("Не измерено: нужен замер в матче Fortnite.", "Not measured: needs a run inside a Fortnite match."),
                pcLatency.HasValue,
                true));

            // Derived from the refresh rate rather than measured: 1000 / 60 = 16.667 ms, 1000 /
            // 165 ≈ 6.06 ms. A refresh rate of 0 or less gives null.
            double? scanout = refreshRate > 0 ? 1000.0 / refreshRate : null;
            // Both trailing flags are false. The self-check expects this link to be neither
            // Measured nor CountsInTotal, so KnownTotalMs stays pc latency plus mouse wait even
            // though a scanout value is shown.
            links.Add(new InputLagChainLink(
                Lang.T("Экран выводит строку за строкой", "The display scans the frame out"),
                scanout,
                refreshRate > 0
                    ? Lang.T(
                        $"При {refreshRate} Гц кадр выводится {1000.0 / refreshRate:0.0} мс. В сумму это не идёт: измеренная задержка выше кончается ровно тогда, когда кадр попал на экран, и сложить их значило бы посчитать одно ожидание дважды. Здесь оно показано как предел самого экрана.",
                        $"At {refreshRate} Hz a frame takes {1000.0 / refreshRate:0.0} ms to scan out. It is not added to the total: the measured latency above ends exactly when the frame reaches the screen, so adding them would count one wait twice. It is shown here as the display's own limit.")
                    : Lang.T("Частота экрана неизвестна.", "The refresh rate is unknown."),
                false,
                false));

            return links;
        }

        /// <summary>
        /// Adds findings in a fixed order: mouse, then settings-file checks, then pointer
        /// acceleration, then missing measurement. The list is then stably sorted by severity.
        /// </summary>
        private static IReadOnlyList<InputLagFinding> BuildFindings(MousePollingResult mouse, FortniteLatencySettings settings, bool mouseAccelerationOn, double? pcLatency)
        {
            var findings = new List<InputLagFinding>();

            // An unmeasured mouse produces no mouse finding at all, neither Costly nor Fine.
            if (mouse.Measured && mouse.Hz < SlowMouseHz)
            {
                findings.Add(new InputLagFinding(
                    InputLagSeverity.Costly,
                    "mouse-polling",
                    Lang.T(
                        $"Мышь опрашивается {mouse.Hz} раз в секунду",
                        $"The mouse is polled {mouse.Hz} times a second"),
                    Lang.T(
                        $"Это {mouse.AverageWaitMs:0.0} мс ожидания в среднем и {mouse.MedianIntervalMs:0.0} мс в худшем случае — до того, как игра вообще узнает о движении. Больше, чем даёт половина настроек графики вместе взятых.",
                        $"That is {mouse.AverageWaitMs:0.0} ms of waiting on average and {mouse.MedianIntervalMs:0.0} ms at worst — before the game even learns about the movement. More than half the graphics settings put together."),
                    Lang.T(
                        "Частота задаётся в утилите мыши или переключателем на её днище; у большинства игровых мышей есть 1000 Гц. Программа её не меняет: это настройка самой мыши.",
                        "The rate is set in the mouse's own utility or a switch underneath; most gaming mice offer 1000 Hz. The app does not change it: it belongs to the mouse."),
                    CanApply: false));
            }
            else if (mouse.Measured)
            {
                // Positive confirmation with no advice text and CanApply false. The self-check
                // expects a fast mouse never to get the "mouse-polling" id.
                findings.Add(new InputLagFinding(
                    InputLagSeverity.Fine,
                    "mouse-polling-ok",
                    Lang.T(
                        $"Мышь опрашивается {mouse.Hz} раз в секунду",
                        $"The mouse is polled {mouse.Hz} times a second"),
                    Lang.T(
                        $"Это {mouse.AverageWaitMs:0.0} мс ожидания в среднем — здесь искать нечего.",
                        $"That is {mouse.AverageWaitMs:0.0} ms of waiting on average — nothing to find here."),
                    "",
                    false));
            }

            // The whole block is skipped for FortniteLatencySettings.Missing, so with no settings
            // file the only finding that can offer CanApply is pointer acceleration.
            if (settings.Found)
            {
                // The id "vsync" must match the string Apply looks for. The same holds for
                // "fullscreen" and "low-input-latency" below.
                if (settings.VSync)
                {
                    findings.Add(new InputLagFinding(
                        InputLagSeverity.Costly,
                        "vsync",
                        Lang.T("Включена вертикальная синхронизация", "Vertical sync is on"),
                        Lang.T(
                            "Она держит готовый кадр до начала следующего обновления экрана. Это ровно та задержка, которую чувствуют как «мыло» в прицеливании.",
                            "It holds a finished frame until the display's next refresh begins. That is exactly the delay felt as sluggish aiming."),
                        Lang.T("Выключить в файле настроек игры.", "Turn it off in the game's settings file."),
                        CanApply: true));
                }

                // Only modes 1 and 2 raise this finding. Mode 0 is what Apply writes, and the -1
                // fallback for a missing key is left alone.
                if (settings.FullscreenMode is 1 or 2)
                {
                    findings.Add(new InputLagFinding(
                        InputLagSeverity.Worth,
                        "fullscreen",
                        Lang.T("Режим окна: " + settings.FullscreenText, "Window mode: " + settings.FullscreenText),
                        Lang.T(
                            "В полноэкранном режиме кадр идёт на экран напрямую, минуя составление рабочего стола. Выигрыш есть не на каждой машине и на современной Windows бывает нулевым — поэтому программа не обещает его, а предлагает переключить и замерить снова.",
                            "In exclusive fullscreen the frame goes straight to the display, bypassing desktop composition. The gain is not universal and on current Windows can be zero — so the app does not promise it, it offers to switch and measure again."),
                        Lang.T("Переключить на полноэкранный и сравнить замеры.", "Switch to fullscreen and compare the runs."),
                        CanApply: true));
                }

                // The comparison is against false explicitly, so a null value (key missing or
                // unparseable) raises nothing.
                if (settings.LowInputLatencyMode == false)
                {
                    findings.Add(new InputLagFinding(
                        InputLagSeverity.Worth,
                        "low-input-latency",
                        Lang.T("Режим низкой задержки ввода в игре выключен", "The game's low input latency mode is off"),
                        Lang.T(
                            "Fortnite хранит это в своём файле настроек отдельным ключом, и по названию он отвечает ровно за очередь ввода.",
                            "Fortnite keeps this in its settings file under a key that, by its name, governs the input queue itself."),
                        Lang.T("Включить в файле настроек игры.", "Turn it on in the game's settings file."),
                        CanApply: true));
                }

                // Any parsed value raises a finding. Values of 2 or more are Fine with no advice;
                // anything lower, including 0 or negatives, is Worth with in-game steps. CanApply
                // is always false, and Apply has no branch for "reflex".
                if (settings.LatencyTweak2 is { } tweak)
                {
                    findings.Add(new InputLagFinding(
                        tweak >= 2 ? InputLagSeverity.Fine : InputLagSeverity.Worth,
                        "reflex",
                        Lang.T($"NVIDIA Reflex в настройках игры: значение {tweak}", $"NVIDIA Reflex in the game settings: value {tweak}"),
                        Lang.T(
                            "Reflex убирает очередь готовых кадров — обычно это самое крупное, что вообще можно сделать с задержкой. Программа этот ключ не переписывает: его значения нигде не описаны, а угадывать в чужом конфиге нельзя.",
                            "Reflex removes the queue of finished frames — usually the single largest thing that can be done about latency. The app does not rewrite this key: its values are undocumented, and guessing inside someone's config is not acceptable."),
                        tweak >= 2
                            ? ""
                            : Lang.T(
                                "Проверьте в игре: Настройки → Графика → NVIDIA Reflex Low Latency → «Вкл + Ускорение». После этого сделайте замер заново.",
                                "Check in game: Settings → Graphics → NVIDIA Reflex Low Latency → On + Boost, then measure again."),
                        CanApply: false));
                }
            }

            // This one does not depend on the settings file, so it can appear even when settings
            // are Missing.
            if (mouseAccelerationOn)
            {
                findings.Add(new InputLagFinding(
                    InputLagSeverity.Worth,
                    "mouse-acceleration",
                    Lang.T("Включено ускорение указателя Windows", "Windows pointer acceleration is on"),
                    Lang.T(
                        "Оно не добавляет миллисекунд, но делает одно и то же движение руки разным по итогу — и ощущается как задержка, хотя это непредсказуемость.",
                        "It adds no milliseconds, but makes the same hand movement land differently each time — which feels like lag, though it is unpredictability."),
                    Lang.T("Выключить в параметрах Windows.", "Turn it off in Windows settings."),
                    CanApply: true));
            }

            // Triggered by a null average, which covers both "no run at all" and "run with too few
            // usable frames".
            if (!pcLatency.HasValue)
            {
                findings.Add(new InputLagFinding(
                    InputLagSeverity.Worth,
                    "no-measurement",
                    Lang.T("Замер в матче ещё не сделан", "No in-match run yet"),
                    Lang.T(
                        "Без него всё выше — это настройки, а не миллисекунды. Замер идёт только в бою: в лобби задержка другая, и сравнивать их бессмысленно.",
                        "Without it, everything above is settings rather than milliseconds. The run happens only in a match: latency in the lobby is different, and comparing them is meaningless."),
                    Lang.T("Зайти в матч и запустить замер.", "Join a match and start the run."),
                    CanApply: false));
            }

            // OrderBy is stable, so findings with equal severity keep their insertion order. The
            // self-check relies on a Costly finding sorting to index 0.
            var ordered = new List<InputLagFinding>();
            ordered.AddRange(findings.OrderBy(finding => (int)finding.Severity));
            return ordered;
        }

        /// <summary>
        /// Returns a fixed "not measured" line when the average is null; otherwise it formats both
        /// average and worst to one decimal.
        /// </summary>
        private static string BuildHeadline(double? average, double? worst, int frames)
        {
            if (average is null)
            {
                return Lang.T("Задержка ещё не измерена", "Latency has not been measured yet");
            }

            return Lang.T(
                $"Кадр доходит до экрана за {average:0.0} мс, худший — за {worst:0.0} мс",
                $"A frame reaches the screen in {average:0.0} ms, the worst in {worst:0.0} ms");
        }

        /// <summary>
        /// The frame count is formatted with N0, which uses the current culture's digit grouping.
        /// </summary>
        private static string BuildExplanation(double? average, int frames, string source)
        {
            if (average is null)
            {
                return Lang.T(
                    "Задержку внутри компьютера измеряет тот же источник кадров, что и Proof Engine, — значит, замер идёт в бою и требует прав администратора.",
                    "Latency inside the PC is measured by the same frame source as Proof Engine — so the run happens in a match and needs administrator rights.");
            }

            // The source string is shown verbatim as the column name; SelfCheck passes
            // "DisplayLatency".
            return Lang.T(
                $"Посчитано по {frames:N0} кадрам, колонка {source}. Это путь кадра внутри компьютера: обработку в самом мониторе и путь от нажатия до опроса мыши так не измерить — для них нужен внешний прибор, и в сумму они не входят.",
                $"Computed over {frames:N0} frames, column {source}. This is the frame's path inside the PC: the monitor's own processing and the path from click to poll cannot be measured this way — they need external hardware and are not included in the total.");
        }

        // Меняет только те пункты, которые отмечены к применению, и только в тех словах, которые Fortnite
        // читает сам. Ключ Reflex не трогается: его значения нигде не описаны, и программа не записала
        // ни одного — см. LatencyTweak2 в модели настроек.
        public (bool Ok, string Message, int Applied) Apply(string configPath, IReadOnlyCollection<string> findingIds, bool fortniteRunning)
        {
            // Refuses before touching the file, so a rejected call leaves the file byte-for-byte
            // unchanged, as SelfCheckApply verifies.
            if (fortniteRunning)
            {
                return (false, Lang.T("Закройте Fortnite: при выходе игра перезаписывает свой файл настроек и правка пропадёт.", "Close Fortnite: on exit the game rewrites its settings file and the change would be lost."), 0);
            }

            // A missing file is reported as failure with 0 applied rather than created.
            if (!File.Exists(configPath))
            {
                return (false, Lang.T("Файл настроек Fortnite не найден. Запустите игру хотя бы один раз.", "The Fortnite settings file was not found. Launch the game at least once."), 0);
            }

            try
            {
                // The read-only flag is cleared before loading and stays cleared even if nothing
                // ends up being saved.
                var attributes = File.GetAttributes(configPath);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(configPath, attributes & ~FileAttributes.ReadOnly);
                }

                var ini = IniDocument.Load(configPath);
                // Counts findings handled, not keys written: "fullscreen" writes two keys but adds
                // 1. Ids other than the three below are ignored, so passing "reflex" has no
                // effect.
                int applied = 0;
                if (findingIds.Contains("vsync"))
                {
                    ini.Set(SettingsSection, "bUseVSync", "False");
                    applied++;
                }

                // Both the preferred and the last-confirmed mode are set to 0. SelfCheckApply
                // checks that the confirmed key is written next to the preferred one.
                if (findingIds.Contains("fullscreen"))
                {
                    ini.Set(SettingsSection, "PreferredFullscreenMode", "0");
                    ini.Set(SettingsSection, "LastConfirmedFullscreenMode", "0");
                    applied++;
                }

                if (findingIds.Contains("low-input-latency"))
                {
                    ini.Set(SettingsSection, "LowInputLatencyModeIsEnabled", "True");
                    applied++;
                }

                // Reports success with 0 applied and does not save when no recognised id was
                // passed.
                if (applied == 0)
                {
                    return (true, Lang.T("Менять в файле игры нечего.", "Nothing to change in the game file."), 0);
                }

                // Only the keys set above change in the saved file; SelfCheckApply checks that
                // LatencyTweak2 and the PreferredRHI section survive.
                ini.Save(configPath);

                // The file is re-read through the same parser the report uses, so success means
                // ReadSettings will now see the new values. Any mismatch returns failure with 0
                // applied even though the file was already saved.
                var settings = ReadSettings(configPath);
                if (findingIds.Contains("vsync") && settings.VSync)
                {
                    return (false, Lang.T("Файл сохранён, но синхронизация в нём осталась включённой.", "The file was saved, but vsync is still on in it."), 0);
                }

                if (findingIds.Contains("fullscreen") && settings.FullscreenMode != 0)
                {
                    return (false, Lang.T("Файл сохранён, но режим окна в нём не изменился.", "The file was saved, but the window mode did not change in it."), 0);
                }

                if (findingIds.Contains("low-input-latency") && settings.LowInputLatencyMode != true)
                {
                    return (false, Lang.T("Файл сохранён, но режим низкой задержки в нём остался выключенным.", "The file was saved, but the low latency mode is still off in it."), 0);
                }

                // Logs every id passed in, including ids that were ignored.
                _log.Success(Lang.T("Настройки задержки Fortnite применены", "Fortnite latency settings applied"), string.Join(", ", findingIds));
                return (true, Lang.T(
                    $"Изменено пунктов: {applied}. Зайдите в матч и сделайте замер заново — если стало хуже, откат вернёт файл целиком.",
                    $"Changed {applied} item(s). Join a match and measure again — if it got worse, the rollback restores the whole file."), applied);
            }
            catch (Exception ex)
            {
                // Any I/O or parse exception is logged and its message returned as the user-facing
                // text, with 0 applied.
                _log.Error(Lang.T("Настройки задержки Fortnite не применены", "Fortnite latency settings were not applied"), ex);
                return (false, ex.Message, 0);
            }
        }

        // Самопроверка идёт через те же функции, что и боевой замер — иначе она проверяет не то, что
        // выполняется. На нашей машине настоящую игру не подменить, поэтому испытания — это фикстуры:
        // место экрана занимает DisplayLatency, мышь и частоту экрана подклеиваются искусственные.
        public static IReadOnlyList<string> SelfCheck()
        {
            // Collects failure messages instead of throwing; an empty list means every expectation
            // held.
            var failures = new List<string>();
            // A local helper, so each check adds its message without stopping the remaining
            // checks.
            void Expect(bool condition, string message) { if (!condition) failures.Add(message); }

            // Mouse fixtures for the fast and slow cases. For the slow one the self-check expects
            // the first chain link to show a 4.0 ms wait.
            var mouseFast = new MousePollingResult(SlowMouseHz, 1.0, 1000, true);
            var mouseSlow = new MousePollingResult(SlowMouseHz, 8.0, 125, true);
            const int refresh = 165;
            // Positional order matches ReadSettings: Found, FullscreenMode 0, VSync false,
            // FrameRateLimit 0, low latency on, LatencyTweak2 2, "dx12". With these values the
            // only settings finding is a Fine "reflex".
            var settings = new FortniteLatencySettings(true, 0, false, 0, true, 2, "dx12");

            // 100 frames is below MinFramesForLatency, so average and worst must be null and
            // "no-measurement" must appear.
            var tooFew = Build(Enumerable.Repeat(12.0, 100).ToList(), "DisplayLatency", mouseFast, refresh, settings, false);
            Expect(tooFew.PcLatencyMs is null, "по сотне кадров объявлена измеренная задержка");
            Expect(!tooFew.HasMeasurement, "отчёт без замера считает себя измеренным");
            Expect(tooFew.Findings.Any(item => item.Id == "no-measurement"), "отчёт без замера не сказал, что замера нет");

            // 1000 frames at 10 ms plus 10 at 40 ms: the average must be 10.297, and the top 1%
            // (10 frames, all 40 ms) must exceed 30.
            var frames = new List<double>();
            for (int i = 0; i < 1000; i++) frames.Add(10.0);
            for (int i = 0; i < 10; i++) frames.Add(40.0);
            var report = Build(frames, "DisplayLatency", mouseFast, refresh, settings, false);
            Expect(report.PcLatencyMs is { } avg && Math.Abs(avg - 10.297) < 0.01,
                $"средняя задержка посчитана как {report.PcLatencyMs:0.000}");
            Expect(report.PcLatencyWorstMs is { } worst && worst > 30, $"один процент худших посчитан как {report.PcLatencyWorstMs:0.0} мс — выброс потерян");

            // Appends out-of-range values to a copy; the filter in Build must drop them, leaving
            // FrameCount unchanged.
            var withGarbage = new List<double>(frames);
            withGarbage.Add(-1);
            withGarbage.Add(0);
            withGarbage.Add(9000);
            var cleaned = Build(withGarbage, "DisplayLatency", mouseFast, refresh, settings, false);
            Expect(cleaned.FrameCount == report.FrameCount, "мусорные значения задержки попали в счёт");

            var slowReport = Build(frames, "DisplayLatency", mouseSlow, 60, settings, false);
            var slow = slowReport.Chain[0];
            Expect(slow.Milliseconds is { } wait && Math.Abs(wait - 4.0) < 0.001, $"мышь на 125 Гц дала {slow.Milliseconds:0.0} мс вместо 4");
            Expect(slow.Measured, "измеренный опрос мыши помечен как расчётный");

            // At 60 Hz scanout must be 16.667 ms and must not be flagged as measured.
            var scanout = slowReport.Chain[2];
            Expect(scanout.Milliseconds is { } scan && Math.Abs(scan - 16.667) < 0.01, $"экран на 60 Гц дал {scanout.Milliseconds:0.0} мс вместо 16.7");
            Expect(!scanout.Measured, "вывод на экран выдан за измеренный, хотя он посчитан из частоты");

            // KnownTotalMs must equal 10.297 plus the mouse wait only. A scanout value leaking
            // into the total would push it past the 0.02 tolerance.
            double mouseWait = mouseFast.AverageWaitMs;
            var totalReport = Build(frames, "DisplayLatency", mouseFast, refresh, settings, false);
            Expect(totalReport.KnownTotalMs is { } known && Math.Abs(known - (10.297 + mouseWait)) < 0.02,
                $"сумма посчитана как {totalReport.KnownTotalMs:0.00} мс — в неё попал вывод на экран");

            var scanoutLink = totalReport.Chain[2];
            Expect(scanoutLink.Milliseconds is not null && !scanoutLink.CountsInTotal, "вывод на экран показан, но всё ещё складывается с остальным");

            // With a 5.39 ms frame time, 10.297 / 5.39 ≈ 1.91 frames, and a queue verdict must be
            // produced.
            var atLimit = Build(frames, "DisplayLatency", mouseFast, 165, settings, false, 5.39);
            Expect(atLimit.LatencyInFrames is { } limitFrames && Math.Abs(limitFrames - 1.91) < 0.02, $"задержка в кадрах посчитана как {atLimit.LatencyInFrames:0.00}");
            Expect(atLimit.QueueVerdict.Length > 0, "вывод об очереди кадров не составлен");

            var noFrameTime = Build(frames, "DisplayLatency", mouseFast, 165, settings, false);
            Expect(noFrameTime.QueueVerdict.Length == 0, "без фреймтайма вынесен вывод об очереди кадров");

            // Precomputed figures go straight through BuildFromMeasured: 6.27 / 5.39 ≈ 1.16, below
            // 1.5, so the empty-queue wording is expected.
            var pinnedAtLimit = BuildFromMeasured(6.27, 11.48, 5551, "DisplayLatency", mouseFast, 165, settings, false, 5.39);
            Expect(pinnedAtLimit.LatencyInFrames is { } onFloor && onFloor < 1.5, $"замер у предела назван {pinnedAtLimit.LatencyInFrames:0.00} кадра");
            Expect(pinnedAtLimit.QueueVerdict.Contains(Lang.T("очередь готовых кадров пуста", "queue of finished frames is empty")), "про пустую очередь кадров не сказано");

            // 22 / 5.39 ≈ 4.08 frames, above 3, so the queued wording is expected.
            var queued = BuildFromMeasured(22.0, 40.0, 5000, "DisplayLatency", mouseFast, 165, settings, false, 5.39);
            Expect(queued.QueueVerdict.Contains(Lang.T("стоят в очереди", "queuing up")), "четыре кадра задержки не названы очередью");

            // With an unmeasured mouse and refresh rate 0, the total must equal PC latency alone.
            var unknownMouse = Build(frames, "DisplayLatency", MousePollingResult.NotMeasured, 0, settings, false);
            Expect(unknownMouse.KnownTotalMs is { } total && Math.Abs(total - unknownMouse.PcLatencyMs!.Value) < 0.001, "в сумму попали звенья, которых программа не знает");

            // LatencyTweak2 = 0 must give a Worth "reflex" finding that cannot be applied.
            var noReflex = settings with { LatencyTweak2 = 0 };
            var lowReport = Build(frames, "DisplayLatency", mouseFast, 165, noReflex, false);
            var reflex = lowReport.Findings.FirstOrDefault(item => item.Id == "reflex");
            Expect(reflex is not null, "выключенный Reflex не замечен");
            Expect(reflex is not null && !reflex.CanApply, "программа взялась записывать ключ Reflex");
            Expect(lowReport.Findings.First(item => item.Id == "reflex").Severity == InputLagSeverity.Worth, "выключенный Reflex не отмечен как то, что стоит проверить");

            // VSync on must give a Costly, applicable finding, and it must sort first.
            var badSync = Build(frames, "DisplayLatency", mouseFast, 165, settings with { VSync = true }, false);
            var syncFinding = badSync.Findings.First(item => item.Id == "vsync");
            Expect(syncFinding.Severity == InputLagSeverity.Costly, "включённая синхронизация не названа дорогой");
            Expect(syncFinding.CanApply, "выключение синхронизации не предложено к применению");
            Expect(badSync.Findings[0].Severity == InputLagSeverity.Costly, "находки не отсортированы от дорогих к остальным");

            var windowed = Build(frames, "DisplayLatency", mouseFast, 165, settings with { FullscreenMode = 1 }, false);
            Expect(windowed.Findings.Any(item => item.Id == "fullscreen" && item.CanApply), "оконный полноэкранный режим не замечен");

            // Mode 0 must not raise a fullscreen finding, and a 1000 Hz mouse must not raise
            // "mouse-polling".
            var clean = Build(frames, "DisplayLatency", mouseFast, 165, settings, false);
            Expect(!clean.Findings.Any(item => item.Id == "fullscreen"), "полноэкранный режим объявлен проблемой");
            Expect(!report.Findings.Any(item => item.Id == "mouse-polling"), "мышь на 1000 Гц объявлена причиной задержки");

            // Missing settings must not offer any applicable finding; pointer acceleration is off
            // in this call.
            var noSettings = Build(frames, "DisplayLatency", mouseFast, 165, FortniteLatencySettings.Missing, false);
            Expect(!noSettings.Findings.Any(item => item.CanApply), "без файла настроек игры предложено что-то в нём поменять");

            // File-writing checks are appended so one list covers both the report logic and Apply.
            failures.AddRange(SelfCheckApply());
            return failures;
        }

        /// <summary>
        /// Exercises Apply against a real file in a fresh temporary directory, which is deleted
        /// afterwards.
        /// </summary>
        private static IReadOnlyList<string> SelfCheckApply()
        {
            var failures = new List<string>();
            // The directory name gets a random GUID suffix, so repeated or parallel runs do not
            // share files.
            var root = Path.Combine(Path.GetTempPath(), "melbevel-inputlag-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, "GameUserSettings.ini");
                // The fixture starts with every applicable setting in its "bad" state,
                // LatencyTweak2 at 0, and a second section, so each rewrite and each untouched key
                // can be checked.
                File.WriteAllText(path, string.Join(Environment.NewLine,
                    "[/Script/FortniteGame.FortGameUserSettings]",
                    "bUseVSync=True",
                    "PreferredFullscreenMode=1",
                    "LastConfirmedFullscreenMode=1",
                    "LowInputLatencyModeIsEnabled=False",
                    "LatencyTweak2=0",
                    "FrameRateLimit=0.000000",
                    "",
                    "[D3DRHIPreference]",
                    "PreferredRHI=dx12"));

                var service = new InputLagService(new LogService());

                // First call claims the game is running; it must fail and leave VSync on in the
                // file.
                if (service.Apply(path, new[] { "vsync" }, fortniteRunning: true).Ok)
                {
                    failures.Add("правка сделана при запущенной игре");
                }

                if (!ReadSettings(path).VSync)
                {
                    failures.Add("файл изменён, хотя правка была отклонена");
                }

                // All three recognised ids must apply, giving Applied = 3.
                var result = service.Apply(path, new[] { "vsync", "fullscreen", "low-input-latency" }, fortniteRunning: false);
                if (!result.Ok) failures.Add("правка не применилась: " + result.Message);
                if (result.Applied != 3) failures.Add($"применено пунктов {result.Applied}, ожидалось 3");

                var after = ReadSettings(path);
                if (after.VSync) failures.Add("синхронизация осталась включённой");
                if (after.FullscreenMode != 0) failures.Add($"режим окна остался {after.FullscreenMode}");
                if (after.LowInputLatencyMode != true) failures.Add("режим низкой задержки не включился");
                // Apply never writes LatencyTweak2, so it must still read back as the fixture's 0.
                if (after.LatencyTweak2 != 0) failures.Add("значение Reflex изменено, хотя программа его не пишет");
                if (!after.PreferredRhi.Equals("dx12", StringComparison.OrdinalIgnoreCase)) failures.Add("правка повредила соседнюю секцию: PreferredRHI=" + after.PreferredRhi);
                // Read from the raw text because ReadSettings does not expose
                // LastConfirmedFullscreenMode.
                if (!File.ReadAllText(path).Contains("LastConfirmedFullscreenMode=0", StringComparison.Ordinal))
                {
                    failures.Add("подтверждённый режим окна не записан рядом с желаемым");
                }

                // A nonexistent path in the same directory must be reported as failure.
                var missing = service.Apply(Path.Combine(root, "нет-такого.ini"), new[] { "vsync" }, fortniteRunning: false);
                if (missing.Ok) failures.Add("правка объявлена успешной при отсутствующем файле");
            }
            catch (Exception error)
            {
                // Any exception during setup or checks becomes a single failure message instead of
                // escaping SelfCheck.
                failures.Add("проверка записи не отработала: " + error.Message);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the collected failures.
                try { Directory.Delete(root, true); } catch { }
            }

            return failures;
        }

        // Среднее по заданной доле худших кадров, а не один максимум: один случайный выброс не должен решать итог.
        private static double WorstFraction(List<double> values, double fraction)
        {
            // Sorts a copy, so the caller's list keeps its order. Build only calls this with at
            // least MinFramesForLatency values, so the list is never empty here.
            var sorted = new List<double>(values);
            sorted.Sort();
            // Math.Round uses banker's rounding by default: 600 × 0.01 = 6, 1010 × 0.01 = 10.1 →
            // 10. The Max keeps at least one value when the product rounds to 0.
            int take = Math.Max(1, (int)Math.Round(sorted.Count * fraction));
            double total = 0;
            // Walks the last take entries of the ascending list, which are the largest values.
            for (int i = sorted.Count - take; i < sorted.Count; i++)
            {
                total += sorted[i];
            }

            return total / take;
        }

        private static int? ParseInt(string value)
        {
            // Invariant culture with integer style, so surrounding whitespace and a sign are
            // accepted and anything else gives null; a null input is treated as empty.
            return int.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : null;
        }

        private static double? ParseDouble(string value)
        {
            // Invariant culture, so "0.000000" from the fixture parses to 0 regardless of the
            // machine's decimal separator.
            return double.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : null;
        }

        private static bool? ParseBool(string value)
        {
            // Case-insensitive after trimming: "True", "1", "false" and "0" map to bools, and
            // anything else, including an empty string, gives null.
            return (value ?? "").Trim().ToLowerInvariant() switch
            {
                "true" or "1" => true,
                "false" or "0" => false,
                _ => null
            };
        }
    }
}
