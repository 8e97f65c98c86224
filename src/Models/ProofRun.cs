using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// One measured Proof Engine run of a game. A run counts only when it completed with frames;
/// cancelled or failed runs keep their outcome and message but are never stored as results.
/// </summary>
public sealed class ProofRun
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public ProofPhase Phase { get; init; }
    public ProofRunOutcome Outcome { get; init; }
    public string Message { get; init; } = "";
    public string GameName { get; init; } = "";
    public string GameExecutable { get; init; } = "";
    /// <summary>
    /// Pipe-separated description of where the run was taken (mode, map, resolution); runs of
    /// different scenes are never compared.
    /// </summary>
    public string SceneKey { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public DateTime CompletedUtc { get; init; }
    public ProofMethodology Methodology { get; init; } = ProofMethodology.Default;
    public ProofMetrics Metrics { get; init; } = ProofMetrics.Empty;
    /// <summary>
    /// Null for runs stored before the frame-time timeline was recorded.
    /// </summary>
    public ProofTrace? Trace { get; init; }
    /// <summary>
    /// Set only for runs taken inside an automatic or verified experiment; a manual run has none.
    /// </summary>
    public ProofOptimizationContext? OptimizationContext { get; init; }

    public bool Usable => Outcome == ProofRunOutcome.Completed && Metrics.FrameCount > 0;

    public string PhaseTitle => Phase switch
    {
        ProofPhase.Baseline => Lang.T("Замер «До»", "Before run"),
        ProofPhase.NoiseCheck => Lang.T("Калибровка шума", "Noise calibration"),
        _ => Lang.T("Замер «После»", "After run")
    };

    public string SummaryText => Lang.T(
        $"{Metrics.AverageFpsText} FPS · 1% Low {Metrics.OnePercentLowText} · фризов: {Metrics.SpikeCount}",
        $"{Metrics.AverageFpsText} FPS · 1% Low {Metrics.OnePercentLowText} · stutters: {Metrics.SpikeCount}");

    /// <summary>
    /// Local date and time the run completed.
    /// </summary>
    public string TakenText => $"{CompletedUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
}
