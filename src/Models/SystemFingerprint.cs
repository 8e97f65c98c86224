/*
 * Records a snapshot of the hardware, display, power plan, disk and startup entries around a game,
 * with two derived display values.
 */
namespace AlveRex.Models;

/// <summary>Снимок задатков: то, из чего собрана игра и среда вокруг нее.</summary>
public sealed record SystemFingerprint
{
    /// <summary>
    /// The initializer runs at construction, so TakenUtc is the creation time unless it is set
    /// explicitly.
    /// </summary>
    public DateTime TakenUtc { get; init; } = DateTime.UtcNow;
    public string GpuName { get; init; } = "";
    public string GpuDriverVersion { get; init; } = "";
    public string OsBuild { get; init; } = "";
    public double RamGb { get; init; }
    public int RamModuleCount { get; init; }
    public int RamSpeedMhz { get; init; }

    public int ScreenWidth { get; init; }
    public int ScreenHeight { get; init; }
    public int RefreshRate { get; init; }
    public string PowerPlanGuid { get; init; } = "";
    public double SystemDriveFreeGb { get; init; }
    public double SystemDriveTotalGb { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two snapshots with equal startup names
    /// in different list instances are not equal.
    /// </summary>
    public List<string> StartupNames { get; init; } = new();

    public string DisplayMode
    {
        get
        {
            // An unknown size gives an empty string; a zero refresh rate only drops the suffix, as
            // in "1920x1080" instead of "1920x1080 @ 144 Гц".
            if (ScreenWidth <= 0 || ScreenHeight <= 0)
                return "";
            return RefreshRate > 0
                ? $"{ScreenWidth}x{ScreenHeight} @ {RefreshRate} Гц"
                : $"{ScreenWidth}x{ScreenHeight}";
        }
    }

    /// <summary>
    /// Returns -1 when the total size is not positive, so it is never divided by zero; 120 GB free
    /// of 480 GB gives 25.
    /// </summary>
    public double FreeSharePercent =>
        SystemDriveTotalGb > 0 ? SystemDriveFreeGb / SystemDriveTotalGb * 100.0 : -1;
}
