/*
 * Holds an immutable record of one finished internet test: the target, latency statistics for the
 * idle, download and upload phases, measured speeds, and the graded verdicts. Derived properties
 * compute latency bloat under load and format values for display.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed class InternetTestResult
{
    public required InternetTestTarget Target { get; init; }
    public required LatencyPhaseStats Unloaded { get; init; }
    public required LatencyPhaseStats Download { get; init; }
    public required LatencyPhaseStats Upload { get; init; }

    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }

    /// <summary>
    /// Bloat is the median latency under load minus the idle median, floored at zero. For example,
    /// an idle median of 20 ms and a download median of 85 ms give 65. A download median of 15 ms
    /// gives 0. If either phase received no samples, the result is 0.
    /// </summary>
    public double DownloadBloatMs =>
        Download.Received > 0 && Unloaded.Received > 0
            ? Math.Max(0, Download.MedianMs - Unloaded.MedianMs)
            : 0;

    public double UploadBloatMs =>
        Upload.Received > 0 && Unloaded.Received > 0
            ? Math.Max(0, Upload.MedianMs - Unloaded.MedianMs)
            : 0;

    public required ConnectionGrade Overall { get; init; }
    public required string OverallSummary { get; init; }
    public required IReadOnlyList<GradedVerdict> Verdicts { get; init; }

    /// <summary>
    /// The completion time is the construction moment unless an initializer sets it.
    /// </summary>
    public DateTimeOffset CompletedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// The negated comparison shows a dash for zero, negative and NaN speeds alike.
    /// </summary>
    public string DownloadText => !(DownloadMbps > 0) ? "—" : $"{DownloadMbps:0.0}";
    public string UploadText => !(UploadMbps > 0) ? "—" : $"{UploadMbps:0.0}";

    public string CompletedText => CompletedAt.ToString("dd.MM.yyyy HH:mm");

    public string OverallText =>
        Overall == ConnectionGrade.Excellent ? Lang.T("Отлично", "Excellent") :
        Overall == ConnectionGrade.Good ? Lang.T("Хорошо", "Good") :
        Overall == ConnectionGrade.Fair ? Lang.T("Средне", "Fair") :
        Lang.T("Плохо", "Poor");

    /// <summary>
    /// Uses the same grade-to-colour mapping as GradedVerdict.GradeHex.
    /// </summary>
    public string OverallHex =>
        Overall == ConnectionGrade.Excellent ? "#55E6C1" :
        Overall == ConnectionGrade.Good ? "#A9B7FF" :
        Overall == ConnectionGrade.Fair ? "#FFD36B" :
        "#FF5F82";
}
