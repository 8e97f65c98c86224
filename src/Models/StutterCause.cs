/*
 * Eight stutter causes. Unknown is zero and the default value.
 */
namespace AlveRex.Models;

public enum StutterCause
{
    Unknown,
    BackgroundCpu,
    BackgroundDisk,
    MemoryPressure,
    VramPressure,
    GpuSaturated,
    Network,
    CpuSaturated
}
