/*
 * Three threading shapes. WidePool is zero, so it is the default.
 */
namespace AlveRex.Optimization;

public enum EngineThreading
{
    WidePool,
    NarrowHotPath,
    Unknown
}
