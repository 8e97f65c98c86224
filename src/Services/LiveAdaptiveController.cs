/*
 * Decides, one telemetry sample at a time, whether to leave background processes alone, throttle
 * one of them, or undo that change; the caller carries out each decision and reports back. Step
 * returns Observe, Apply or Restore. After an Apply the caller must call Applied (or Rejected if
 * it could not act), and after a Restore it must call Restored. Those callbacks set the held
 * target, the baseline frame window and the timers that later Step calls read. A per-process
 * attempt ledger outlives individual holds until Reset, and LiveAdaptiveText turns the same
 * samples into a status readout.
 */
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Runs at most one background intervention at a time against a fresh complete baseline,
/// then verifies it with a frame window of the same length. A process that made frames
/// worse is blocked for the session; one without a proven gain is retried later and
/// dropped after two attempts. Pure: it only decides, the caller applies and restores.
/// </summary>
public sealed class LiveAdaptiveController
{
    /// <summary>
    /// Lease for a change that has not yet been confirmed: Applied sets the deadline 180 s after
    /// the apply time, so an intervention that never gets a compared window is restored after three
    /// minutes.
    /// </summary>
    const double LeaseSeconds = 180;
    // A verified intervention is renewed with each compared window but never held longer
    // than fifteen minutes; then the original settings come back and a new baseline is measured.
    const double ProvenLeaseSeconds = 900;
    /// <summary>
    /// Delay before a process with an unconfirmed attempt may be picked again; Step and Rejected
    /// both use it.
    /// </summary>
    const double UnprovenRetrySeconds = 180;
    /// <summary>
    /// Refusal blocks a process once its unproven count reaches this value.
    /// </summary>
    const int MaxUnprovenAttempts = 2;
    // Restore early when frames collapse right after the change.
    const double SevereFpsRatio = 0.8;
    /// <summary>
    /// Example: with a baseline of 100 fps average and 60 fps 1% low, a quick window counts as
    /// severe only if it is below 80 fps average and also below 42 fps 1% low.
    /// </summary>
    const double SevereOnePercentRatio = 0.7;
    /// <summary>
    /// Measured between the end times of consecutive severe quick windows, not on the sample clock.
    /// </summary>
    const double SevereSeconds = 2;

    /// <summary>
    /// Ledger keyed by process name ignoring case, so names that differ only in case share one
    /// record; Restored leaves it intact and only Reset clears it.
    /// </summary>
    readonly Dictionary<string, Attempt> _attempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-null exactly while an intervention is held; Applied sets it together with the baseline
    /// window, and Restored clears both.
    /// </summary>
    StutterRescueTarget? _held;
    ProofMetrics? _before;
    /// <summary>
    /// Frame source captured at apply time; any later sample with a different generation or
    /// renderer forces a restore.
    /// </summary>
    int _generation;
    int _renderer;
    double _appliedAt;
    double _leaseUntil;
    /// <summary>
    /// Earliest sample time at which a new Apply may be considered: pushed 35 s ahead on every
    /// pause and 45 s ahead after a restore or rejection.
    /// </summary>
    double _nextAt;
    /// <summary>
    /// End of the last window already compared; Applied resets it to 0 so the first post-change
    /// window qualifies.
    /// </summary>
    double _lastComparedEnd;
    /// <summary>
    /// GPU load at apply time. It stays null if no reading was available, and then the scene-change
    /// check is skipped.
    /// </summary>
    double? _baselineGpu;
    double? _severeSince;
    double? _quietSince;
    /// <summary>
    /// Set once the change is confirmed. After that, later windows are only checked for regression
    /// and used to renew the lease.
    /// </summary>
    bool _verified;
    /// <summary>
    /// Set by any Restore decision or by RequestRestore and cleared only by Restored, so Step keeps
    /// returning Restore until the caller confirms.
    /// </summary>
    bool _restoreRequested;

