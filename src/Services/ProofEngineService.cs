using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The Proof Engine: measures a game's frame pacing and compares runs.
/// </summary>
public sealed class ProofEngineService(LogService log, FrameTimingSource frames, NetworkDiagnosticsService network,
    ProofStorageService storage, GameOptimizationService games)
{
    /// <summary>
    /// The metrics a comparison judges, by key (the keys of noise floors and uncertainties). A
    /// change counts only past max(Floor, the calibrated spread); the relative change is taken
    /// against max(|before|, 1), so a value growing from zero is still judged. Counts = false is
    /// shown for information only.
    /// </summary>
    private static readonly (string Key, string Ru, string En, bool HigherIsBetter, bool Counts, double Floor, Func<ProofMetrics, double?> Read)[] Judged =
    [
        ("average_fps", "Средний FPS", "Average FPS", true, true, 3, m => m.AverageFps),
        ("low_1", "1% Low", "1% Low", true, true, 5, m => m.OnePercentLowFps),
        ("low_01", "0.1% Low", "0.1% Low", true, false, 10, m => m.PointOnePercentLowFps),
        ("frametime_cv", "Ровность кадра", "Frame steadiness", false, true, 10, m => m.FrametimeCvPercent),
        ("spikes_per_min", "Фризы в минуту", "Stutters per minute", false, true, 25, m => m.SpikesPerMinute),
        ("display_latency", "Задержка показа", "Display latency", false, false, 5, m => m.DisplayLatencyMs),
        ("cpu_load", "Загрузка CPU", "CPU load", false, false, 5, m => m.CpuLoadPercent),
        ("gpu_load", "Загрузка GPU", "GPU load", false, false, 5, m => m.GpuLoadPercent),
        ("ping", "Пинг", "Ping", false, false, 10, m => m.PingMs),
        ("jitter", "Джиттер", "Jitter", false, false, 25, m => m.JitterMs),
    ];

    /// <summary>Names the scene a run is taken in (match, map, display mode); empty when unknown.</summary>
    public Func<GameProcessCandidate, string>? SceneProvider { get; set; }

    public bool IsRunning { get; private set; }

    public FrameSourceProbe ProbeSource() => frames.Probe();

    /// <summary>
    /// Measures one phase on the game: warm-up, then the methodology's duration of frames with CPU,
    /// GPU and (for catalogue games) network samples each interval. A usable run is stored; any
    /// other outcome comes back with its reason and is not stored.
    /// </summary>
    public async Task<ProofRun> RunAsync(GameProcessCandidate game, ProofPhase phase, ProofMethodology methodology, double? vramTotalMb,
        IProgress<ProofEngineState> progress, CancellationToken cancellationToken,
        ProofOptimizationContext? context = null, Func<ProofOptimizationContext?>? contextProvider = null)
    {
        var started = DateTime.UtcNow;
        ProofRun Stopped(ProofRunOutcome outcome, string message) => new()
        {
            Phase = phase, Outcome = outcome, Message = message, GameName = game.DisplayName, GameExecutable = game.ExecutablePath,
            StartedUtc = started, CompletedUtc = DateTime.UtcNow, Methodology = methodology, OptimizationContext = contextProvider?.Invoke() ?? context
        };
        var probe = frames.Probe();
        if (!probe.Ready)
            return Stopped(probe.Status == FrameSourceStatus.NeedsElevation ? ProofRunOutcome.NeedsElevation : ProofRunOutcome.SourceUnavailable, probe.Message);
        if (IsRunning) return Stopped(ProofRunOutcome.Failed, Lang.T("Уже идёт другой замер.", "Another run is already in progress."));
        IsRunning = true;
        try
        {
            var scene = SceneProvider?.Invoke(game) ?? "";
            string title = new ProofRun { Phase = phase }.PhaseTitle;
            void Report(int left, string status) => progress.Report(new ProofEngineState
            {
                IsRunning = true, Phase = phase, PhaseText = title, RemainingSeconds = left, StatusText = status,
                ProgressPercent = (int)Math.Round(100.0 * (methodology.TotalSeconds - left) / methodology.TotalSeconds)
            });
            for (var left = methodology.TotalSeconds; left > methodology.DurationSeconds; left--)
            {
                Report(left, Lang.T("Прогрев: играйте как обычно.", "Warming up: keep playing as usual."));
                await Task.Delay(1000, cancellationToken);
            }

            var catalogGame = games.GetGame(game.GameId);
            var capture = frames.CaptureAsync(game, methodology.DurationSeconds, cancellationToken);
            var cpu = new List<double>();
            var gpu = new List<double>();
            var vram = new List<double>();
            RealtimeLatencySnapshot? latency = null;
            var cpuTimes = default(SystemMetricsService.CpuTimes);
            using (var gpuProbe = new GpuCounterProbe())
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                SystemMetricsService.SampleCpuAndMemory(ref cpuTimes);
                while (!capture.IsCompleted)
                {
                    await Task.WhenAny(capture, Task.Delay(methodology.SampleIntervalMs, cancellationToken));
                    cancellationToken.ThrowIfCancellationRequested();
                    if (capture.IsCompleted) break;
                    if (SystemMetricsService.SampleCpuAndMemory(ref cpuTimes).CpuUsagePercent is { } cpuNow) cpu.Add(cpuNow);
                    var (gpuNow, vramNow) = gpuProbe.Sample();
                    if (gpuNow is { } g) gpu.Add(g);
                    if (vramNow is { } v) vram.Add(v);
                    if (catalogGame is not null)
                    {
                        try { latency = await network.MeasureRealtimeAsync(game, catalogGame, cancellationToken); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { log.Warning(Lang.T("Proof Engine: пинг не измерен", "Proof Engine: ping was not measured"), ex.Message); }
                    }
                    Report(Math.Max(0, methodology.DurationSeconds - (int)clock.Elapsed.TotalSeconds), Lang.T("Идёт замер — играйте как обычно.", "Measuring — keep playing as usual."));
                }
            }

            var system = new ProofMetrics
            {
                CpuLoadPercent = cpu.Count > 0 ? cpu.Average() : null,
                GpuLoadPercent = gpu.Count > 0 ? gpu.Average() : null,
                VramUsedMb = vram.Count > 0 ? vram.Average() : null,
                VramTotalMb = vramTotalMb,
                PingMs = latency?.AverageMs,
                JitterMs = latency?.JitterMs,
                PacketLossPercent = latency is { LossAvailable: true } ? latency.PacketLossPercent : null,
            };
            var run = BuildRun(game, phase, methodology, await capture, scene, started, contextProvider?.Invoke() ?? context,
                storage.NoiseFor(game.ExecutablePath, methodology), system);
            if (run.Usable)
            {
                storage.Save(run);
                log.Success(Lang.T($"Proof Engine: {run.PhaseTitle} сохранён", $"Proof Engine: {run.PhaseTitle} saved"), $"{run.GameName} · {run.SummaryText}");
            }
            else log.Warning(Lang.T("Proof Engine: замер не состоялся", "Proof Engine: the run did not complete"), run.Message);
            return run;
        }
        catch (OperationCanceledException)
        {
            return Stopped(ProofRunOutcome.Cancelled, Lang.T("Замер отменён.", "Measurement cancelled."));
        }
        catch (Exception ex)
        {
            log.Error(Lang.T("Proof Engine: замер прерван ошибкой", "Proof Engine: the run failed"), ex);
            return Stopped(ProofRunOutcome.Failed, ex.Message);
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// A run from one capture. A capture that failed keeps its outcome; the target exiting gives
    /// GameExited; fewer than 100 frames is InsufficientData, and frames covering less than 80% of
    /// the duration (the game paused or hidden) is TooShort. A calibrated noise floor of the game
    /// becomes the run's uncertainty per metric; the system and network figures come from system.
    /// </summary>
    internal static ProofRun BuildRun(GameProcessCandidate game, ProofPhase phase, ProofMethodology methodology, FrameCapture capture,
        string scene, DateTime startedUtc, ProofOptimizationContext? context, ProofNoiseFloor? noise, ProofMetrics? system = null)
    {
        system ??= ProofMetrics.Empty;
        var metrics = MetricsFromFrames(capture.FrameTimesMs);
        var latency = capture.DisplayLatencyMs.Where(value => value > 0).Order().ToArray();
        var (outcome, message) = capture.Outcome != ProofRunOutcome.Completed ? (capture.Outcome, capture.Message)
            : capture.TargetExited ? (ProofRunOutcome.GameExited, Lang.T("Игра закрылась во время замера.", "The game closed during the run."))
            : metrics.FrameCount < 100 ? (ProofRunOutcome.InsufficientData, Lang.T($"Кадров слишком мало для вывода: {metrics.FrameCount}. Игра должна быть на экране весь замер.", $"Too few frames to conclude anything: {metrics.FrameCount}. The game has to stay on screen for the whole run."))
            : metrics.MeasuredSeconds < methodology.DurationSeconds * 0.8 ? (ProofRunOutcome.TooShort, Lang.T($"Игра рисовала только {metrics.MeasuredSeconds:0} с из {methodology.DurationSeconds}: не сворачивайте её во время замера.", $"The game rendered only {metrics.MeasuredSeconds:0}s of {methodology.DurationSeconds}: keep it in front during the run."))
            : (ProofRunOutcome.Completed, "");
        return new ProofRun
        {
            Phase = phase, Outcome = outcome, Message = message, GameName = game.DisplayName, GameExecutable = game.ExecutablePath,
            SceneKey = scene, StartedUtc = startedUtc, CompletedUtc = DateTime.UtcNow, Methodology = methodology, OptimizationContext = context,
            Trace = metrics.FrameCount > 0 ? TraceFromFrames(capture.FrameTimesMs, metrics) : null,
            Metrics = new ProofMetrics
            {
                FrameCount = metrics.FrameCount, MeasuredSeconds = metrics.MeasuredSeconds, AverageFps = metrics.AverageFps,
                OnePercentLowFps = metrics.OnePercentLowFps, PointOnePercentLowFps = metrics.PointOnePercentLowFps,
                AverageFrametimeMs = metrics.AverageFrametimeMs, MedianFrametimeMs = metrics.MedianFrametimeMs,
                FrametimeVarianceMs2 = metrics.FrametimeVarianceMs2, FrametimeStdDevMs = metrics.FrametimeStdDevMs,
                FrametimeCvPercent = metrics.FrametimeCvPercent, SpikeCount = metrics.SpikeCount,
                SpikeThresholdMs = metrics.SpikeThresholdMs, SpikesPerMinute = metrics.SpikesPerMinute,
                DisplayLatencyMs = latency.Length > 0 ? latency.Average() : null,
                DisplayLatencyWorstMs = latency.Length > 0 ? latency[Math.Min(latency.Length - 1, (int)(latency.Length * 0.99))] : null,
                DisplayLatencySource = latency.Length > 0 ? capture.DisplayLatencyColumn : "",
                CpuLoadPercent = system.CpuLoadPercent, GpuLoadPercent = system.GpuLoadPercent, VramUsedMb = system.VramUsedMb,
                VramTotalMb = system.VramTotalMb, PingMs = system.PingMs, JitterMs = system.JitterMs, PacketLossPercent = system.PacketLossPercent,
                UncertaintyPercent = noise is { Calibrations: > 0 } ? new(noise.SpreadPercent, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase),
            }
        };
    }

    /// <summary>
    /// The timeline of a run in at most 120 equal slices of play time; each slice keeps the median
    /// and the worst frame time of the frames that ended in it.
    /// </summary>
    private static ProofTrace TraceFromFrames(IReadOnlyList<double> frameTimesMs, ProofMetrics metrics)
    {
        var kept = frameTimesMs.Where(value => double.IsFinite(value) && value > 0).ToArray();
        var points = Math.Clamp((int)Math.Ceiling(metrics.MeasuredSeconds), 1, 120);
        var sliceMs = metrics.MeasuredSeconds * 1000 / points;
        var slices = Enumerable.Range(0, points).Select(_ => new List<double>()).ToArray();
        double elapsed = 0;
        foreach (var frame in kept)
        {
            elapsed += frame;
            slices[Math.Min(points - 1, (int)(elapsed / sliceMs - 1e-9))].Add(frame);
        }
        var filled = slices.Where(slice => slice.Count > 0).ToArray();
        return new ProofTrace
        {
            TypicalMs = filled.Select(slice => slice.Order().ElementAt(slice.Count / 2)).ToArray(),
            WorstMs = filled.Select(slice => slice.Max()).ToArray(),
            SpikeThresholdMs = metrics.SpikeThresholdMs,
            TotalSeconds = metrics.MeasuredSeconds,
        };
    }

    /// <summary>
    /// Judges a Before/After pair. A pair that does not compare gets no deltas and no verdict.
    /// Each metric is Same while its change stays within max(its floor, the noise floor's spread
    /// when calibrated); the verdict is Improved when a counted metric got better and none worse,
    /// Regressed for the reverse, Mixed for both, Unchanged when all counted metrics held.
    /// </summary>
    public static ProofComparison Compare(ProofRun? baseline, ProofRun? after, ProofNoiseFloor? noise)
    {
        var pair = new ProofComparison { Baseline = baseline, After = after };
        if (!pair.Comparable) return pair;
        var deltas = new List<ProofDelta>();
        foreach (var (key, ru, en, higher, counts, floor, read) in Judged)
        {
            var (before, now) = (read(baseline!.Metrics), read(after!.Metrics));
            var change = ProofChange.Unknown;
            if (before is { } b && now is { } a && double.IsFinite(b) && double.IsFinite(a))
            {
                var limit = noise is { Calibrations: > 0 } && noise.SpreadPercent.TryGetValue(key, out var spread) ? Math.Max(floor, spread) : floor;
                var percent = (a - b) / Math.Max(Math.Abs(b), 1) * 100;
                change = Math.Abs(percent) <= limit ? ProofChange.Same : (percent > 0) == higher ? ProofChange.Better : ProofChange.Worse;
            }
            deltas.Add(new ProofDelta(key, Lang.T(ru, en), before, now, change, counts));
        }
        var judged = deltas.Where(delta => delta.CountsTowardVerdict && delta.Change != ProofChange.Unknown).ToArray();
        bool better = judged.Any(delta => delta.Change == ProofChange.Better), worse = judged.Any(delta => delta.Change == ProofChange.Worse);
        var verdict = judged.Length == 0 ? ProofVerdict.Unknown
            : better && worse ? ProofVerdict.Mixed
            : better ? ProofVerdict.Improved
            : worse ? ProofVerdict.Regressed
            : ProofVerdict.Unchanged;
        return new ProofComparison { Baseline = baseline, After = after, Verdict = verdict, Deltas = deltas };
    }

    /// <summary>
    /// The noise of two runs taken with nothing changed: per metric, their difference as a percent
    /// of their mean (0 when both are 0). One calibration of the first run's game and methodology.
    /// </summary>
    public static ProofNoiseFloor MeasureNoise(ProofRun first, ProofRun second)
    {
        var spread = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, _, _, _, _, _, read) in Judged)
            if (read(first.Metrics) is { } a && read(second.Metrics) is { } b && double.IsFinite(a) && double.IsFinite(b))
                spread[key] = a + b == 0 ? 0 : Math.Abs(a - b) / Math.Abs((a + b) / 2) * 100;
        return new ProofNoiseFloor
        {
            GameExecutable = first.GameExecutable, GameName = first.GameName, Methodology = first.Methodology,
            Calibrations = 1, SpreadPercent = spread
        };
    }

    /// <summary>
    /// Frame statistics of one window of frame times (ms between presents). Values that are not
    /// finite or not positive are dropped; no frames left gives ProofMetrics.Empty. The lows are the
    /// frame rate of the slowest 1% and 0.1% of frames (at least one frame each), and a spike
    /// follows ProofMethodology's rule: longer than max(2 × median, median + 8 ms).
    /// </summary>
    public static ProofMetrics MetricsFromFrames(IReadOnlyList<double> frameTimesMs)
    {
        var frames = frameTimesMs.Where(value => double.IsFinite(value) && value > 0).ToArray();
        if (frames.Length == 0) return ProofMetrics.Empty;

        var sorted = frames.Order().ToArray();
        double totalMs = frames.Sum();
        double average = totalMs / frames.Length;
        double median = sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
        double variance = frames.Sum(value => (value - average) * (value - average)) / frames.Length;
        double spikeThreshold = Math.Max(2 * median, median + 8);
        int spikes = frames.Count(value => value > spikeThreshold);
        double seconds = totalMs / 1000;

        double LowFps(double share)
        {
            int count = Math.Max(1, (int)Math.Round(sorted.Length * share));
            return 1000 / sorted[^count..].Average();
        }

        return new ProofMetrics
        {
            FrameCount = frames.Length,
            MeasuredSeconds = seconds,
            AverageFps = 1000 / average,
            OnePercentLowFps = LowFps(0.01),
            PointOnePercentLowFps = LowFps(0.001),
            AverageFrametimeMs = average,
            MedianFrametimeMs = median,
            FrametimeVarianceMs2 = variance,
            FrametimeStdDevMs = Math.Sqrt(variance),
            FrametimeCvPercent = Math.Sqrt(variance) / average * 100,
            SpikeCount = spikes,
            SpikeThresholdMs = spikeThreshold,
            SpikesPerMinute = spikes / (seconds / 60),
        };
    }

    /// <summary>
    /// The margin of error of a change between two runs, in percent, when each run's value carries
    /// its own calibrated uncertainty. It is the worst case of the ratio between the true values:
    /// the recent run up by its margin against the earlier run down by its own, so 20% on both gives
    /// 1.2 / 0.8 − 1 = 50%. Null when either run has no calibrated value for the key; an earlier
    /// margin of 100% or more makes any change unprovable.
    /// </summary>
    public static double? CombinedUncertaintyPercent(ProofMetrics earlier, ProofMetrics recent, string key)
    {
        if (earlier.Uncertainty(key) is not { } before || recent.Uncertainty(key) is not { } after) return null;
        return before >= 100 ? double.PositiveInfinity : ((1 + after / 100) / (1 - before / 100) - 1) * 100;
    }
}
