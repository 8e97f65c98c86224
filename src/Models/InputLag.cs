/*
 * Models for an input-lag analysis: links of the click-to-photon chain, configuration findings
 * with a severity, a snapshot of Fortnite latency settings, and a report that gathers them. The
 * report holds the chain and the findings and adds a known total over the chain. Text properties
 * show milliseconds to one decimal with a "мс" suffix, or a dash when the value is absent. Labels
 * come from Lang.T with a Russian and an English variant.
 */
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>One link in the click-to-photon chain. Either measured or derived.</summary>
public sealed record InputLagChainLink(
    string Title,
    double? Milliseconds,
    string Detail,
    bool Measured,
    bool CountsInTotal = true)
{
    public string ValueText => Milliseconds is double value ? $"{value:0.0} мс" : "—";

    /// <summary>
    /// Measured links read "measured". Derived links read "derived", or "already counted above"
    /// when they are left out of the total.
    /// </summary>
    public string SourceText => !Measured
        ? CountsInTotal ? Lang.T("расчёт", "derived") : Lang.T("уже учтено выше", "already counted above")
        : Lang.T("измерено", "measured");
}

/// <summary>A single configuration finding.</summary>
public sealed record InputLagFinding(
    InputLagSeverity Severity,
    string Id,
    string Title,
    string Detail,
    string Action,
    bool CanApply)
{
    /// <summary>
    /// Costly and Worth have their own labels. Any other severity value falls through to "already
    /// fine".
    /// </summary>
    public string SeverityText => Severity switch
    {
        InputLagSeverity.Costly => Lang.T("стоит миллисекунд", "costs milliseconds"),
        InputLagSeverity.Worth => Lang.T("стоит проверить", "worth checking"),
        _ => Lang.T("уже в порядке", "already fine"),
    };
}

/// <summary>The subset of Fortnite game settings that drive input lag.</summary>
public sealed record FortniteLatencySettings(
    bool Found,
    int FullscreenMode,
    bool VSync,
    double FrameRateLimit,
    bool? LowInputLatencyMode,
    int? LatencyTweak2,
    string PreferredRhi)
{
    /// <summary>
    /// Sets FullscreenMode to -1 so FullscreenText shows a dash, and sets the nullable settings to
    /// null.
    /// </summary>
    public static FortniteLatencySettings Missing { get; } =
        new(false, -1, false, 0, null, null, "");

    /// <summary>FullscreenMode: 0 = fullscreen, 1 = windowed fullscreen, 2 = windowed.</summary>
    public string FullscreenText => FullscreenMode switch
    {
        0 => Lang.T("полноэкранный", "fullscreen"),
        1 => Lang.T("оконный во весь экран", "windowed fullscreen"),
        2 => Lang.T("окно", "windowed"),
        _ => "—",
    };
}

/// <summary>Result of the input-lag analysis.</summary>
public sealed class InputLagReport
{
    /// <summary>PC latency in milliseconds, if measurable.</summary>
    public double? PcLatencyMs { get; init; }

    public double? PcLatencyWorstMs { get; init; }

    public string LatencySource { get; init; } = "";

    public int FrameCount { get; init; }

    /// <summary>Frame time in milliseconds.</summary>
    public double? FrameTimeMs { get; init; }

    public int RefreshRate { get; init; }

    public MousePollingResult Mouse { get; init; } = MousePollingResult.NotMeasured;

    public IReadOnlyList<InputLagChainLink> Chain { get; init; } = [];

    public IReadOnlyList<InputLagFinding> Findings { get; init; } = [];

    public string Headline { get; init; } = "";

    public string Explanation { get; init; } = "";

    public string QueueVerdict { get; init; } = "";

    /// <summary>
    /// Is false when PcLatencyMs is null or zero, so a zero reading is not treated as a
    /// measurement.
    /// </summary>
    public bool HasMeasurement => PcLatencyMs is > 0;

    public string PcLatencyText => PcLatencyMs is double value ? $"{value:0.0} мс" : "—";

    public string PcLatencyWorstText => PcLatencyWorstMs is double value ? $"{value:0.0} мс" : "—";

    /// <summary>Latency expressed in frames.</summary>
    public double? LatencyInFrames =>
        PcLatencyMs is double latency && FrameTimeMs is double frameTime && frameTime > 0 ? latency / frameTime : null;

    /// <summary>
    /// LatencyInFrames divides latency by frame time, so 25 ms over 6.9 ms frames gives 3.6. A
    /// missing value or a non-positive frame time gives a dash.
    /// </summary>
    public string LatencyInFramesText => LatencyInFrames is double value ? $"{value:0.0}" : "—";

    /// <summary>Sum of the known, non-overlapping stages of the chain in milliseconds.</summary>
    public double? KnownTotalMs
    {
        get
        {
            double total = 0;
            bool any = false;
            foreach (var link in Chain)
            {
                // Skips links marked as already counted, so overlapping stages are not added
                // twice, and also skips links with no value.
                if (!link.CountsInTotal || link.Milliseconds is not double value)
                {
                    continue;
                }
                total += value;
                any = true;
            }
            // Returns null instead of 0 when nothing was added, so an empty chain shows a dash.
            // For example, counted links of 8.0, none and 4.5 plus an uncounted 3.0 give 12.5.
            return any ? total : null;
        }
    }

    public string KnownTotalText => KnownTotalMs is double value ? $"{value:0.0} мс" : "—";
}
