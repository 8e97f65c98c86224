/*
 * Builds the dashboard's score out of 100 from six factors: hardware setup, Windows tweaks,
 * background load, memory, storage and network. Calculate scores each factor from AppState and the
 * current headroom probe reading, sums and clamps the points, and works out a reachable ceiling.
 * The displayed total passes through Stabilize, which keeps per-instance state, so one service
 * instance should serve one dashboard. Each factor carries its own problem text, fix text and the
 * section it points to. SelfCheck runs fixed inputs through the static scoring helpers and returns
 * a message for each expectation that fails.
 */
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The dashboard score out of 100: hardware setup, Windows optimization,
/// background load, memory, disk and network. Every factor carries its own
/// problem and fix.
/// </summary>
public sealed class EternalScoreService {
    /// <summary>
    /// The six maxima add up to exactly 100, so a machine with full marks on every factor reaches
    /// 100 before Calculate clamps the sum.
    /// </summary>
    private const int HardwareMax = 35;
    private const int TweaksMax = 20;
    private const int BackgroundMax = 15;
    private const int MemoryMax = 10;
    private const int StorageMax = 10;
    private const int NetworkMax = 10;

    /// <summary>
    /// Null until the first Stabilize call; after that it holds the last total that was actually
    /// shown, not every total computed.
    /// </summary>
    private int? _displayedTotal;

    /// <summary>
    /// Returns one message per failed expectation, so an empty list means every check passed; it
    /// needs no instance state except the two local services it creates.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck() {
        var problems = new List<string>();

        // Eight overlays give clamp(8 - 2, 0, 4) = 4, well below the background maximum of 15, so
        // overlays alone can never wipe out that factor.
        if (OverlayPenalty(8) >= BackgroundMax) {
            problems.Add("Оверлеи по-прежнему обнуляют фактор фоновой нагрузки");
        }

        if (OverlayPenalty(2) != 0) {
            problems.Add("Обычная пара оверлеев штрафуется");
        }

        if (OverlayPenalty(50) != 4) {
            problems.Add("Штраф за оверлеи не ограничен сверху");
        }

        // A fresh AppState has no ping and, as the check expects, no sent probes, so ScoreNetwork
        // takes the not-yet-measured branch.
        var unmeasured = ScoreNetwork(new AppState());
        if (!unmeasured.Fix.Contains("Network Lab", StringComparison.OrdinalIgnoreCase)) {
            problems.Add("до первого теста программа не предлагает его запустить");
        }

        // Six sent and none received makes the state count as measured, so the problem and fix
        // text must differ from the unmeasured case while the points stay zero.
        var unanswered = ScoreNetwork(new AppState {
            BaselineLatency = new PingStatistics { Sent = 6, Received = 0, DisplayName = "Интернет" }
        });
        if (unanswered.Fix.Contains("Network Lab", StringComparison.OrdinalIgnoreCase)) {
            problems.Add("после прогона без ответов программа снова советует прогон");
        }

        if (unanswered.Problem == unmeasured.Problem) {
            problems.Add("«не мерили» и «померили, ответа нет» показываются одинаково");
        }

        if (unanswered.Points != 0 || unmeasured.Points != 0) {
            problems.Add("без измеренного пинга фактор сети обязан давать ноль");
        }

        // With 15.9 GB total and 4.3 GB free, the session ladder gives 10 because 4.3 >= 3.0,
        // while the free-share ladder checked next gives 4.3 / 15.9 ≈ 0.27, which falls below 0.28
        // and yields 3.
        if (MemoryPoints(true, 4.3, 15.9) != 10) {
            problems.Add("Во время сессии нормальный запас памяти недооценён");
        }

        if (MemoryPoints(false, 4.3, 15.9) >= 10) {
            problems.Add("Вне сессии доля свободной памяти перестала учитываться");
        }

        if (MemoryPoints(true, 0.4, 15.9) != 0) {
            problems.Add("Нехватка памяти во время игры не штрафуется");
        }