    public string Status { get; private set; } = Lang.T("Наблюдение за игровой сессией", "Observing the game session");
    public bool Holding => _held is not null;
    public ProofComparison? LastComparison { get; private set; }

    /// <summary>
    /// Checks run in a fixed order: a pending restore, then the pause conditions, then hold
    /// verification, and finally candidate selection. A null matchActive means unknown and does not
    /// pause.
    /// </summary>
    public LiveAdaptiveDecision Step(LivePcSample sample, bool enabled, bool? matchActive = null, bool streamActive = false, bool proofRunning = false)
    {
        // Short-circuits with the current Status, so the reason that caused the restore stays
        // visible until Restored is called.
        if (Holding && _restoreRequested)
            return new LiveAdaptiveDecision(LiveAdaptiveAction.Restore, Status);

        // Any of these pauses adaptation; a held change is restored rather than left unverified.
        if (!enabled || proofRunning || streamActive || !sample.Fresh || !sample.Foreground || matchActive == false)
        {
            _nextAt = sample.AtSeconds + 35;
            return B(Holding ? LiveAdaptiveAction.Restore : LiveAdaptiveAction.Observe,
                enabled ? proofRunning ? "Пауза адаптации на время замера Proof Engine"
                    : streamActive ? "Настройками управляет Stream Mode"
                    : matchActive == false ? "Лобби: ожидаем матч"
                    : !sample.Foreground ? "Игра не на переднем плане: адаптация приостановлена"
                    : "Ожидаем свежие кадры и показания системы"
                    : "Адаптация выключена",
                enabled ? proofRunning ? "Adaptation paused for Proof Engine"
                    : streamActive ? "Stream Mode manages the settings"
                    : matchActive == false ? "Lobby: waiting for gameplay"
                    : !sample.Foreground ? "Game is backgrounded: adaptation paused"
                    : "Waiting for fresh frames and system readings"
                    : "Adaptation disabled");
        }

        if (Holding)
        {
            // A new capture generation or rendering process makes the baseline window
            // incomparable.
            if (sample.CaptureGeneration != _generation || sample.RenderingProcessId != _renderer)
                return B(LiveAdaptiveAction.Restore, "Источник кадров изменился — снимаем вмешательство",
                    "Frame source changed — restoring the intervention");
            // Quiet timing applies only to a CPU-caused hold. A missing CpuPercent fails the
            // pattern and resets the timer.
            if (_held?.Cause == StutterCause.BackgroundCpu && sample.CpuPercent is < 60 && !sample.FrameThreadSaturated)
                _quietSince ??= sample.AtSeconds;
            else _quietSince = null;
            // Fifteen seconds of continuous low CPU with no game-thread limit means the pressure
            // is gone.
            if (_quietSince is { } quiet && sample.AtSeconds - quiet >= 15)
                return B(LiveAdaptiveAction.Restore, "Нагрузка спала — возвращаем настройки фона",
                    "Pressure cleared — restoring background settings");
            if (sample.AtSeconds >= _leaseUntil)
                return B(LiveAdaptiveAction.Restore, "Срок вмешательства истёк — собираем новую базу",
                    "Intervention lease expired — collecting a new baseline");
            // A quick window counts only if it started at least 5 s after the apply, ended no more
            // than 3 s ago, holds 60 or more frames over 6 to 10 s, and shows both ratios below
            // threshold.
            var severe = sample.QuickWindowStartSeconds >= _appliedAt + 5
                && sample.QuickWindowEndSeconds <= sample.AtSeconds
                && sample.AtSeconds - sample.QuickWindowEndSeconds <= 3
                && sample.QuickFrames.FrameCount >= 60
                && sample.QuickFrames.MeasuredSeconds is >= 6 and <= 10
                && sample.QuickFrames.AverageFps < _before!.AverageFps * SevereFpsRatio
                && sample.QuickFrames.OnePercentLowFps < _before.OnePercentLowFps * SevereOnePercentRatio;
            // Keeps the end time of the first severe window in a run; any non-severe sample clears
            // it. Example: severe windows ending at 100, 101 and 102 trigger the restore at 102,
            // because 102 minus 100 reaches 2.
            _severeSince = severe ? _severeSince ?? sample.QuickWindowEndSeconds : null;
            if (_severeSince is { } since && sample.QuickWindowEndSeconds - since >= SevereSeconds)
            {
                // An early collapse marks the process harmful, so Refusal blocks it for the
                // session.
                Track(_held!.ProcessName).Harmful = true;
                return B(LiveAdaptiveAction.Restore, "Резкое ухудшение кадров — досрочно возвращаем фон",
                    "Severe frame degradation — restoring background settings early");
            }
            // 35 s is the 5 s settling period plus a full 30 s window.
            if (sample.AtSeconds - _appliedAt < 35 || !sample.WindowReady)
                return B(LiveAdaptiveAction.Observe, "Проверяем вмешательство: 5 с стабилизации + 30 с кадров",
                    "Verifying the intervention: 5s settling + 30s of frames");
            // Each window is compared once, and never one that holds frames from before the change.
            if (!ValidWindow(sample) || sample.WindowStartSeconds < Math.Max(_appliedAt + 5, _lastComparedEnd))
                return B(LiveAdaptiveAction.Observe, "Ждём новое полное окно без кадров до изменения",
                    "Waiting for a new complete window without pre-change frames");
            // Example: a baseline of 70% and a current reading of 92% differ by 22 points, so the
            // scene is treated as changed. A restore here is not recorded in the ledger.
            if (_baselineGpu is { } baselineGpu && sample.GpuPercent is { } currentGpu && Math.Abs(currentGpu - baselineGpu) >= 20)
                return B(LiveAdaptiveAction.Restore, "Нагрузка сцены изменилась — возвращаем фон и собираем новую базу",
                    "Scene load changed — restoring and collecting a new baseline");
            // Recorded before comparing so the same window is never compared twice, even if this
            // comparison leads to a restore.
            _lastComparedEnd = sample.WindowEndSeconds;
            var comparison = CompareWindows(_before!, sample.Frames);
            LastComparison = comparison;
            // A regression is checked on every compared window, so a change that was already
            // verified can still be marked harmful.
            if (HasRegression(comparison))
            {
                Track(_held!.ProcessName).Harmful = true;
                return B(LiveAdaptiveAction.Restore, "Proof Engine: показатели ухудшились — откат; повтор для этого процесса запрещён до конца сессии",
                    "Proof Engine: metrics regressed — rollback; this process is blocked for the rest of the session");
            }
            // Only the first conclusive comparison after an apply decides whether the change
            // stays.
            if (!_verified)
            {
                var attempt = Track(_held!.ProcessName);
                var gain = comparison.Verdict == ProofVerdict.Improved;
                // An earlier proof lets a later attempt pass on any conclusive, non-regressing
                // window instead of needing Improved again.
                if (gain)
                {
                    attempt.Proven = true; // makes its re-confirmations noise-tolerant
                    _verified = true;
                }
                else if (attempt.Proven && !comparison.Inconclusive) _verified = true;
                else
                {
                    // The window was neither an improvement nor a conclusive re-confirmation. It
                    // counts as unproven, and the process may be retried after 180 s; at the
                    // second count, Refusal blocks it.
                    attempt.Unproven++;
                    attempt.RetryAt = sample.AtSeconds + UnprovenRetrySeconds;
                    return B(LiveAdaptiveAction.Restore, attempt.Unproven >= MaxUnprovenAttempts
                        ? "Польза не подтверждена второй раз — возвращаем исходное состояние и больше не пробуем этот процесс"
                        : "Польза не подтверждена — возвращаем исходное состояние; вернёмся к этому процессу через три минуты",
                        attempt.Unproven >= MaxUnprovenAttempts
                            ? "Benefit not established twice — restoring the original state; this process will not be tried again"
                            : "Benefit not established — restoring the original state; this process will be reconsidered in three minutes");
                }
            }
            // The lease moves to 180 s past now but is capped at 900 s after the apply. Example:
            // applied at 100, now 850: min(1000, 1030) = 1000.
            _leaseUntil = Math.Min(_appliedAt + ProvenLeaseSeconds, sample.AtSeconds + 180);
            // Judged per window for the message only, independent of the _verified flag.
            var proven = comparison.Verdict == ProofVerdict.Improved;
            return B(LiveAdaptiveAction.Observe,
                proven ? "В этом окне кадры лучше; продолжаем проверку. Причинность живой сценой не доказана"
                : "Кадры не ухудшились; изменение остаётся под наблюдением",
                proven ? "Frames improved in this window; monitoring continues. A live scene does not prove causation"
                : "Frames did not get worse; the change stays under observation");
        }

        // With nothing held, a new decision needs a valid complete window and _nextAt to have
        // passed.
        if (!sample.WindowReady || !ValidWindow(sample) || sample.AtSeconds < _nextAt)
            return B(LiveAdaptiveAction.Observe, "Собираем 30 секунд кадров перед следующим решением",
                "Collecting 30 seconds of frames before the next decision");

        // A missing, non-finite or negative reading counts as limited, as does 97% or more.
        var gpuLimited = sample.GpuPercent is not { } gpu || !double.IsFinite(gpu) || gpu is < 0 or >= 97;
        var candidate = sample.Candidate;
        // A disk candidate replaces a CPU candidate only when the CPU one could not be used
        // anyway.
        if (sample.DiskCandidate is { } disk && candidate?.Cause == StutterCause.BackgroundCpu)
        {
            // When the CPU helper cannot be touched (GPU limit or a refusal), fall back to the disk worker.
            var cpu = candidate;
            if (gpuLimited || Refusal(cpu.ProcessName, sample.AtSeconds) is not null) candidate = disk;
        }
        if (candidate is null)
            return B(LiveAdaptiveAction.Observe, "Наблюдаем: " + (sample.CandidateBlockedReason.Length > 0
                ? sample.CandidateBlockedReason : "устойчивого безопасного кандидата нет"),
                "Observing: " + (sample.CandidateBlockedReason.Length > 0
                    ? sample.CandidateBlockedReason : "no sustained safe candidate"));
        // A zero generation or a non-positive renderer id on the candidate means unspecified, and
        // that part of the check is skipped.
        if (candidate.CaptureGeneration != 0 && candidate.CaptureGeneration != sample.CaptureGeneration
            || candidate.RenderingProcessId > 0 && candidate.RenderingProcessId != sample.RenderingProcessId)
            return B(LiveAdaptiveAction.Observe, "Источник кадров изменился — собираем новые подтверждения",
                "Frame source changed — collecting fresh evidence");
        if (Refusal(candidate.ProcessName, sample.AtSeconds) is { } refusal)
            return B(LiveAdaptiveAction.Observe, "Наблюдаем: " + refusal.Ru, "Observing: " + refusal.En);

        // When memory is thrashing, CPU priority cannot create RAM, so only the verdict is reported.
        if (MemoryPressureProbe.Thrashing(sample.AvailableRamGb, sample.PagesInPerSecond))
            return B(LiveAdaptiveAction.Observe, MemoryVerdictRu(sample), MemoryVerdictEn(sample));

        // Even without thrashing, a missing or non-finite RAM reading blocks any Apply.
        if (sample.AvailableRamGb is not { } ramReading || !double.IsFinite(ramReading))
            return B(LiveAdaptiveAction.Observe, "Показания памяти неполные — фон не меняем",
                "Incomplete memory readings — leaving background settings alone");
        // A disk candidate may still be applied when the GPU is limited; a CPU candidate may not.
        if (candidate.Cause != StutterCause.BackgroundDisk && gpuLimited)
            return B(LiveAdaptiveAction.Observe, "Упор в GPU или неполные данные — фон не меняем",
                "GPU limit or incomplete readings — leaving background settings alone");
        // The target rides on the decision, and the caller must then call Applied or Rejected.
        return candidate.Cause == StutterCause.BackgroundDisk
            ? B(LiveAdaptiveAction.Apply, "Устойчивая нагрузка на диск: " + candidate.ProcessName,
                "Sustained disk contention: " + candidate.ProcessName, candidate)
            : B(LiveAdaptiveAction.Apply, "Устойчивая конкуренция за CPU: " + candidate.ProcessName,
                "Sustained CPU contention: " + candidate.ProcessName, candidate);
    }

