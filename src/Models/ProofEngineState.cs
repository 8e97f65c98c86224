namespace AlveRex.Models;

/// <summary>
/// Progress of the Proof Engine as shown to the user; a new instance is idle.
/// </summary>
public sealed class ProofEngineState
{
    public bool IsRunning { get; init; }
    public ProofPhase Phase { get; init; }
    public string PhaseText { get; init; } = "";
    public int ProgressPercent { get; init; }
    public int RemainingSeconds { get; init; }
    public string StatusText { get; init; } = "";
}