        // Only a selected game process is set, which is enough for GameRunning to pick the
        // gigabyte ladder: 15.9 - 12.5 = 3.4 GB free scores 10.
        var gameState = new AppState();
        gameState.SelectedGameProcess = new GameProcessCandidate {
            GameId = "selftest", ProcessId = 4242, ProcessName = "selftest",
            ExecutablePath = @"C:\selftest\game.exe", DisplayName = "selftest"
        };
        gameState.CurrentMetrics = new SystemMetricsSnapshot { Available = true, TotalRamGb = 15.9, UsedRamGb = 12.5 };
        var service = new EternalScoreService();
        if (service.Calculate(gameState).Factors.First(item => item.Id == "memory").Points != 10) {
            problems.Add("С запущенной игрой запас памяти снова считается долей свободного");
        }

        // The first item has the selected game's process id, so IsTheGame drops it despite its
        // 8000 MB; the 900 MB neighbour is the only heavy process, costing 2 points and leaving 13
        // when no session is holding it back.
        gameState.BackgroundProcesses.Add(new BackgroundProcessItem("selftest", 8000d, 4242, false));
        gameState.BackgroundProcesses.Add(new BackgroundProcessItem("heavy-neighbour", 900d, 777, false));
        if (service.Calculate(gameState).Factors.First(item => item.Id == "background").Points != 13) {
            problems.Add("Сама игра снова засчитана себе же в тяжёлый фон");
        }

        // The same snapshot is varied with `with` so that each check changes exactly one property
        // and must still lose points on its own.
        var tuned = new HeadroomSnapshot(3200, 3200, "DDR4", 2, 2, true, true, 100);
        if (ScoreHardwareSetup(tuned).Points != HardwareMax) {
            problems.Add("Настроенное железо не набирает полный балл");
        }

        if (ScoreHardwareSetup(tuned).Losses.Count != 0) {
            problems.Add("У настроенного железа нашлись претензии");
        }

        if (ScoreHardwareSetup(tuned with { MemoryModuleCount = 1 }).Points >= HardwareMax) {
            problems.Add("Одноканальная память не снижает балл");
        }

        if (ScoreHardwareSetup(tuned with { RamConfiguredMhz = 2133 }).Points >= HardwareMax) {
            problems.Add("Память ниже профиля не снижает балл");
        }

        if (ScoreHardwareSetup(tuned with { ProcessorBoostEnabled = false }).Points >= HardwareMax) {
            problems.Add("Запрещённый турбо не снижает балл");
        }

        if (ScoreHardwareSetup(tuned with { ResizableBarActive = false }).Points >= HardwareMax) {
            problems.Add("Выключенный Resizable BAR не снижает балл");
        }

        // An all-zero snapshot with nulls for the optional readings must keep the full 35, because
        // each deduction needs a known bad reading.
        if (ScoreHardwareSetup(new HeadroomSnapshot(0, 0, "", 0, 0, null, null, 0)).Points != HardwareMax) {
            problems.Add("Неизвестное состояние железа штрафуется");
        }

        // A separate instance keeps these Stabilize calls from sharing the displayed total of the
        // service used above: 88 is within two of 90 and is held, while 70 is far enough away to
        // be shown.
        var stabilizer = new EternalScoreService();
        stabilizer.Stabilize(90);
        if (stabilizer.Stabilize(88) != 90) {
            problems.Add("Дрожание балла не гасится");
        }

        if (stabilizer.Stabilize(70) != 70) {
            problems.Add("Настоящее падение балла удержано ошибочно");
        }

        // Hardware at 12 and storage at 6 are state-limited, and the rest count at their maxima:
        // 12 + 20 + 15 + 10 + 6 + 10 = 73, and the note lists both losses.
        var (limitedReachable, limitedNote) = Ceiling(new[] {
            TestFactor("hardware", 12, HardwareMax, "память в одноканале, Resizable BAR выключен"),
            TestFactor("tweaks", TweaksMax, TweaksMax),
            TestFactor("background", BackgroundMax, BackgroundMax),
            TestFactor("memory", 10, 10),
            TestFactor("storage", 6, 10, "система на жёстком диске"),
            TestFactor("network", 10, 10)
        });
        if (limitedReachable != 73) {
            problems.Add($"потолок машины посчитан как {limitedReachable} вместо 73");
        }

        if (string.IsNullOrWhiteSpace(limitedNote)) {
            problems.Add("потолок назван без объяснения");
        }

