using System.Text.Json;

namespace AlveRex.Models;

/// <summary>
/// Every persisted setting, saved as settings.json by SettingsService. A plain object: views that
/// bind to it are refreshed through AppState.NotifySettingsChanged. Defaults are those of a first
/// start; ProfilePolicyRevision 0 lets the start-up migrations fill in the profile-dependent values.
/// </summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "ru";
    public string ThemeId { get; set; } = "";
    public bool TutorialShown { get; set; }
    public bool ProPageSeen { get; set; }
    public bool CalmBackgroundEffects { get; set; }
    public bool AdvancedDetails { get; set; }
    public bool RunAsAdministrator { get; set; }
    public bool StartWithWindows { get; set; }

    public bool AutoCheckUpdates { get; set; } = true;
    public bool AutoDownloadUpdates { get; set; }
    public bool RestartApplicationsAfterUpdate { get; set; } = true;
    public string IgnoredUpdateVersion { get; set; } = "";
    public string GitHubToken { get; set; } = "";

    public bool TelemetryEnabled { get; set; }
    public int ProofTelemetryConsentVersion { get; set; }

    public int ProfilePolicyRevision { get; set; }
    public string SelectedProfileId { get; set; } = "competitive";
    public string SelectedGamePluginId { get; set; } = "universal";
    public string SelectedDeviceAnalyzerId { get; set; } = "windows-cim";
    public string SelectedDisplayDeviceName { get; set; } = "";
    public string SelectedGameId { get; set; } = "";
    public bool VrrEnabled { get; set; }
    public bool ConfirmBeforeApply { get; set; }
    public bool ApplyGameClassProfile { get; set; } = true;
    public bool PlanMemoryEnabled { get; set; } = true;
    public bool SmartDynamicQualification { get; set; } = true;
    public List<string> SelectedOptimizationActionIds { get; set; } = [];
    public List<string> AppliedOptimizationActionIds { get; set; } = [];

    public bool EnableGameModeAction { get; set; } = true;
    public bool EnableWindowsAnimationsAction { get; set; }
    public bool EnableMouseAccelerationAction { get; set; }
    public bool IncludeOptionalActions { get; set; }
    public bool EnableMmcssAction { get; set; }
    public bool EnableGlobalTimerResolutionRequests { get; set; }
    public bool EnableGameCompatibilityAction { get; set; } = true;
    public bool EnableGpuPreferenceAction { get; set; } = true;
    public bool EnableSafeCleanupAction { get; set; } = true;
    public bool EnableVpnMtuGuard { get; set; }
    public bool EnableRssAction { get; set; }
    public bool EnableChecksumOffloadAction { get; set; }
    public bool EnableInterruptModerationAction { get; set; }
    public bool EnableNetworkPowerLatencyAction { get; set; }

    public GameFocusMode GameFocusMode { get; set; } = GameFocusMode.Balanced;
    public int FocusMode { get; set; }
    public bool EnableGameProcessPriority { get; set; } = true;
    public bool EnableGameHighQos { get; set; }
    public bool EnableGameMemoryPriority { get; set; } = true;
    public bool EnableGameTrafficPriority { get; set; } = true;
    public bool EnableBackgroundTrafficShaper { get; set; } = true;
    public bool EnableSessionSystemBoost { get; set; } = true;
    public bool EnableBackgroundPriorityControl { get; set; } = true;
    public bool EnableBackgroundMemoryPriority { get; set; } = true;
    public int BackgroundThrottleMbps { get; set; } = 2;
    public bool EnableStutterHunter { get; set; }
    public bool EnableStutterAutoRescue { get; set; }
    public List<string> StutterRescueWhitelist { get; set; } = [];
    public bool EnableNetworkGuard { get; set; }
    public bool EnableNetworkGuardShaping { get; set; }

    public bool FullAutomation { get; set; }
    public bool AutoStartGameSession { get; set; }
    public bool AutoApplyOptimizationPlan { get; set; }
    public bool EnableAutomaticProofCycle { get; set; }
    public int AutomaticProofCooldownHours { get; set; } = 24;
    public int ProofDurationSeconds { get; set; } = 30;

    public int ExtremeRiskAcceptedVersion { get; set; }
    public bool ExtremeAggressiveBackgroundControl { get; set; }
    public bool ExtremeDefenderGameExclusions { get; set; } = true;
    public bool ExtremeHoldWindowsUpdate { get; set; } = true;
    public bool ExtremeHoldHeavyServices { get; set; } = true;
    public bool ExtremeDisableMemoryIntegrityAndVbs { get; set; }
    public bool ExtremeDisableVirtualMachinePlatform { get; set; }
    public bool ExtremeHonorGameTimerResolution { get; set; }
    public bool ExtremePreferFastCpuSets { get; set; }

    public bool EnableGameRouteBeta { get; set; }
    public GameRouteMode GameRouteMode { get; set; } = GameRouteMode.Direct;
    public int LatencySamplesPerRegion { get; set; } = 4;
    public double MeasuredDownloadMbps { get; set; }
    public double MeasuredUploadMbps { get; set; }
    public double MeasuredBufferbloatMs { get; set; }
    public DateTimeOffset? MeasuredLinkUtc { get; set; }
    public string SelectedDpiStrategyId { get; set; } = "general";
    public bool StopDpiBypassOnExit { get; set; } = true;

    public StreamBalanceMode StreamBalanceMode { get; set; } = StreamBalanceMode.Balanced;
    public bool StreamAutoStart { get; set; }
    public bool StreamHoldBackground { get; set; } = true;
    public bool DynamicBoostOnSwitch { get; set; }

    /// <summary>
    /// A deep copy for one game session, so a session can adjust its own switches (game profile,
    /// Extreme) without touching the saved settings.
    /// </summary>
    public AppSettings CopyForSession() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this))!;
}
