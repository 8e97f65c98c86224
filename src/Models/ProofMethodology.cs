/*
 * Describes how a proof run is measured and holds the resulting metrics with ready-made display
 * strings. The default methodology measures for 30 s after a 5 s warm-up, sampling every 1000 ms,
 * and records its spike rule as text along with a version number. The metrics class carries frame,
 * system and network figures, most of them optional, plus calibrated uncertainty per key. Each
 * display string falls back to a dash when the run produced no frames or the value was not
 * captured.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record ProofMethodology(
    int DurationSeconds, int WarmupSeconds, int SampleIntervalMs, string SpikeRule, int Version)
{
    /// <summary>
    /// CurrentVersion is a constant, so Default picks up version 2 even though the constant is
    /// declared below it.
    /// </summary>
    public static ProofMethodology Default { get; } = new(30, 5, 1000, "frametime > max(2 x median, median + 8 ms); all presents", CurrentVersion);
    public const int CurrentVersion = 2;
    /// <summary>
    /// Durations are clamped to 15–300 s: 10 becomes 15 and 600 becomes 300, and every other field
    /// comes from Default.
    /// </summary>
    public static ProofMethodology WithDuration(int durationSeconds) => Default with { DurationSeconds = Math.Clamp(durationSeconds, 15, 300) };
    /// <summary>
    /// With the default values this is 30 + 5 = 35 seconds of total run time.
    /// </summary>
    public int TotalSeconds => DurationSeconds + WarmupSeconds;
    public string Text => Lang.T($"{DurationSeconds} с замера + {WarmupSeconds} с прогрева", $"{DurationSeconds}s measured + {WarmupSeconds}s warm-up");
}

public sealed class ProofMetrics
{
    /// <summary>
    /// This shared instance has FrameCount 0, so all of its frame-based texts show a dash.
    /// </summary>
    public static ProofMetrics Empty { get; } = new();
    public int FrameCount { get; init; }
    public double MeasuredSeconds { get; init; }
    public double AverageFps { get; init; }
    public double OnePercentLowFps { get; init; }
    public double PointOnePercentLowFps { get; init; }
    public double AverageFrametimeMs { get; init; }
    public double MedianFrametimeMs { get; init; }
    public double FrametimeVarianceMs2 { get; init; }
    public double FrametimeStdDevMs { get; init; }
    public double FrametimeCvPercent { get; init; }
    public double? DisplayLatencyMs { get; init; }
    public double? DisplayLatencyWorstMs { get; init; }
    public string DisplayLatencySource { get; init; } = "";
    public int SpikeCount { get; init; }
    public double SpikeThresholdMs { get; init; }
    public double SpikesPerMinute { get; init; }
    public double? CpuLoadPercent { get; init; }
    public double? TopThreadCoreSharePercent { get; init; }
    public double? GpuLoadPercent { get; init; }
    public double? RamUsedGb { get; init; }
    public double? RamTotalGb { get; init; }
    public double? VramUsedMb { get; init; }
    public double? VramTotalMb { get; init; }
    public int BackgroundProcessCount { get; init; }
    public double? PingMs { get; init; }
    public double? JitterMs { get; init; }
    public double? PacketLossPercent { get; init; }
    /// <summary>
    /// Keys match regardless of case, and the whole dictionary can be replaced after construction.
    /// </summary>
    public Dictionary<string, double> UncertaintyPercent { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    // null means the methodology did not measure/calibrate the value.
    public double? Uncertainty(string key) =>
        UncertaintyPercent.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0
            ? value : null;

    /// <summary>
    /// These frame-based texts show a dash whenever FrameCount is zero or less, even if the
    /// averages themselves are set.
    /// </summary>
    public string AverageFpsText => FrameCount <= 0 ? "—" : $"{AverageFps:0.0}";
    public string OnePercentLowText => FrameCount <= 0 ? "—" : $"{OnePercentLowFps:0.0}";
    public string PointOnePercentLowText => FrameCount <= 0 ? "—" : $"{PointOnePercentLowFps:0.0}";
    public string AverageFrametimeText => FrameCount <= 0 ? "—" : $"{AverageFrametimeMs:0.00} мс";
    public string StabilityText => FrameCount <= 0 ? "—" : $"{FrametimeCvPercent:0.0}%";
    public string SpikesText => FrameCount <= 0 ? "—" : $"{SpikeCount} · {SpikesPerMinute:0.0}/мин";
    public string CpuText => CpuLoadPercent is { } cpu ? $"{cpu:0}%" : "—";
    public string GpuText => GpuLoadPercent is { } gpu ? $"{gpu:0}%" : "—";
    /// <summary>
    /// The total is shown only when it is above zero: 6.2 used of 16 gives "6.2 / 16.0 ГБ", while a
    /// total of null or 0 gives "6.2 ГБ".
    /// </summary>
    public string RamText => RamUsedGb is not { } used ? "—" :
        RamTotalGb is > 0 and var total ? $"{used:0.0} / {total:0.0} ГБ" : $"{used:0.0} ГБ";
    /// <summary>
    /// This follows the same rule as RAM but uses whole megabytes, so 3500.7 of 8192 is shown as
    /// "3501 / 8192 МБ".
    /// </summary>
    public string VramText => VramUsedMb is not { } used ? "—" :
        VramTotalMb is > 0 and var total ? $"{used:0} / {total:0} МБ" : $"{used:0} МБ";
    /// <summary>
    /// The "0.#" format drops a trailing zero, so 12.0 is shown as "12" and 12.34 as "12.3".
    /// </summary>
    public string PingText => PingMs is { } value ? $"{value:0.#} мс" : "—";
    public string JitterText => JitterMs is { } value ? $"{value:0.#} мс" : "—";
    public string LossText => PacketLossPercent is { } value ? $"{value:0.#}%" : "—";
    /// <summary>
    /// A count of zero background processes is shown as a dash rather than "0".
    /// </summary>
    public string BackgroundText => BackgroundProcessCount <= 0 ? "—" : BackgroundProcessCount.ToString();
}