    // Spoken plainly: the verdict, the numbers behind it, and the heaviest background process.
    static string MemoryVerdictRu(LivePcSample sample)
    {
        // The Russian and English builders mirror each other; a missing or non-finite reading is
        // replaced with fixed text, and the paging part is simply omitted.
        var free = sample.AvailableRamGb is { } g && double.IsFinite(g)
            ? $"{g:0.0} ГБ" : "меньше полутора гигабайт";
        var paging = sample.PagesInPerSecond is { } p && double.IsFinite(p)
            ? $", подкачка {p:0} страниц/с" : "";
        // The heaviest holder is named only when both its size and name are present.
        var holder = sample.MemoryHolderBytes > 0 && sample.MemoryHolderName.Length > 0
            ? $" Больше всех в фоне занимает {sample.MemoryHolderName} — {CleanupAnalysis.FormatBytes((long)sample.MemoryHolderBytes)}."
            : "";
        return $"Память кончилась: свободно {free}{paging}. Фон придерживать бесполезно — этим память не освободить.{holder}";
    }

    static string MemoryVerdictEn(LivePcSample sample)
    {
        var free = sample.AvailableRamGb is { } g && double.IsFinite(g)
            ? $"{g:0.0} GB" : "under 1.5 GB";
        var paging = sample.PagesInPerSecond is { } p && double.IsFinite(p)
            ? $", paging {p:0} pages/s" : "";
        var holder = sample.MemoryHolderBytes > 0 && sample.MemoryHolderName.Length > 0
            ? $" The heaviest background app is {sample.MemoryHolderName} — {CleanupAnalysis.FormatBytes((long)sample.MemoryHolderBytes)}."
            : "";
        return $"Out of memory: {free} free{paging}. Holding background apps back cannot free memory.{holder}";
    }