        if (!limitedNote.Contains("одноканале", StringComparison.Ordinal)) {
            problems.Add("объяснение потолка не называет причину");
        }

        var (healthyReachable, healthyNote) = Ceiling(new[] {
            TestFactor("hardware", HardwareMax, HardwareMax),
            TestFactor("tweaks", TweaksMax, TweaksMax),
            TestFactor("background", BackgroundMax, BackgroundMax),
            TestFactor("memory", 10, 10),
            TestFactor("storage", 10, 10),
            TestFactor("network", 10, 10)
        });
        if (healthyReachable != 100) {
            problems.Add($"потолок здоровой машины посчитан как {healthyReachable}");
        }

        if (!string.IsNullOrWhiteSpace(healthyNote)) {
            problems.Add("здоровой машине выдано объяснение потолка");
        }

        // Tweaks and background are not state-limited, so however low they score, the ceiling
        // stays at their maxima and totals 100.
        if (Ceiling(new[] {
                TestFactor("hardware", HardwareMax, HardwareMax),
                TestFactor("tweaks", 0, TweaksMax, "оптимизация не запускалась"),
                TestFactor("background", 5, BackgroundMax, "много фоновых процессов"),
                TestFactor("memory", 10, 10),
                TestFactor("storage", 10, 10),
                TestFactor("network", 10, 10)
            }).Reachable != 100) {
            problems.Add("исправимый недобор снизил потолок машины");
        }

        // These results are built directly, so they test only the EternalScoreResult properties
        // AtCeiling and HasCeiling, not Calculate.
        var atCeiling = new EternalScoreResult { Total = 73, Reachable = 73, CeilingNote = "проба" };
        var belowCeiling = new EternalScoreResult { Total = 60, Reachable = 73, CeilingNote = "проба" };
        if (!atCeiling.AtCeiling) {
            problems.Add("достигнутый потолок не распознан");
        }

        if (belowCeiling.AtCeiling) {
            problems.Add("недостигнутый потолок объявлен достигнутым");
        }

        if (new EternalScoreResult { Total = 100, Reachable = 100 }.HasCeiling) {
            problems.Add("здоровой машине показан потолок");
        }

