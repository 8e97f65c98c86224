/*
 * Bottleneck kinds, where Unknown is value zero and so the default.
 */
namespace AlveRex.Models;

public enum BottleneckKind
{
    Unknown,
    CpuBound,
    GpuBound,
    RamLimited,
    VramLimited,
    StorageLimited,
    NetworkSensitive,
    BackgroundLimited,
    Mixed,
    Streaming,
    MemoryBandwidthLimited
}