    /// <summary>
    /// appliedAtSeconds may differ from sample.AtSeconds; the settle, severe and lease timings all
    /// count from it. The sample's full window becomes the baseline.
    /// </summary>
    public void Applied(LivePcSample sample, StutterRescueTarget target, double appliedAtSeconds)
    {
        _held = target; _before = sample.Frames; _generation = sample.CaptureGeneration;
        _renderer = sample.RenderingProcessId; _appliedAt = appliedAtSeconds;
        _leaseUntil = appliedAtSeconds + LeaseSeconds; _baselineGpu = sample.GpuPercent;
        _lastComparedEnd = 0; _severeSince = null; _quietSince = null; _verified = false;
    }

    /// <summary>
    /// Leaves _verified and _leaseUntil as they are, because Applied overwrites both before the
    /// next hold.
    /// </summary>
    public void Restored(double now)
    {
        _restoreRequested = false; _held = null; _before = null; _quietSince = null; _severeSince = null;
        _nextAt = now + 45;
    }

    /// <summary>An external request to restore the held intervention.</summary>
    public void RequestRestore(string reason)
    {
        // Step honours this only while Holding; Restored or Reset clears it.
        _restoreRequested = true;
        Status = reason;
    }

    /// <summary>
    /// An Apply that could not be carried out counts against the process like an unconfirmed
    /// attempt.
    /// </summary>
    public void Rejected(string name, double now)
    {
        var attempt = Track(name);
        attempt.Unproven++;
        attempt.RetryAt = now + UnprovenRetrySeconds;
        _nextAt = now + 45;
    }

