/*
 * Holds mutable trial tracking: the current state, an optional expiry and an optional last-asked
 * timestamp.
 */
namespace AlveRex.Models;

public sealed class TrialRecord
{
    public TrialState State { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? LastAskedUtc { get; set; }
}