        return problems;
    }

    /// <summary>
    /// The factor order here is the order in which the dashboard receives the Factors list;
    /// hardware reads the shared HeadroomProbe.Current rather than anything in state.
    /// </summary>
    public EternalScoreResult Calculate(AppState state) {
        HardwareProfile profile = state.Hardware;
        var factors = new List<ScoreFactor> {
            ScoreHardware(profile, HeadroomProbe.Current),
            ScoreTweaks(state),
            ScoreBackground(state),
            ScoreMemory(state),
            ScoreStorage(profile),
            ScoreNetwork(state)
        };
        // Each factor already stays within its own maximum and the maxima add up to 100, so the
        // clamp only guards the sum.
        int total = Math.Clamp(factors.Sum(f => f.Points), 0, 100);
        var (reachable, ceilingNote) = Ceiling(factors);
        // Only Total is stabilised; Factors and Reachable are passed through raw, so for small
        // changes the shown total can lag a factor breakdown that has already moved.
        return new EternalScoreResult { Total = Stabilize(total), Factors = factors, Reachable = reachable, CeilingNote = ceilingNote };
    }

    /// <summary>
    /// What the machine has left on the table: the achievable ceiling as the
    /// sum of every factor's maximum, with the state-limited factors taking
    /// what they actually hold — hardware and disk lose points to measured
    /// facts, everything else counts its full share.
    /// </summary>
    private static (int Reachable, string CeilingNote) Ceiling(IReadOnlyList<ScoreFactor> factors) {
        // Compared without regard to case, so a factor id of "Storage" also counts as
        // state-limited.
        var stateLimited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "hardware", "storage" };
        int reachable = 0;
        var losses = new List<string>();
        foreach (var factor in factors) {
            // A factor still pointing at the dashboard scan has not been measured yet, so it
            // counts at its maximum.
            if (stateLimited.Contains(factor.Id) && !string.Equals(factor.Target, "dashboard", StringComparison.Ordinal)) {
                // A measured hardware or storage factor adds what it actually scored, and any
                // shortfall with a problem text becomes one entry in the note, such as "system on
                // a hard drive — 4".
                reachable += factor.Points;
                int lost = factor.MaxPoints - factor.Points;
                if (lost > 0 && !string.IsNullOrWhiteSpace(factor.Problem)) {
                    losses.Add(Lang.T($"{factor.Problem} — {lost}", $"{factor.Problem} — {lost}"));
                }
            } else {
                reachable += factor.MaxPoints;
            }
        }

        // Maxima and actual points are all between 0 and their caps, so this clamp only guards the
        // sum.
        reachable = Math.Clamp(reachable, 0, 100);
        // No note is produced at 100 or when no state-limited factor both lost points and named a
        // problem, so HasCeiling can stay false for a healthy machine.
        if (reachable >= 100 || losses.Count == 0) {
            return (reachable, "");
        }

        return (reachable, Lang.T(
            $"Остальное держит то, что оптимизация не меняет: {string.Join("; ", losses)} балл(ов). Это чинится в BIOS или заменой комплектующих — подробности в разделе «Разгон».",
            $"The rest is held by what optimization does not change: {string.Join("; ", losses)} point(s). That is fixed in the BIOS or by changing hardware — see the Overclocking section."));
    }

    /// <summary>
    /// Slows the dashboard number down: while the change stays within two
    /// points the displayed total stays put, and once it exceeds that it
    /// jumps the whole way to the real one.
    /// </summary>
    private int Stabilize(int total) {
        if (_displayedTotal is not { } displayed) {
            _displayedTotal = total;
            return total;
        }

        // The comparison is against the held value, not the previous raw total, so a slow drift of
        // 90, 88, 86 shows 90, 90, then jumps to 86 once the gap reaches four.
        if (Math.Abs(total - displayed) <= 2) {
            return displayed;
        }

        // On a real change the held value moves to the new total, and later jitter is measured
        // from there.
        _displayedTotal = total;
        return total;
    }

    private static ScoreFactor ScoreHardware(HardwareProfile hw, HeadroomSnapshot headroom) {
        // Before the scan the factor scores zero but targets "dashboard", which makes Ceiling
        // count it at its full 35.
        if (hw.ReadinessScore <= 0) {
            return new() { Id = "hardware", Title = Lang.T("Железо настроено", "Hardware setup"), Points = 0, MaxPoints = HardwareMax, Problem = Lang.T("Анализ ещё не выполнялся", "The scan has not run yet"), Fix = Lang.T("Запустите анализ системы на главном экране", "Run the system scan on the dashboard"), Target = "dashboard" };
        }

        var (points, losses, fix) = ScoreHardwareSetup(headroom);
        return new() {
            Id = "hardware", Title = Lang.T("Железо настроено", "Hardware setup"), Points = points, MaxPoints = HardwareMax,
            Problem = losses.Count > 0 ? string.Join(" · ", losses) : "", Fix = fix, Target = "extreme"
        };
    }

    /// <summary>
    /// Reads what the headroom probe measures: memory channels and frequency,
    /// Resizable BAR and processor boost. Losses carry their own fix.
    /// </summary>
    internal static (int Points, List<string> Losses, string Fix) ScoreHardwareSetup(HeadroomSnapshot headroom) {
        // The largest deductions, 12 + 10 + 6 + 7, add up to exactly 35, so even the worst reading
        // reaches zero without going below it.
        int points = HardwareMax;
        var losses = new List<string>();
        if (headroom.SingleChannelSuspected) {
            points -= 12;
            losses.Add(Lang.T("память в одноканале", "memory in single channel"));
        }

        // A known rated profile that is not met costs 10, while the smaller 5-point base-frequency
        // loss applies only when no rated speed is known at all; the two never stack.
        if (headroom.MemoryBelowRatedProfile) {
            points -= 10;
            losses.Add(Lang.T($"память {headroom.RamConfiguredMhz} вместо {headroom.RamRatedMhz} МГц", $"memory at {headroom.RamConfiguredMhz} instead of {headroom.RamRatedMhz} MHz"));
        } else if (headroom.MemoryAtJedecBase && headroom.RamRatedMhz <= 0) {
            points -= 5;
            losses.Add(Lang.T("память на базовой частоте", "memory at its base frequency"));
        }

        // Only a Resizable BAR that is known to be off is a loss; an unknown
        // state is not counted.
        if (headroom.ResizableBarActive is false) {
            points -= 6;
            losses.Add(Lang.T("Resizable BAR выключен", "Resizable BAR is off"));
        }

        // A disabled boost costs 7 and overrides the cap check; otherwise a maximum between 1 and
        // 99 percent costs 4, and 0 is read as not reported.
        if (headroom.BoostDisabled) {
            points -= 7;
            losses.Add(Lang.T("турбо процессора запрещён", "processor boost is disabled"));
        } else if (headroom.ProcessorMaximumPercent > 0 && headroom.ProcessorMaximumPercent < 100) {
            points -= 4;
            losses.Add(Lang.T($"частота ограничена {headroom.ProcessorMaximumPercent}%", $"frequency capped at {headroom.ProcessorMaximumPercent}%"));
        }

        // The fix is empty exactly when nothing was lost, so a fully tuned machine shows neither a
        // problem nor a fix.
        string fix = losses.Count == 0
            ? ""
            : Lang.T("Раздел «Разгон» показывает, что именно недобирает машина. Частоты и напряжения программа не меняет — это делается в BIOS.", "The Overclocking section shows exactly what the machine is leaving on the table. The app never changes clocks or voltages — that belongs in the BIOS.");

        // For example, single channel plus Resizable BAR off gives 35 - 12 - 6 = 17.
        return (Math.Clamp(points, 0, HardwareMax), losses, fix);
    }

    private static ScoreFactor ScoreTweaks(AppState state) {
        var plan = state.OptimizationPlan;
        if (plan.Count == 0) {
            return new() { Id = "tweaks", Title = Lang.T("Оптимизация Windows", "Windows optimization"), Points = 0, MaxPoints = TweaksMax, Problem = Lang.T("Оптимизация ещё не запускалась", "Optimization has not run yet"), Fix = Lang.T("Откройте «Оптимизация» и примените профиль", "Open Optimization and apply a profile"), Target = "optimize" };
        }

        // Destructive items are left out of both the count and the applied count, so they never
        // lower or raise this factor.
        var selected = plan.Where(item => item.IsSelected && !item.IsDestructive).ToList();
        var appliedIds = state.Settings.AppliedOptimizationActionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        int total = selected.Count;
        int applied = selected.Count(item => item.State == OptimizationItemState.Applied || appliedIds.Contains(item.Id));
        // An item counts as applied if its own state says so or its id is in the saved settings,
        // compared without regard to case. Math.Round rounds halves to even: 1 of 8 gives 2.5 → 2,
        // and 7 of 9 gives 15.56 → 16.
        int points = total == 0 ? 0 : (int)Math.Round((double)applied / total * TweaksMax);
        int notApplied = total - applied;

        return new() {
            Id = "tweaks", Title = Lang.T("Оптимизация Windows", "Windows optimization"), Points = points, MaxPoints = TweaksMax,
            Problem = total == 0 ? Lang.T("План оптимизации ещё не выбран", "No optimization plan has been selected yet") : notApplied > 0 ? Lang.T($"Не применено настроек: {notApplied}", $"Tweaks not applied: {notApplied}") : "",
            Fix = total == 0 ? Lang.T("Запустите умную оптимизацию — будут выбраны подходящие безопасные действия", "Run Smart Optimization to select the suitable safe actions") : notApplied > 0 ? Lang.T("Примените план оптимизации — изменения обратимы", "Apply the optimization plan — every change is reversible") : "",
            Target = "optimize"
        };
    }

    /// <summary>
    /// A usual pair of overlays costs nothing, and the penalty is capped at
    /// four points.
    /// </summary>
    internal static int OverlayPenalty(int overlays) => Math.Clamp(overlays - 2, 0, 4);

    /// <summary>
    /// With a game running the score reads free gigabytes; otherwise it reads
    /// the free share of total memory.
    /// </summary>
    internal static int MemoryPoints(bool sessionActive, double freeGb, double totalGb) {
        if (totalGb <= 0) {
            return 0;
        }
        if (sessionActive) {
            // The ladder uses absolute free gigabytes because a game's working set is expected to
            // fill memory; 1.5 GB free scores 6.
            return freeGb >= 3.0 ? 10
                : freeGb >= 2.0 ? 8
                : freeGb >= 1.2 ? 6
                : freeGb >= 0.7 ? 3
                : 0;
        }
        // Outside a game the score reads the free share instead, so 8 GB free of 32 GB (0.25)
        // scores 3, just as 4 GB free of 16 GB does.
        double freeShare = freeGb / totalGb;
        return freeShare >= 0.55 ? 10
            : freeShare >= 0.40 ? 8
            : freeShare >= 0.28 ? 6
            : freeShare >= 0.18 ? 3
            : 0;
    }

    /// <summary>
    /// Matching is by process id only, so a second instance of the same executable with another id
    /// still counts as background.
    /// </summary>
    private static bool IsTheGame(AppState state, BackgroundProcessItem item)
        => state.SelectedGameProcess is { } game && game.ProcessId == item.ProcessId;

    /// <summary>
    /// An active session or a selected game process both count as a game
    /// running.
    /// </summary>
    private static bool GameRunning(AppState state)
        => state.GameSession.Active || state.SelectedGameProcess is not null;

    /// <summary>
    /// The selected game is excluded from both counters — its own overlay and
    /// its own working set are the workload, not background.
    /// </summary>
    private static ScoreFactor ScoreBackground(AppState state) {
        // Both counts skip the selected game. Overlays are counted at any memory size, while
        // non-overlay processes count as heavy only from 250 MB up.
        int overlays = state.BackgroundProcesses.Count(p => p.IsKnownOverlay && !IsTheGame(state, p));
        int heavy = state.BackgroundProcesses.Count(p => !p.IsKnownOverlay && p.MemoryMb >= 250 && !IsTheGame(state, p));

        // The counts are taken first but only used when the scan has produced something; with both
        // lists empty, the factor scores zero and targets "dashboard", so Ceiling counts it at its
        // maximum.
        if (state.BackgroundProcesses.Count == 0 && state.StartupItems.Count == 0) {
            return new() { Id = "background", Title = Lang.T("Фоновая нагрузка", "Background load"), Points = 0, MaxPoints = BackgroundMax, Problem = Lang.T("Фон ещё не проверялся", "The background has not been checked yet"), Fix = Lang.T("Запустите анализ системы", "Run the system scan"), Target = "dashboard" };
        }

        // During an active session, up to the session's own count of held-back processes are
        // forgiven: 5 heavy with 3 held back leaves 2, costing 4 points; adding 4 overlays costs 2
        // more, for 9 of 15.
        int heldBack = state.GameSession.Active ? Math.Min(heavy, state.GameSession.BackgroundProcesses) : 0;
        int remainingHeavy = Math.Max(0, heavy - heldBack);
        int overlayPenalty = OverlayPenalty(overlays);
        int heavyPenalty = remainingHeavy * 2;
        // Capping the combined penalty at 15 keeps points from going negative when many heavy
        // processes remain.
        int penalty = Math.Min(BackgroundMax, overlayPenalty + heavyPenalty);
        int points = BackgroundMax - penalty;
        var problems = new List<string>();
        if (overlayPenalty > 0) {
            problems.Add(Lang.T($"оверлеев: {overlays}", $"overlays: {overlays}"));
        }
        if (remainingHeavy > 0) {
            problems.Add(Lang.T($"тяжёлых процессов: {remainingHeavy}", $"heavy processes: {remainingHeavy}"));
        }

        return new() {
            Id = "background", Title = Lang.T("Фоновая нагрузка", "Background load"), Points = points, MaxPoints = BackgroundMax,
            Problem = problems.Count > 0 ? string.Join(" · ", problems) : "",
            Fix = problems.Count > 0 ? state.GameSession.Active && heldBack > 0
                ? Lang.T($"Smart Core уже ограничил безопасный фон: процессов {heldBack}. Защищённые приложения не закрываются", $"Smart Core is already holding back safe background work: {heldBack} processes. Protected apps stay open")
                : state.Settings.EnableBackgroundPriorityControl
                    ? Lang.T("Smart Core подготовил игровую сессию: безопасный фон временно приглушится и вернётся после выхода", "Smart Core prepared the game session: safe background work will be held back temporarily and restored on exit")
                    : Lang.T("Запустите умную оптимизацию: игровая сессия временно приглушит безопасный фон", "Run Smart Optimization: the game session will temporarily hold back safe background work")
                : "",
            Target = "session"
        };
    }

    private static ScoreFactor ScoreMemory(AppState state) {
        var metrics = state.CurrentMetrics;
        if (!metrics.Available || metrics.TotalRamGb <= 0) {
            return new() { Id = "memory", Title = Lang.T("Оперативная память", "Memory"), Points = 0, MaxPoints = MemoryMax, Problem = Lang.T("Показатели памяти недоступны", "Memory readings are unavailable"), Fix = Lang.T("Запустите анализ системы", "Run the system scan"), Target = "dashboard" };
        }

        // Flooring at zero keeps a used reading above the total from producing negative free
        // memory.
        double freeGb = Math.Max(0, metrics.TotalRamGb - metrics.UsedRamGb);

        int basePoints = MemoryPoints(GameRunning(state), freeGb, metrics.TotalRamGb);
        bool sessionActive = state.GameSession.Active;
        bool protectedActive = sessionActive && state.GameSession.GameMemoryProtected;
        // An active session with protected game memory lifts the score to at least 8, so 1.5 GB
        // free in a game shows 8 instead of 6; a score already above 8 is kept.
        int points = protectedActive ? Math.Max(basePoints, 8) : basePoints;
        return new() {
            Id = "memory", Title = Lang.T("Оперативная память", "Memory"), Points = points, MaxPoints = MemoryMax,
            Problem = points >= MemoryMax ? "" : Lang.T($"Свободно {freeGb:0.#} ГБ из {metrics.TotalRamGb:0.#} ГБ", $"{freeGb:0.#} GB free of {metrics.TotalRamGb:0.#} GB"),
            Fix = points >= MemoryMax ? protectedActive ? Lang.T("Память игры защищена активной сессией Smart Core", "Game memory is protected by the active Smart Core session") : "" : state.Settings.EnableGameMemoryPriority ? Lang.T("Smart Core защитит память игры на время сессии; для дополнительного запаса закройте ненужные приложения вручную", "Smart Core will protect game memory for the session; close unneeded apps manually for additional headroom") : Lang.T("Запустите умную оптимизацию — она подготовит защиту памяти игры на время сессии", "Run Smart Optimization to prepare game-memory protection for the session"),
            Target = "session"
        };
    }

    private static ScoreFactor ScoreStorage(HardwareProfile hardware) {
        // Zero or less is read as not yet scanned, and the "dashboard" target makes Ceiling count
        // this factor at its full 10.
        if (hardware.FreeSpaceGb <= 0) {
            return new() { Id = "storage", Title = Lang.T("Диск", "Storage"), Points = 0, MaxPoints = StorageMax, Problem = Lang.T("Состояние диска не определено", "Storage state is unknown"), Fix = Lang.T("Запустите анализ системы", "Run the system scan"), Target = "dashboard" };
        }

        // For example, 100 GB free on a hard drive with 6 GiB of junk scores 10, is capped to 6,
        // then loses 2, giving 4.
        int points = hardware.FreeSpaceGb switch {
            >= 80 => 10,
            >= 40 => 8,
            >= 20 => 6,
            >= 10 => 3,
            _ => 0
        };

        // The hard-drive cap is applied before the junk deduction, so both can act together.
        if (!hardware.IsSolidStateSystemDrive) {
            points = Math.Min(points, 6);
        }

        long cleanupBytes = hardware.CleanupCandidateBytes;
        // The deduction needs more than 5 GiB of junk and is floored at zero, so 12 GB free with
        // that much junk drops from 3 to 1.
        if (cleanupBytes > 5L * 1024 * 1024 * 1024) {
            points = Math.Max(0, points - 2);
        }

        var problems = new List<string>();
        if (hardware.FreeSpaceGb < 50) {
            problems.Add(Lang.T($"свободно {hardware.FreeSpaceGb:0} ГБ", $"{hardware.FreeSpaceGb:0} GB free"));
        }

        if (!hardware.IsSolidStateSystemDrive) {
            problems.Add(Lang.T("система на жёстком диске", "Windows is on a hard drive"));
        }

        if (cleanupBytes > 5L * 1024 * 1024 * 1024) {
            problems.Add(Lang.T("мусора " + Models.CleanupAnalysis.FormatBytes(cleanupBytes), Models.CleanupAnalysis.FormatBytes(cleanupBytes) + " of junk"));
        }

        // The cleanup advice needs only more than 1 GiB, a lower threshold than the 5 GiB needed
        // to list junk as a problem, so it can appear while every listed problem is about space or
        // the drive type.
        return new() {
            Id = "storage", Title = Lang.T("Диск", "Storage"), Points = points, MaxPoints = StorageMax,
            Problem = problems.Count > 0 ? string.Join(" · ", problems) : "",
            Fix = cleanupBytes > 1L * 1024 * 1024 * 1024 ? Lang.T("Очистка мусора освободит место без риска для системы", "Cleaning junk frees space with no risk to the system") : problems.Count > 0 ? Lang.T("Освободите место на системном диске", "Free up space on the system drive") : "",
            Target = "tools"
        };
    }

    private static ScoreFactor ScoreNetwork(AppState state) {
        var metrics = state.CurrentMetrics;
        if (metrics.PingMs is not { } ping) {
            // An empty measurement is worth zero points.
            bool measured = state.BaselineLatency.Sent > 0 || state.GatewayLatency.Sent > 0;
            return new() { Id = "network", Title = Lang.T("Сеть", "Network"), Points = 0, MaxPoints = NetworkMax, Problem = measured ? Lang.T("Контрольные узлы не ответили на пинг", "The reference hosts did not answer the ping") : Lang.T("Задержка ещё не измерялась", "Latency has not been measured yet"), Fix = measured ? Lang.T("ICMP закрыт: чаще всего это VPN или прокси-туннель, правило брандмауэра или ограничение провайдера. Задержку не измерить, пока он закрыт — на саму игру это не влияет.", "ICMP is blocked: usually a VPN or proxy tunnel, a firewall rule or a provider restriction. Latency cannot be measured while it is closed — this does not affect the game itself.") : Lang.T("Запустите Network Lab", "Run Network Lab"), Target = "latency" };
        }

        double pingMs = ping;
        double jitter = metrics.JitterMs ?? 0;
        double loss = metrics.PacketLossPercent;

        // The three parts top out at 6 + 3 + 1 = 10. A missing jitter reads as 0 and earns the
        // full 3; ping 35 ms, jitter 10 ms and no loss give 5 + 1 + 1 = 7.
        int points = pingMs switch { <= 20 => 6, <= 40 => 5, <= 70 => 3, <= 120 => 2, _ => 0 };
        points += jitter switch { <= 3 => 3, <= 8 => 2, <= 15 => 1, _ => 0 };
        points += loss <= 0.5 ? 1 : 0;
        points = Math.Clamp(points, 0, 10);

        var problems = new List<string>();
        if (pingMs > 40) {
            problems.Add(Lang.T($"пинг {pingMs:0} мс", $"{pingMs:0} ms ping"));
        }

        if (jitter > 8) {
            problems.Add(Lang.T($"джиттер {jitter:0.#} мс", $"{jitter:0.#} ms jitter"));
        }

        if (loss > 0.5) {
            problems.Add(Lang.T($"потери {loss:0.#}%", $"{loss:0.#}% loss"));
        }

        return new() {
            Id = "network", Title = Lang.T("Сеть", "Network"), Points = points, MaxPoints = NetworkMax,
            Problem = problems.Count > 0 ? string.Join(" · ", problems) : "",
            Fix = problems.Count > 0 ? Lang.T("Network Lab покажет, где теряется время — у вас или по маршруту", "Network Lab shows where the time is lost — locally or along the route") : "",
            Target = "latency"
        };
    }

    /// <summary>
    /// No Target is set here, so only the factor's default Target decides whether Ceiling treats a
    /// state-limited factor as measured.
    /// </summary>
    internal static ScoreFactor TestFactor(string id, int points, int max, string problem = "")
        => new() { Id = id, Title = id, Points = points, MaxPoints = max, Problem = problem };
}
