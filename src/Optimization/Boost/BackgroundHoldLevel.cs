/*
 * Three hold levels. None is zero and the default value.
 */
namespace AlveRex.Optimization.Boost;

public enum BackgroundHoldLevel
{
    None,
    Normal,
    Tight
}
