/*
 * Three adaptive actions. Observe is zero and the default value.
 */
namespace AlveRex.Services;

public enum LiveAdaptiveAction
{
    Observe,
    Apply,
    Restore
}
