namespace AlveRex.Models;

/// <summary>
/// The graphics card's vendor tools and the game's per-application GPU preference, as read by
/// GpuOptimizationService.Analyze.
/// </summary>
public sealed class GpuOptimizationSnapshot
{
    public GpuVendorKind Vendor { get; init; }
    public string VendorText { get; init; } = "";
    public string ControlPanelLabel { get; init; } = "";
    public string ControlPanelPath { get; init; } = "";
    public bool ControlPanelAvailable { get; init; }
    public string Recommendation { get; init; } = "";
    public string LatencyFeature { get; init; } = "";
    public string FortniteExecutablePath { get; init; } = "";
    public bool FortniteExecutableFound { get; init; }
    public bool HighPerformancePreferenceEnabled { get; init; }
}
