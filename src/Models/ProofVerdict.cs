/*
 * Five proof verdicts. Unknown is zero and so the default.
 */
namespace AlveRex.Models;

public enum ProofVerdict
{
    Unknown,
    Improved,
    Mixed,
    Unchanged,
    Regressed
}
