namespace AlveRex.Models;

/// <summary>
/// The anonymous result of one comparable Before/After pair, exactly as it is shown and sent. It
/// names no PC, user, licence, process or path: the game is its catalogue id, the hardware its
/// model names.
/// </summary>
public sealed class ProofTelemetryPayload
{
    public string SubmissionId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; }
    public bool AutomaticCycle { get; init; }
    public string GameId { get; init; } = "";
    public string CpuName { get; init; } = "";
    public string GpuName { get; init; } = "";
    public int MethodologyVersion { get; init; }
    public int DurationSeconds { get; init; }
    public ProofVerdict Verdict { get; init; }
    public IReadOnlyList<ProofDelta> Deltas { get; init; } = [];
    public IReadOnlyList<string> ActionIds { get; init; } = [];
}
