namespace AlveRex.Models;

/// <summary>
/// Ties a run to one experiment: the machine state it started from and the actions being tested.
/// StateVerified is cleared by whoever sees the state move away from the baseline, so a run taken
/// after that no longer certifies anything.
/// </summary>
public sealed class ProofOptimizationContext
{
    public string ExperimentId { get; init; } = "";
    public string BaselineStateKey { get; init; } = "";
    public IReadOnlyList<string> ChangedActionIds { get; init; } = [];
    public bool StateVerified { get; set; }
}
