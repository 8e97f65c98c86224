/*
 * Four trial states. Unknown is zero, the default for unset values.
 */
namespace AlveRex.Models;

public enum TrialState
{
    Unknown,
    Active,
    Used,
    Unavailable
}
