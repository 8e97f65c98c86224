namespace AlveRex.Models;

/// <summary>
/// Frame-time timeline of a run. Each point covers an equal slice of play time, not one frame, and
/// holds that slice's typical and worst frame time; the two lists run in parallel.
/// </summary>
public sealed class ProofTrace
{
    public IReadOnlyList<double> TypicalMs { get; init; } = [];
    public IReadOnlyList<double> WorstMs { get; init; } = [];
    public double SpikeThresholdMs { get; init; }
    public double TotalSeconds { get; init; }

    public bool HasData => TypicalMs.Count > 0;
}
