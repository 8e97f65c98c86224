/*
 * Eight run outcomes. Completed is zero, so the default reads Completed.
 */
namespace AlveRex.Models;

public enum ProofRunOutcome
{
    Completed,
    Cancelled,
    GameExited,
    SourceUnavailable,
    NeedsElevation,
    InsufficientData,
    TooShort,
    Failed
}
