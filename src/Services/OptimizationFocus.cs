/*
 * Six focus areas. Balanced is zero and the default value.
 */
namespace AlveRex.Services;

public enum OptimizationFocus
{
    Balanced,
    Cpu,
    Gpu,
    Memory,
    Storage,
    Background
}