    /// <summary>
    /// Creates an empty record on first use, so later lookups see the same mutable object.
    /// </summary>
    Attempt Track(string name)
        => _attempts.TryGetValue(name, out var attempt) ? attempt : _attempts[name] = new Attempt();

    // The ledger is per process for the whole session: harm blocks a process, two
    // unproven attempts block it, and a recent attempt delays it.
    internal (string Ru, string En)? Refusal(string name, double now)
    {
        // A process never tried has no refusal.
        if (!_attempts.TryGetValue(name, out var attempt)) return null;
        if (attempt.Harmful)
            return (name + " уже ухудшил кадры в этой сессии, повтор запрещён",
                name + " already made frames worse this session and cannot be retried");
        if (attempt.Unproven >= MaxUnprovenAttempts)
            return (name + " дважды не дал подтверждённого прироста, больше не пробуем",
                name + " failed to show a proven gain twice and will not be tried again");
        // The remaining wait is rounded to whole seconds in the message.
        if (now < attempt.RetryAt)
            return (name + " пробовали недавно, вернёмся к нему через " + (attempt.RetryAt - now).ToString("0") + " с",
                name + " was tried recently; retrying in " + (attempt.RetryAt - now).ToString("0") + "s");
        return null;
    }

    /// <summary>A mode switch or a session end clears all state and holds nothing.</summary>
    public void Reset()
    {
        // Restored(0) clears the hold and sets _nextAt to 45 on the sample clock.
        Restored(0);
        _attempts.Clear();
        _leaseUntil = 0;
        LastComparison = null;
        Status = Lang.T("Адаптация ожидает игровую сессию и свежую телеметрию", "Adaptation is waiting for a game session and fresh telemetry");
    }

