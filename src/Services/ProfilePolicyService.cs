/*
 * Maps a profile id to one of five fixed ProfilePolicy values and copies a chosen policy onto
 * AppSettings. Resolve lower-cases the id and selects a policy, with null or any unknown id
 * falling back to the competitive one. ApplyDefaults takes such a resolved policy and overwrites
 * every flag it touches, so nothing from an earlier profile survives, while several flags are set
 * the same way for all profiles.
 */
using System.Diagnostics;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public static class ProfilePolicyService
{
    /// <summary>
    /// Shared by several policy constructors below, so changing either value changes every profile
    /// that passes it.
    /// </summary>
    private const int LatencyProcessorMinimum = 10;
    private const int BalancedProcessorMinimum = 5;

    /// <summary>
    /// A null profile yields a null id and therefore the competitive policy.
    /// </summary>
    public static ProfilePolicy Resolve(OptimizationProfile? profile)
        => Resolve(profile?.Id);

    public static ProfilePolicy Resolve(string? profileId)
    {
        // Matching ignores case, so "Balanced" and "BALANCED" both reach the balanced policy, and
        // each returned ProfileId is lower case. An unrecognized id such as "ultra" gets the
        // competitive policy, whose ProfileId is "competitive" rather than the id passed in.
        return (profileId ?? "competitive").ToLowerInvariant() switch
        {
            "maximum-fps" => new ProfilePolicy(
                "maximum-fps", Lang.T("Максимум FPS", "Maximum FPS"), LatencyProcessorMinimum, 0, 100,
                2, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.BelowNormal,
                1, LatencyProcessorMinimum, 8, "Medium", false,
                true, true, true, true, true, true, true, false, 88,
                Lang.T("Максимальная производительность системы для игры. Временные настройки возвращаются после выхода.", "Maximum system performance for the game. Temporary settings are restored when you exit.")),
            "competitive-vrr" => new ProfilePolicy(
                "competitive-vrr", Lang.T("Минимальный Ping + VRR", "Minimum ping + VRR"), LatencyProcessorMinimum, LatencyProcessorMinimum, 100,
                2, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.BelowNormal,
                3, LatencyProcessorMinimum, 7, "Medium", false,
                true, true, true, true, true, true, true, false, 92,
                Lang.T("Быстрый отклик и плавность на совместимом мониторе.", "Fast response and smoothness on a compatible monitor.")),
            "balanced" => new ProfilePolicy(
                "balanced", Lang.T("Сбалансированный", "Balanced"), BalancedProcessorMinimum, 25, 50,
                4, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.BelowNormal,
                5, 20, 6, "Medium", false,
                true, true, false, false, false, true, false, false, 96,
                Lang.T("Ускорение без максимальной нагрузки на компьютер.", "A speed-up without loading the computer to the limit.")),
            "quality" => new ProfilePolicy(
                "quality", Lang.T("Качество", "Quality"), BalancedProcessorMinimum, 20, 50,
                4, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.BelowNormal,
                6, 20, 5, "Medium", false,
                false, true, false, false, false, true, false, false, 98,
                Lang.T("Более чёткая картинка при стабильной работе.", "A sharper picture with steady performance.")),
            _ => new ProfilePolicy("competitive",
                Lang.T("Минимальный Ping", "Minimum ping"), LatencyProcessorMinimum, BalancedProcessorMinimum, 100,
                2, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.BelowNormal,
                2, LatencyProcessorMinimum, 8, "Medium", false,
                true, true, true, true, true, true, true, false, 94,
                Lang.T("Приоритет стабильной сети и быстрого отклика без опасных режимов процесса.", "Stable network and fast response first, with no risky process modes.")),
        };
    }

    public static void ApplyDefaults(AppSettings settings, ProfilePolicy policy)
    {
        // The target profile owns the temporary action set. Reapplying one profile
        // must not leave optional actions armed from the previous one, especially
        // broad network changes such as RSS/interrupt moderation.
        settings.EnableGameModeAction = policy.EnableGameMode;
        settings.EnableWindowsAnimationsAction = policy.DisableAnimations;
        settings.EnableMouseAccelerationAction = policy.DisableMouseAcceleration;
        // Optional actions are armed or not by the policy's DisableBackgroundCapture flag rather
        // than by a separate policy value.
        settings.IncludeOptionalActions = policy.DisableBackgroundCapture;
        // These four network actions are off after every call, whichever profile is applied.
        settings.EnableRssAction = false;
        settings.EnableChecksumOffloadAction = false;
        settings.EnableInterruptModerationAction = false;
        settings.EnableNetworkPowerLatencyAction = false;
        settings.EnableGlobalTimerResolutionRequests = policy.EnableGlobalTimerPolicy;
        settings.EnableMmcssAction = policy.EnableMmcss;
        // Game compatibility is on for every profile, whatever the policy says.
        settings.EnableGameCompatibilityAction = true;
        // Only maximum-fps gets the maximum focus mode. Every other id, including one not known to
        // Resolve, gets the Balanced mode.
        settings.GameFocusMode = policy.ProfileId == "maximum-fps"
            ? GameFocusMode.Max
            : GameFocusMode.Balanced;
        // This and the priority, traffic, boost and memory flags below are set true for every
        // profile; they do not read the policy.
        settings.EnableGameProcessPriority = true;
        // High QoS goes only to the three latency profiles, so balanced and quality get false. The
        // comparison is case-sensitive and matches because Resolve always produces lower-case ids.
        settings.EnableGameHighQos = policy.ProfileId is "maximum-fps" or "competitive" or "competitive-vrr";
        settings.EnableGameMemoryPriority = true;
        settings.EnableGameTrafficPriority = true;
        settings.EnableBackgroundTrafficShaper = true;
        settings.EnableSessionSystemBoost = true;
        settings.EnableBackgroundPriorityControl = true;
        settings.EnableBackgroundMemoryPriority = true;
        // The throttle limit is the only numeric value copied from the policy; the rest are flags
        // or the focus mode.
        settings.BackgroundThrottleMbps = policy.BackgroundThrottleMbps;
    }
}
