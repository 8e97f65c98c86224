using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The Proof Engine: measures a game's frame pacing and compares runs.
/// </summary>
public sealed class ProofEngineService
{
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