    /// <summary>
    /// Reuses the Proof Engine comparison by presenting the baseline window and the current window
    /// as a completed before/after pair.
    /// </summary>
    internal static ProofComparison CompareWindows(ProofMetrics before, ProofMetrics after)
    {
        // A live run has one scene and two complete windows, so both are wrapped
        // as completed runs without warmup.
        ProofRun Run(ProofPhase phase, ProofMetrics metrics) => new()
        {
            GameExecutable = "live-session",
            Phase = phase,
            Metrics = metrics,
            Outcome = ProofRunOutcome.Completed,
            Methodology = ProofMethodology.Default with { WarmupSeconds = 0 }
        };
        return ProofEngineService.Compare(Run(ProofPhase.Baseline, before), Run(ProofPhase.After, after), null);
    }

    /// <summary>
    /// Stricter than the verdict alone: one counted metric getting worse is enough, even inside an
    /// otherwise positive verdict.
    /// </summary>
    internal static bool HasRegression(ProofComparison comparison)
        => comparison.Verdict is ProofVerdict.Mixed or ProofVerdict.Regressed
           || comparison.Deltas.Any(delta => delta.CountsTowardVerdict && delta.Change == ProofChange.Worse);

    /// <summary>
    /// Both the timestamps and the measured duration must span 27 to 33 s, with at least 300
    /// frames, and the window must have ended no more than 3 s before the sample.
    /// </summary>
    internal static bool ValidWindow(LivePcSample sample)
        => double.IsFinite(sample.WindowStartSeconds) && double.IsFinite(sample.WindowEndSeconds)
           && sample.WindowEndSeconds <= sample.AtSeconds && sample.AtSeconds - sample.WindowEndSeconds <= 3
           && sample.WindowEndSeconds - sample.WindowStartSeconds is >= 27 and <= 33
           && sample.Frames.FrameCount >= 300
           && sample.Frames.MeasuredSeconds is >= 27 and <= 33;

