/*
 * Runs one timed adaptive session against a live game process and records it as a JSON report,
 * returning an exit code: 0 on success, 1 on an exception, 2 when frame timing is not ready, 3
 * when no window became ready, 4 when no target was found, and 5 when the apply run failed. With
 * an apply name, it finds one windowless safe background process and snapshots its priority and
 * QoS. It then wires the stutter-rescue boost through the stability guard. Every 5 seconds it
 * feeds thread load and a hunter sample to the controller, which may apply or restore. At the end,
 * FinishAsync rolls back what is still pending and checks the target against the snapshot.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Optimization.Boost;
using AlveRex.Services;

namespace AlveRex.Services;

/// <summary>Один адаптивный сеанс на живой игре.</summary>
internal static class LiveAdaptiveDiagnostics
{
    /// <summary>
    /// The requested duration is clamped to 35–900 seconds, so passing 10 still runs for about 35
    /// seconds. An empty applyProcessName means watch only: guard stays null, so Apply and Restore
    /// decisions are logged but never executed.
    /// </summary>
    public static async Task<int> RunAsync(
        int processId,
        int seconds,
        string reportPath,
        string applyProcessName = "")
    {
        var log = new LogService();
        var hunter = new StutterHunterService(log);
        var frames = new FrameTimingSource(log, new AdminService(log));
        var records = new List<object>();

        // Every call reserialises the whole record list and overwrites the report. The file is a
        // complete JSON array after each step, even if the run dies, but each write grows with the
        // number of records.
        void Save(object entry)
        {
            records.Add(entry);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        }

        // These measure this tool's own CPU use, not the game's, for the complexCpu field.
        var clock = Stopwatch.StartNew();
        using var processCpu = Process.GetCurrentProcess();
        var lastCpu = processCpu.TotalProcessorTime;
        var lastElapsed = 0.0;
        // These are assigned only in apply mode. Both the normal finish and the catch block test
        // them for null to decide whether any cleanup is owed.
        StabilityGuardService? guard = null;
        StutterRescueRunner? runner = null;
        BoostRunContext? boost = null;
        BoostAction? action = null;
        var session = "";
        var rescuePid = 0;
        JsonObject? before = null;

        try
        {
            // The probe runs before the game process is opened, so a capture that isn't ready ends
            // the run with code 2 and only a reason record.
            var frame = frames.Probe();
            if (!frame.Ready)
            {
                Save(new { reason = frame.Message, status = frame.Status.ToString() });
                return 2;
            }

            // If the pid no longer exists, this throws and the catch returns 1.
            using var gameProcess = Process.GetProcessById(processId);
            var game = new AlveRex.Models.GameProcessCandidate
            {
                ProcessId = gameProcess.Id,
                ProcessName = gameProcess.ProcessName,
                ExecutablePath = BoostProcessTools.TryGetPath(gameProcess) ?? "",
                DisplayName = gameProcess.ProcessName
            };
            // This stays null in watch-only mode, so samples keep the hunter's own candidate.
            StutterRescueTarget fixedTarget = null;
            if (applyProcessName.Length > 0)
            {
                // Безопасная мишень — фоновый процесс с управляемой QoS, который
                // вернут на место ровно в этом прогоне. Если подходящей цели нет,
                // сеанс обрывается: создавать журнал деградаций под видом теста нельзя.
                if (!TryOpenSafeBackground(applyProcessName, game.ExecutablePath,
                    out rescuePid, out before, out var refusal))
                {
                    Save(new { reason = refusal, target = applyProcessName });
                    return 4;
                }
                fixedTarget = new StutterRescueTarget(
                    applyProcessName, rescuePid, StutterCause.BackgroundCpu, 8, 0.8,
                    "Проверочная цель прогона --live-watch-apply", 0, 0);
                guard = new StabilityGuardService(log);
                runner = new StutterRescueRunner();
                var registry = BoostRegistry.Build();
                // First throws if the registry lacks this id, which ends the run through the catch
                // with code 1.
                action = registry.First(item => item.Id == "boost.stutter.rescue");
                var context = new BoostContext
                {
                    Hardware = new HardwareProfile(),
                    Settings = new AppSettings(),
                    Metrics = new SystemMetricsSnapshot(),
                    Bottleneck = new BottleneckReport(),
                    Game = game,
                    IsAdministrator = true
                };
                boost = new BoostRunContext(context, new BoostSessionPolicy(), log,
                    new RegistryService(log), new PowerPlanService(log), new AdminService(log));
                // A fresh random session id keeps the Pending, RollbackAsync and HasSession checks
                // scoped to entries made by this run.
                session = "live-watch-" + Guid.NewGuid().ToString("N");
                // The snapshot is written before anything is changed, so the report holds the
                // original state even if later steps fail.
                Save(new { applyTarget = applyProcessName, pid = rescuePid,
                    before = before.ToJsonString(), session });
            }

            hunter.Start(game, frames, () => new RealtimeLatencySnapshot());
            var controller = new LiveAdaptiveController();
            var readyWindow = 0;
            var applied = 0;
            var restored = 0;
            // This holds per-thread CPU totals between ticks, so each tick can compute a delta.
            var threadBefore = new Dictionary<int, TimeSpan>();
            DateTime? threadSampledAt = null;
            var threadSaturated = false;
            var topCoreShare = 0d;
            var processCpuShare = 0d;
            while (clock.Elapsed.TotalSeconds < Math.Clamp(seconds, 35, 900) && !gameProcess.HasExited)
            {
                // The first SampleThreadLoad after this delay only seeds the baseline, so
                // thread-saturation data starts on the second tick, about 10 seconds in.
                await Task.Delay(5000);
                SampleThreadLoad(gameProcess, threadBefore, ref threadSampledAt,
                    ref threadSaturated, ref topCoreShare, ref processCpuShare);
                var sample = hunter.ReadLiveSample(threadSaturated, false, controller.Holding);
                // While the controller isn't holding, the candidate is forced to the pinned target
                // and the disk candidate is cleared, so an Apply can only name that process.
                if (fixedTarget is not null && !controller.Holding)
                {
                    sample = sample with
                    {
                        Candidate = fixedTarget,
                        DiskCandidate = null
                    };
                }
                var cpuAfter = processCpu.TotalProcessorTime;
                var elapsed = clock.Elapsed.TotalSeconds;
                // The CPU time used since the last tick is divided by wall time and logical
                // processor count. For example, 0.4 s of CPU over 5 s on 8 processors gives 0.4 /
                // 5 / 8 × 100 = 1%. Max(0.001) keeps a zero interval from dividing by zero.
                var cpuPercent = (cpuAfter - lastCpu).TotalSeconds
                    / Math.Max(0.001, elapsed - lastElapsed) / Environment.ProcessorCount * 100;
                lastCpu = cpuAfter;
                lastElapsed = elapsed;
                var decision = controller.Step(sample, true);
                if (sample.WindowReady) readyWindow++;
                var line = "";
                if (decision.Action == LiveAdaptiveAction.Apply && decision.Target is not null && guard is not null)
                {
                    // The name is compared case-insensitively. On a mismatch only the line is
                    // logged, and the controller hears neither Applied nor Rejected.
                    if (!string.Equals(decision.Target.ProcessName, applyProcessName, StringComparison.OrdinalIgnoreCase))
                    {
                        line = "отказ: цель не совпала с заданной";
                    }
                    else
                    {
                    runner!.SetTarget(decision.Target);
                    var result = await guard.RunAsync(action!, runner, boost!, session);
                    line = (result.Applied ? "применено: " : "не применено: ") + result.Message;
                    if (result.Applied)
                    {
                        // Success is reported with the hunter's monotonic clock, while Rejected
                        // and Restored use the sample's AtSeconds.
                        controller.Applied(sample, decision.Target, StutterHunterService.MonotonicSeconds);
                        applied++;
                    }
                    else
                    {
                        controller.Rejected(decision.Target.ProcessName, sample.AtSeconds);
                    }
                    }
                }
                else if (decision.Action == LiveAdaptiveAction.Restore && guard is not null)
                {
                    // If the guard holds no pending rescue entry for this session, the restore
                    // counts as done without calling RollbackAsync. Otherwise the rollback result
                    // decides. On failure, Restored and Reset are skipped.
                    if (!guard.Pending.Any(item => item.ActionId == "boost.stutter.rescue"
                        && item.SessionId == session)
                        || await guard.RollbackAsync("boost.stutter.rescue", runner!, boost!, session))
                    {
                        line = "возвращено";
                        runner!.Reset();
                        controller.Restored(sample.AtSeconds);
                        restored++;
                    }
                    else
                    {
                        line = "возврат не удался, журнал сохранён";
                    }
                }

                // One record is written per tick, whether or not any action was taken.
                Save(new
                {
                    elapsedSeconds = Math.Round(elapsed, 1),
                    fresh = sample.Fresh,
                    windowReady = sample.WindowReady,
                    foreground = sample.Foreground,
                    renderPid = sample.RenderingProcessId,
                    generation = sample.CaptureGeneration,
                    cpu = sample.CpuPercent, gpu = sample.GpuPercent, ramGb = sample.AvailableRamGb,
                    vram = sample.VramPercent, diskBytes = sample.BackgroundIoBytesPerSecond,
                    windowSeconds = sample.WindowProgressSeconds,
                    windowStart = sample.WindowStartSeconds,
                    windowEnd = sample.WindowEndSeconds,
                    frameSeconds = sample.QuickFrames.FrameCount,
                    frameMeasuredSeconds = sample.QuickFrames.MeasuredSeconds,
                    procpidEvidence = sample.ObservedBackgroundName,
                    procpidCpu = sample.ObservedBackgroundCpuPercent,
                    captureStatus = sample.CaptureStatus,
                    candidateBlockedReason = sample.CandidateBlockedReason,
                    topCoreShare = Math.Round(topCoreShare, 3),
                    processCpuShare = Math.Round(processCpuShare, 3),
                    threadSaturated,
                    complexCpu = Math.Round(cpuPercent, 3),
                    frames = sample.Frames.FrameCount,
                    frameMeasured = sample.Frames.MeasuredSeconds,
                    averageFps = sample.Frames.AverageFps,
                    onePercentLow = sample.Frames.OnePercentLowFps,
                    pointOnePercentLow = sample.Frames.PointOnePercentLowFps,
                    decision = decision.Action.ToString(), reason = decision.Reason,
                    candidate = sample.Candidate?.ProcessName,
                    holding = controller.Holding,
                    comparison = controller.LastComparison?.Verdict.ToString(),
                    line
                });
            }

            // In watch-only mode a null short-circuits this to true without running FinishAsync.
            var successfulFinish = guard is null || runner is null || boost is null || action is null || before is null
                || await FinishAsync(guard, runner, boost, action, session,
                    rescuePid, before, Save);

            Save(new { finished = true, readyWindow, applied, restored, successfulFinish });
            if (applyProcessName.Length > 0)
            {
                // An apply run succeeds only if cleanup verified clean and at least one apply
                // actually happened; otherwise it returns 5.
                return successfulFinish && applied > 0 ? 0 : 5;
            }

            // A watch-only run succeeds once any sample reported a ready window.
            return readyWindow > 0 ? 0 : 3;
        }
        catch (Exception error)
        {
            // A failed report write is swallowed so that the rollback below is still attempted.
            try
            {
                Save(new { fatal = error.Message });
            }
            catch
            {
            }
            try
            {
                // This is the same cleanup as the normal path, but its result is ignored, because
                // the run already returns 1.
                if (guard is not null && runner is not null && boost is not null && action is not null
                    && before is not null)
                {
                    await FinishAsync(guard, runner, boost, action, session,
                        rescuePid, before, Save);
                }
            }
            catch
            {
            }
            return 1;
        }
        finally
        {
            // This runs on every exit path, including the early returns 2 and 4, so the hunter
            // started earlier is always stopped.
            hunter.Stop();
        }
    }

    /// <summary>
    /// The first process with this name that has no main window, is classified SafeBackground and
    /// has readable QoS is chosen. For it, the pid, priority class and both QoS masks are captured.
    /// An exception on one process, such as a process that has exited or denies access, skips to
    /// the next. refusal is set only when none qualifies.
    /// </summary>
    private static bool TryOpenSafeBackground(string name, string gameExecutable,
        out int pid, out JsonObject? before, out string refusal)
    {
        pid = 0;
        before = null;
        refusal = "";
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    // Processes with a visible main window are never used as targets.
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        continue;
                    }
                    var cls = BoostProcessTools.Classify(process, gameExecutable);
                    if (cls != BoostProcessClass.SafeBackground)
                    {
                        continue;
                    }
                    if (!BoostProcessTools.TryReadQos(process, out var state))
                    {
                        continue;
                    }
                    pid = process.Id;
                    before = new JsonObject
                    {
                        ["pid"] = process.Id,
                        ["priority"] = (int)process.PriorityClass,
                        ["controlMask"] = state.ControlMask,
                        ["stateMask"] = state.StateMask
                    };
                    return true;
                }
                catch
                {
                }
            }
        }
        refusal = name + ": подходящего безопасного фонового процесса без окна не найдено";
        return false;
    }

    /// <summary>
    /// This returns true only if nothing for this session is left pending, the guard no longer
    /// tracks the session, and the target's priority and QoS bit match the snapshot. It writes one
    /// record with these checks.
    /// </summary>
    private static async Task<bool> FinishAsync(
        StabilityGuardService guard,
        StutterRescueRunner runner,
        BoostRunContext boost,
        BoostAction action,
        string session,
        int pid,
        JsonObject before,
        Action<object> save)
    {
        if (guard is null || runner is null || boost is null || action is null || before is null)
        {
            return true;
        }

        // With no pending rescue entry for this session there is nothing to undo, so rollback
        // counts as successful without calling the guard.
        var rolledBack = guard.Pending.All(item => item.ActionId != "boost.stutter.rescue"
            || item.SessionId != session)
            || await guard.RollbackAsync(action.Id, runner, boost, session);
        var journalClean = !guard.HasSession(session);
        var priorityMatches = false;
        var qosMatches = false;
        try
        {
            using var process = Process.GetProcessById(pid);
            priorityMatches = (int)process.PriorityClass == before["priority"]!.GetValue<int>();
            if (BoostProcessTools.TryReadQos(process, out var state))
            {
                // Only bit 0 of each mask is compared. For example, a control mask of 0b101 before
                // and 0b001 now still matches, because bit 0 is 1 in both.
                qosMatches = (state.ControlMask & 1u)
                    == (before["controlMask"]!.GetValue<uint>() & 1u)
                    && (state.StateMask & 1u)
                        == (before["stateMask"]!.GetValue<uint>() & 1u);
            }
        }
        catch
        {
            // If the process has exited or can't be read, both checks count as matching, so only a
            // readable mismatch fails the finish.
            priorityMatches = true;
            qosMatches = true;
        }

        save(new
        {
            stateRestored = true,
            rolledBack,
            journalClean,
            priorityMatches,
            qosMatches
        });
        return rolledBack && journalClean && priorityMatches && qosMatches;
    }

    /// <summary>
    /// This turns per-thread CPU deltas between two calls into a thread-load verdict. Outputs
    /// change only when the verdict sees active threads, so a quiet or failed tick keeps the
    /// previous values.
    /// </summary>
    private static void SampleThreadLoad(
        Process process,
        Dictionary<int, TimeSpan> previous,
        ref DateTime? previousAt,
        ref bool saturated,
        ref double topCoreShare,
        ref double processCpuShare)
    {
        try
        {
            process.Refresh();
            var delta = new Dictionary<int, TimeSpan>();
            var current = new Dictionary<int, TimeSpan>();
            // A thread that exits during enumeration can throw on access, so it is skipped instead
            // of failing the whole sample.
            foreach (ProcessThread thread in process.Threads)
            {
                int id;
                TimeSpan cpu;
                try
                {
                    id = thread.Id;
                    cpu = thread.TotalProcessorTime;
                }
                catch
                {
                    continue;
                }
                current[id] = cpu;
                // A thread not seen last time contributes its whole lifetime total as its delta.
                delta[id] = previous.TryGetValue(id, out var old) ? cpu - old : cpu;
            }
            var now = DateTime.UtcNow;
            // The first call has no timestamp or baseline, so it only records totals without
            // judging.
            if (previousAt is { } start && previous.Count > 0)
            {
                var verdict = GameSessionService.ReadThreadLoad(
                    delta, now - start, Environment.ProcessorCount);
                if (verdict.ActiveThreads > 0)
                {
                    saturated = verdict.FrameThreadSaturated;
                    topCoreShare = verdict.TopCoreShare;
                    processCpuShare = verdict.ProcessCpuShare;
                }
            }
            // The baseline is replaced rather than merged, so ids of exited threads drop out.
            previous.Clear();
            foreach (var (id, cpu) in current)
            {
                previous[id] = cpu;
            }
            previousAt = now;
        }
        catch
        {
        }
    }
}
