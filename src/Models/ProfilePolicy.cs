/*
 * Holds one performance profile's settings as an immutable positional record, covering power, CPU
 * parking and boost, process priorities, MMCSS, network and desktop toggles. Its computed
 * properties turn ProfileId into display text, and Core.Lang.T picks the Russian or English form
 * each time one is read.
 */
using System.Diagnostics;

namespace AlveRex.Models;

public sealed record ProfilePolicy(
    string ProfileId,
    string ModeLabel,
    int ProcessorMinimumPercent,
    int EnergyPerformancePreference,
    int CoreParkingMinimumPercent,
    int BoostMode,
    ProcessPriorityClass GamePriority,
    ProcessPriorityClass BackgroundPriority,
    int BackgroundThrottleMbps,
    int MmcssSystemResponsiveness,
    int MmcssTaskPriority,
    string MmcssSchedulingCategory,
    bool DisableFullscreenOptimizations,
    bool EnableMmcss,
    bool EnableGameMode,
    bool DisableAnimations,
    bool DisableMouseAcceleration,
    bool DisableBackgroundCapture,
    bool EnableRss,
    bool EnableNetworkPowerTuning,
    bool EnableGlobalTimerPolicy,
    int StabilityScore,
    string Summary)
{
    /// <summary>
    /// "competitive" and "competitive-vrr" share one label, and any other id, including an unknown
    /// one, gets the balance text.
    /// </summary>
    public string PowerSummary => ProfileId switch
    {
        "maximum-fps" => Core.Lang.T("Максимум производительности", "Maximum performance"),
        "competitive" or "competitive-vrr" => Core.Lang.T("Приоритет скорости и отклика", "Speed and response first"),
        "quality" => Core.Lang.T("Приоритет качества и стабильности", "Quality and stability first"),
        _ => Core.Lang.T("Баланс скорости и стабильности", "Balance of speed and stability")
    };
    /// <summary>
    /// The text is the same for every profile and ignores the priority fields.
    /// </summary>
    public string RuntimeSummary => Core.Lang.T(
        "Игра получает приоритет, а фон ограничивается автоматически.",
        "The game gets priority and the background is limited automatically.");

    /// <summary>
    /// "quality" has no case of its own here, so it shows BALANCED.
    /// </summary>
    public string RiskLabel => ProfileId switch
    {
        "maximum-fps" => Core.Lang.T("МАКС. FPS", "MAX FPS"),
        "competitive" or "competitive-vrr" => Core.Lang.T("БЫСТРЫЙ", "FAST"),
        _ => Core.Lang.T("БАЛАНС", "BALANCED")
    };

    private static string PriorityLabel(ProcessPriorityClass priority)
    {
        // Values without a case, such as Normal, fall back to the enum name, giving "Normal".
        return priority switch
        {
            ProcessPriorityClass.High => "High",
            ProcessPriorityClass.AboveNormal => "Above normal",
            ProcessPriorityClass.BelowNormal => "Below normal",
            ProcessPriorityClass.Idle => "Idle",
            _ => priority.ToString(),
        };
    }
}
