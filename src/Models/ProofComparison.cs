namespace AlveRex.Models;

/// <summary>
/// A Before/After pair as judged by the Proof Engine, which fills Verdict and Deltas. Whether the
/// two runs can be compared at all follows from the runs themselves.
/// </summary>
public sealed class ProofComparison
{
    public ProofRun? Baseline { get; init; }
    public ProofRun? After { get; init; }
    public ProofVerdict Verdict { get; init; }
    public IReadOnlyList<ProofDelta> Deltas { get; init; } = [];

    /// <summary>
    /// Only two usable runs of the same game and scene, the same run length and the same
    /// methodology version compare.
    /// </summary>
    public bool Comparable =>
        Baseline is { Usable: true } before
        && After is { Usable: true } after
        && string.Equals(before.GameExecutable, after.GameExecutable, StringComparison.OrdinalIgnoreCase)
        && string.Equals(before.SceneKey, after.SceneKey, StringComparison.OrdinalIgnoreCase)
        && before.Methodology.DurationSeconds == after.Methodology.DurationSeconds
        && before.Methodology.Version == after.Methodology.Version;

    /// <summary>
    /// No answer either way: the pair does not compare, or the engine could not reach a verdict.
    /// Unchanged is an answer and is not inconclusive.
    /// </summary>
    public bool Inconclusive => !Comparable || Verdict == ProofVerdict.Unknown;

    /// <summary>
    /// Green only for a conclusive improvement; an inconclusive pair always gets the neutral colour.
    /// </summary>
    public string VerdictAccentHex => Inconclusive ? "#6E6890" : Verdict switch
    {
        ProofVerdict.Improved => "#4FE8C4",
        ProofVerdict.Regressed => "#FF6B8A",
        ProofVerdict.Mixed => "#FFB866",
        ProofVerdict.Unchanged => "#8B96B4",
        _ => "#6E6890"
    };
}
