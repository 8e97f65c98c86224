/*
 * Holds a telemetry submit result record and mutable per-game state whose two dictionaries match
 * game keys case-insensitively.
 */
namespace AlveRex.Models;

public sealed record ProofTelemetrySubmitResult(bool Success, string Message, string? SubmissionId = null);

public sealed class ProofAutomationState
{
    public Dictionary<string, DateTimeOffset> LastCompletedByGame { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> InconclusiveByGame { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
