/*
 * GPU vendor kinds. Unknown is zero, the value of default(GpuVendorKind).
 */
namespace AlveRex.Models;

public enum GpuVendorKind
{
    Unknown,
    Nvidia,
    Amd,
    Intel
}
