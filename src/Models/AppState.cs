using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Models;

/// <summary>
/// Everything the screens show, written by AppServices and bound by the views. Each property raises
/// PropertyChanged when it changes. The access flags are computed from AccessTier and never stored,
/// so they cannot disagree with the licence.
/// </summary>
public sealed class AppState : ObservableObject
{
    // Program and access.
    public AppSettings Settings { get => field; set => SetProperty(ref field, value); } = new();

    public AccessTier AccessTier
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value)) NotifyAccessState();
        }
    }

    public bool IsPremiumUnlocked => AccessTier == AccessTier.Premium;
    public bool HasPlusAccess => AccessTier >= AccessTier.Plus;
    public string AccessTierText => AccessTier.ToString();

    public bool IsBusy { get => field; set => SetProperty(ref field, value); }
    public string BusyMessage { get => field; set => SetProperty(ref field, value); } = "";
    public string StatusMessage { get => field; set => SetProperty(ref field, value); } = "";
    public double OperationProgress { get => field; set => SetProperty(ref field, value); }
    public string UpdateStatusText { get => field; set => SetProperty(ref field, value); } = "";
    public string InitialStateStatus { get => field; set => SetProperty(ref field, value); } = "";
    public CommunityOverview Community { get => field; set => SetProperty(ref field, value); } = CommunityOverview.Fallback;
    public BoostOverheadSample AppOverhead { get => field; set => SetProperty(ref field, value); } = new();

    // PC scan.
    public HardwareProfile Hardware { get => field; set => SetProperty(ref field, value); } = new();
    public bool ScanCompleted { get => field; set => SetProperty(ref field, value); }
    public SystemMetricsSnapshot CurrentMetrics { get => field; set => SetProperty(ref field, value); } = new();
    public CleanupAnalysis Cleanup { get => field; set => SetProperty(ref field, value); } = new();
    public StorageInsight? StorageInsight { get => field; set => SetProperty(ref field, value); }
    public GpuOptimizationSnapshot? GpuOptimization { get => field; set => SetProperty(ref field, value); }
    public EternalScoreResult EternalScore { get => field; set => SetProperty(ref field, value); } = EternalScoreResult.Empty;
    public BulkObservableCollection<StartupItem> StartupItems { get; } = new();
    public BulkObservableCollection<BackgroundProcessItem> BackgroundProcesses { get; } = new();
    public bool GameModeEnabled { get => field; set => SetProperty(ref field, value); }
    public bool MouseAccelerationEnabled { get => field; set => SetProperty(ref field, value); }
    public int? TimerPolicyValue { get => field; set => SetProperty(ref field, value); }

    // Optimization plan and profiles.
    public BulkObservableCollection<OptimizationProfile> Profiles { get; } = new();
    public OptimizationProfile? SelectedProfile { get => field; set => SetProperty(ref field, value); }
    public string ProfilePolicySummary { get => field; set => SetProperty(ref field, value); } = "";
    public string ProfileRuntimeSummary { get => field; set => SetProperty(ref field, value); } = "";
    public string ProfileRiskLabel { get => field; set => SetProperty(ref field, value); } = "";
    public BulkObservableCollection<OptimizationItem> OptimizationPlan { get; } = new();
    public int RecommendedActionCount { get => field; set => SetProperty(ref field, value); }
    public int AppliedActionCount { get => field; set => SetProperty(ref field, value); }
    public string OptimizationLevelText { get => field; set => SetProperty(ref field, value); } = "";
    public string BoostPotentialText { get => field; set => SetProperty(ref field, value); } = "";
    public string StabilityInsightText { get => field; set => SetProperty(ref field, value); } = "";
    public string BottleneckInsightText { get => field; set => SetProperty(ref field, value); } = "";
    public OptimizationExperienceState OptimizationExperience { get; } = new();
    public DisplayInfo? SelectedDisplay { get => field; set => SetProperty(ref field, value); }
    public BulkObservableCollection<GameCatalogEntry> FilteredGames { get; } = new();
    public GameCatalogEntry? SelectedCatalogGame { get => field; set => SetProperty(ref field, value); }
    public string GameSearchText { get => field; set => SetProperty(ref field, value); } = "";

    // Smart Core.
    public BoostPlan SmartPlan { get => field; set => SetProperty(ref field, value); } = new();
    /// <summary>False until a scan has built the first plan.</summary>
    public bool HasSmartPlan => SmartPlan.Items.Count > 0;
    public string SmartHeadlineText => SmartPlan.HeadlineText;
    public string SmartSkippedText => SmartPlan.SkippedText;
    public string SmartProvenText => SmartPlan.ProvenText;
    public BulkObservableCollection<BoostPlanItem> SmartPlanItems { get; } = new();
    public BulkObservableCollection<BoostPlanItem> HeadroomItems { get; } = new();
    public SmartCoreVerdict SmartVerdict { get => field; set => SetProperty(ref field, value); } = SmartCoreVerdict.None;
    public string SmartCoreStatus { get => field; set => SetProperty(ref field, value); } = "";
    public BottleneckReport Bottleneck { get => field; set => SetProperty(ref field, value); } = new();

    // Restore.
    public BulkObservableCollection<BackupListItem> Backups { get; } = new();
    public int BackupCount => Backups.Count;
    public string LastBackupPath { get => field; set => SetProperty(ref field, value); } = "";

    // Game session.
    public BulkObservableCollection<GameProcessCandidate> GameCandidates { get; } = new();

    public GameProcessCandidate? SelectedGameProcess
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value)) OnPropertyChanged(nameof(CanStartStreamBoost));
        }
    }

    public GameSessionSnapshot GameSession { get => field; set => SetProperty(ref field, value); } = new();
    public GameSessionLiveMetrics GameSessionMetrics { get => field; set => SetProperty(ref field, value); } = new();
    public StutterReport? StutterReport { get => field; set => SetProperty(ref field, value); }
    public GameSessionProfile? ActiveGameProfile { get => field; set => SetProperty(ref field, value); }
    public SavedGameProfile? SavedGameProfile { get => field; set => SetProperty(ref field, value); }
    public BulkObservableCollection<GameFocusModeOption> FocusModes { get; } = new();
    public GameFocusModeOption SelectedFocusMode { get => field; set => SetProperty(ref field, value); } = GameFocusModeOption.Resolve(GameFocusMode.Balanced);
    public string MatchPhaseText { get => field; set => SetProperty(ref field, value); } = "";
    public string LiveAdaptiveStatus { get => field; set => SetProperty(ref field, value); } = "";
    public string LiveAdaptiveTelemetry { get => field; set => SetProperty(ref field, value); } = "";
    public bool GameCoreArmed { get => field; set => SetProperty(ref field, value); }
    public bool GameCoreSessionActive { get => field; set => SetProperty(ref field, value); }
    public bool GameCoreInterventionActive { get => field; set => SetProperty(ref field, value); }
    public string GameCoreLimitText { get => field; set => SetProperty(ref field, value); } = "";
    public bool StutterHuntActive { get => field; set => SetProperty(ref field, value); }
    public int StutterLiveCount { get => field; set => SetProperty(ref field, value); }
    public BulkObservableCollection<StutterEvent> StutterEvents { get; } = new();
    public bool DiscordStreamingOptimizationActive { get => field; set => SetProperty(ref field, value); }
    public DiscordOptimizationState Discord { get; } = new();

    // Network.
    public NetworkConnectionSnapshot Network { get => field; set => SetProperty(ref field, value); } = new();
    public VpnConnectionSnapshot? Vpn { get => field; set => SetProperty(ref field, value); }
    public PingStatistics BaselineLatency { get => field; set => SetProperty(ref field, value); } = new();
    public PingStatistics GatewayLatency { get => field; set => SetProperty(ref field, value); } = new();
    public RealtimeLatencySnapshot LiveLatency { get => field; set => SetProperty(ref field, value); } = new();
    public LatencyDiagnosis? LatencyDiagnosis { get => field; set => SetProperty(ref field, value); }
    public PathMtuResult? PathMtu { get => field; set => SetProperty(ref field, value); }
    public BulkObservableCollection<FortniteRegionResult> FortniteRegions { get; } = new();
    public FortniteRegionResult? BestRegion { get => field; set => SetProperty(ref field, value); }
    public bool LatencyScanCompleted { get => field; set => SetProperty(ref field, value); }
    public string LatencyLastUpdated { get => field; set => SetProperty(ref field, value); } = "";
    public InternetTestResult? LastInternetTest { get => field; set => SetProperty(ref field, value); }
    public NetworkGuardReport? NetworkGuardReport { get => field; set => SetProperty(ref field, value); }
    public GameRouteSnapshot GameRoute { get => field; set => SetProperty(ref field, value); } = new();
    public AccessCheck? AccessCheck { get => field; set => SetProperty(ref field, value); }
    public BulkObservableCollection<DpiStrategyOption> DpiStrategies { get; } = new();
    public DpiStrategyOption? SelectedDpiStrategy { get => field; set => SetProperty(ref field, value); }
    public DpiBypassSnapshot DpiBypass { get => field; set => SetProperty(ref field, value); } = new();
    public TelegramProxySnapshot TelegramProxy { get => field; set => SetProperty(ref field, value); } = new();

    // Stream mode.
    public BulkObservableCollection<StreamProcessCandidate> ObsCandidates { get; } = new();

    public StreamProcessCandidate? SelectedObsProcess
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value)) OnPropertyChanged(nameof(CanStartStreamBoost));
        }
    }

    /// <summary>Stream mode needs both a streaming app and a game picked.</summary>
    public bool CanStartStreamBoost => SelectedObsProcess is not null && SelectedGameProcess is not null;

    public BulkObservableCollection<StreamBalanceOption> StreamBalanceModes { get; } = new();
    public StreamBalanceOption SelectedStreamBalance { get => field; set => SetProperty(ref field, value); } = StreamBalanceOption.Resolve(StreamBalanceMode.Balanced);
    public StreamBoostState StreamBoost { get => field; set => SetProperty(ref field, value); } = new();
    public StreamLiveMetrics StreamMetrics { get => field; set => SetProperty(ref field, value); } = new();
    public StreamHealthReport StreamHealth { get => field; set => SetProperty(ref field, value); } = StreamHealthReport.Unknown;
    public BulkObservableCollection<StreamFinding> StreamFindings { get; } = new();
    public StreamPipelineReport StreamPipeline { get => field; set => SetProperty(ref field, value); } = StreamPipelineReport.Unknown;
    public BulkObservableCollection<StreamStageReading> StreamStages { get; } = new();

    // Proof Engine.
    public ProofEngineState ProofState { get => field; set => SetProperty(ref field, value); } = new();
    public ProofRun? ProofBaseline { get => field; set => SetProperty(ref field, value); }
    public ProofRun? ProofAfter { get => field; set => SetProperty(ref field, value); }
    public ProofComparison ProofComparison { get => field; set => SetProperty(ref field, value); } = new();
    public BulkObservableCollection<ProofDelta> ProofDeltas { get; } = new();
    public BulkObservableCollection<ProofRun> ProofHistory { get; } = new();
    public ProofNoiseFloor? ProofNoise { get => field; set => SetProperty(ref field, value); }
    public bool ProofSourceReady { get => field; set => SetProperty(ref field, value); }
    public string ProofSourceText { get => field; set => SetProperty(ref field, value); } = "";
    public bool ProofAutomationActive { get => field; set => SetProperty(ref field, value); }
    public double ProofAutomationProgress { get => field; set => SetProperty(ref field, value); }
    public string ProofAutomationStatusText { get => field; set => SetProperty(ref field, value); } = "";
    public ProofTelemetryPayload? ProofTelemetryPayload { get => field; set => SetProperty(ref field, value); }
    public string ProofTelemetryPreviewText { get => field; set => SetProperty(ref field, value); } = "";
    public string ProofTelemetryStatusText { get => field; set => SetProperty(ref field, value); } = "";

    /// <summary>The tier and everything derived from it, after a licence change.</summary>
    public void NotifyAccessState()
    {
        OnPropertyChanged(nameof(AccessTier));
        OnPropertyChanged(nameof(IsPremiumUnlocked));
        OnPropertyChanged(nameof(HasPlusAccess));
        OnPropertyChanged(nameof(AccessTierText));
    }

    /// <summary>Settings is a plain object, so bindings re-read it when told.</summary>
    public void NotifySettingsChanged() => OnPropertyChanged(nameof(Settings));

    public void NotifyExperienceSummary() => OnPropertyChanged(nameof(OptimizationExperience));

    public void NotifyStreamFindings() => OnPropertyChanged(nameof(StreamFindings));

    public void RefreshBackupCount() => OnPropertyChanged(nameof(BackupCount));

    /// <summary>The hunter's events, newest first.</summary>
    public void ShowStutterEvents(IEnumerable<StutterEvent> events) => StutterEvents.Reset(events.Reverse());

    /// <summary>The automation switches live in Settings and depend on the tier.</summary>
    public void RefreshAutomationState()
    {
        NotifySettingsChanged();
        OnPropertyChanged(nameof(IsPremiumUnlocked));
        OnPropertyChanged(nameof(ProofAutomationStatusText));
    }
}