    /// <summary>
    /// Every decision except the pending-restore shortcut passes through here, so Status always
    /// reflects the latest decision, and any Restore sets the pending flag.
    /// </summary>
    LiveAdaptiveDecision B(LiveAdaptiveAction action, string ru, string en, StutterRescueTarget? target = null)
    {
        Status = Lang.T(ru, en);
        if (action == LiveAdaptiveAction.Restore) _restoreRequested = true;
        return new LiveAdaptiveDecision(action, Status, target);
    }

    /// <summary>
    /// Harmful and a count of 2 in Unproven block a process permanently; RetryAt only delays it;
    /// Proven eases later re-confirmation.
    /// </summary>
    sealed class Attempt { public bool Harmful; public int Unproven; public bool Proven; public double RetryAt; }
}

public static class LiveAdaptiveText
{
    public static string Telemetry(LivePcSample? sample)
    {
        // A null or stale sample shows its capture status if there is one, otherwise a generic
        // waiting message.
        if (sample is not { Fresh: true })
            return string.IsNullOrWhiteSpace(sample?.CaptureStatus)
                ? Lang.T("Свежая телеметрия пока недоступна", "Fresh telemetry is not available yet")
                : sample.CaptureStatus;
        // Until the 30 s window fills, progress is shown instead of FPS figures.
        var fps = sample.WindowReady
            ? $"FPS {sample.Frames.AverageFps:0.0} · 1% {sample.Frames.OnePercentLowFps:0.0} · 0.1% {sample.Frames.PointOnePercentLowFps:0.0}"
            : Lang.T($"Кадры: {sample.WindowProgressSeconds:0} из 30 с", $"Frames: {sample.WindowProgressSeconds:0} of 30s");
        // Missing readings print as a dash through N; background I/O is divided by 1048576 to show
        // MB/s.
        return $"{fps}\nCPU {N(sample.CpuPercent)}% · GPU {N(sample.GpuPercent)}% · {Lang.T("RAM свободно " + N(sample.AvailableRamGb, "0.0") + " ГБ", "RAM free " + N(sample.AvailableRamGb, "0.0") + " GB")} · VRAM {N(sample.VramPercent)}%\n"
            + Lang.T($"I/O фона {N(sample.BackgroundIoBytesPerSecond / 1048576, "0.0")} МБ/с · джиттер {N(sample.JitterMs)} мс",
                $"Background I/O {N(sample.BackgroundIoBytesPerSecond / 1048576, "0.0")} MB/s · jitter {N(sample.JitterMs)} ms")
            + (sample.ObservedBackgroundName.Length == 0 ? "" : Lang.T($"\nАктивный фон: {sample.ObservedBackgroundName} · {N(sample.ObservedBackgroundCpuPercent, "0.0")}% CPU", $"\nActive background: {sample.ObservedBackgroundName} · {N(sample.ObservedBackgroundCpuPercent, "0.0")}% CPU"))
            + (sample.BackgroundCpuTotalPercent <= 0 ? "" : Lang.T($" · весь фон {sample.BackgroundCpuTotalPercent:0.0}%", $" · all background {sample.BackgroundCpuTotalPercent:0.0}%"))
            + (sample.FrameThreadSaturated ? Lang.T(" · упор в поток игры", " · game-thread limit") : "")
            + (sample.CandidateBlockedReason.Length == 0 ? "" : Lang.T(
                "\nВмешательства нет: " + sample.CandidateBlockedReason,
                "\nNo intervention: " + sample.CandidateBlockedReason));
    }

    /// <summary>
    /// Formats with the given pattern or returns a dash for null.
    /// </summary>
    internal static string N(double? value, string format = "0") => value?.ToString(format) ?? "—";
}
