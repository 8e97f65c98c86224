/*
 * Four item states. Ready is zero, the default for new values.
 */
namespace AlveRex.Models;

public enum OptimizationItemState
{
    Ready,
    Applied,
    Skipped,
    Failed
}
