namespace AlveRex.Services;

/// <summary>
/// One sample of the GPU's actual clock behaviour while a gameplay session was
/// running.
/// </summary>
public readonly record struct GpuClockSample(
    int ClockMhz,
    int MaxClockMhz,
    double Watts,
    int UtilizationPercent,
    string PowerState);

/// <summary>
/// Aggregate clock behaviour over a window of <see cref="GpuClockSample"/>s.
/// </summary>
public readonly record struct GpuClockVerdict(
    bool Measured,
    int Samples,
    double TopStateShare,
    double AverageClockShare,
    int AverageClockMhz,
    int MaxClockMhz,
    double AverageWatts,
    int AverageUtilization,
    bool StuckLow);
