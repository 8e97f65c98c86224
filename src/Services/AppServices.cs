/*
 * Holds the state flags behind the app's automatic behaviour and exposes every service it wires
 * together as a property. At startup, recovery runs four independent steps: the interrupted
 * session, the game route, held services and Smart Core. Any failure, or a recovery journal that
 * is still unresolved, pauses automation. Automatic game detection runs on the UI dispatcher and
 * waits for that recovery to finish. It then backs off while recovery has failed, a session is
 * active, the app is busy or a proof run is underway. If it proceeds, it may start the route beta
 * and then a game session by process id, while automatic verification limits proof cycles to one
 * attempt every 15 minutes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Optimization.Boost;
using AlveRex.Plugins;
using AlveRex.Plugins.Abstractions;
using AlveRex.Plugins.Fortnite;
using AlveRex.ViewModels;
using Microsoft.Win32;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    /// <summary>
    /// Set when startup recovery throws or leaves unresolved journal entries; detection,
    /// verification and preparation all check it before making automatic changes.
    /// </summary>
    private bool _startupRecoveryFailed;
    /// <summary>
    /// Set in the finally block, so it becomes true whether recovery succeeded or failed.
    /// </summary>
    private bool _startupRecoveryFinished;
    private bool _automaticProofCanAdapt;
    /// <summary>
    /// Earliest time another automatic proof cycle may start; ContinueAutomaticVerification moves
    /// it 15 minutes ahead whenever it launches one.
    /// </summary>
    private DateTimeOffset _nextAutomaticProofAttemptUtc;
    private ProofOptimizationContext? _automaticProofContext;
    private Func<ProofOptimizationContext?>? _automaticProofContextProvider;
    private const string TimerRegistryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string TimerValueName = "GlobalTimerResolutionRequests";
    private const string GameModeRegistryPath = @"Software\Microsoft\GameBar";
    private const string GameModeValueName = "AutoGameModeEnabled";
    private CancellationTokenSource? _proofCts;
    private CancellationTokenSource? _automaticProofCts;
    private bool _automaticProofCycleActive;
    private AppSettings? _activeGameSessionSettings;
    private bool _extremeArmed;
    private TaskCompletionSource? _gameCoreStarting;
    private bool _gameCoreClosing;
    private (double Fps, bool VSync) _gameCoreFrameCap;
    private BoostRunContext? _promptContext;
    private PromptOptimizationPlan? _preparedPrompt;
    private bool _promptRestoreRequested;

    public MicroMacroService MicroMacro { get; private set; }
    public SettingsService Settings { get; private set; }
    public LocalizationService Localization { get; private set; }
    public MelbeVelCloudBridge Cloud { get; private set; }
    public CommunityService Community { get; private set; }
    public LicenseService License { get; private set; }
    public UpdateService Updates { get; private set; }
    public FortniteProfileCatalog Profiles { get; private set; }
    public DeviceAnalyzerRegistry DeviceAnalyzers { get; private set; }
    public IDeviceAnalyzer Hardware { get; private set; }
    public StartupAnalyzer Startup { get; private set; }
    public StartupManagementService StartupManagement { get; private set; }
    public BackupService Backups { get; private set; }
    public PowerPlanService PowerPlan { get; private set; }
    public StorageInsightService StorageInsight { get; private set; }
    public SystemMetricsService SystemMetrics { get; private set; }
    public FortniteConfigService Fortnite { get; private set; }
    public RegistryService Registry { get; private set; }
    public AdminService Admin { get; private set; }
    public ExtremeOptimizationService Extreme { get; private set; }
    public ProOptimizationService Pro { get; private set; }
    public ShellService Shell { get; private set; }
    public NetworkTuningService NetworkTuning { get; private set; }
    public NetworkDiagnosticsService NetworkDiagnostics { get; private set; }
    public GameRouteService GameRoute { get; private set; }
    public InternetTestService InternetTest { get; private set; }
    public FortniteInstallService FortniteInstall { get; private set; }
    public GpuOptimizationService GpuOptimization { get; private set; }
    public InputLatencyService InputLatency { get; private set; }
    public WindowsPerformanceService WindowsPerformance { get; private set; }
    public SafeCleanupService SafeCleanup { get; private set; }
    public DeepCleanService DeepClean { get; private set; }
    public GameCatalogService GameCatalog { get; private set; }
    public Source2ConfigService Source2Config { get; private set; }
    public GameOptimizationService GameOptimization { get; private set; }
    public GameDiscoveryService GameDiscovery { get; private set; }
    public GameWatcherService GameWatcher { get; private set; }
    public GameSessionRecoveryService GameSessionRecovery { get; private set; }
    public SessionSystemBoostService SessionSystemBoost { get; private set; }
    public StreamBoostService StreamBoost { get; private set; }
    public StreamHealthService StreamHealth { get; private set; }
    public ObsInsightService ObsInsight { get; private set; }
    public StreamPipelineService StreamPipeline { get; private set; }
    public FrameTimingSource FrameTiming { get; private set; }
    public Source2GameStateService Source2GameState { get; private set; }
    public FortniteMatchStateService FortniteMatchState { get; private set; }
    public ProofStorageService ProofStorage { get; private set; }
    public ChronicleService Chronicle { get; private set; }
    public InputLagService InputLag { get; private set; }
    public ProofEngineService Proof { get; private set; }
    public ProofTelemetryService ProofTelemetry { get; private set; }
    public ProofAutomationService ProofAutomation { get; private set; }
    public GameProfileService GameProfiles { get; private set; }
    public GameSessionService GameSession { get; private set; }
    public StabilityGuardService StabilityGuard { get; private set; }
    public BoostLearningService BoostLearning { get; private set; }
    public BoostOverheadService BoostOverhead { get; private set; }
    public SmartCoreService SmartCore { get; private set; }
    public StutterHunterService StutterHunter { get; private set; }
    public NetworkGuardService NetworkGuard { get; private set; }
    public DpiBypassService DpiBypass { get; private set; }
    public AccessProbeService AccessProbe { get; private set; }
    public TelegramProxyService TelegramProxy { get; private set; }
    public InitialStateService InitialState { get; private set; }
    public GamePluginRegistry GamePlugins { get; private set; }
    public IGameOptimizerPlugin ActiveGamePlugin { get; private set; }
    public OptimizationEngine Optimizer { get; private set; }

    /// <summary>
    /// Runs each recovery step even if an earlier one fails, then turns any collected error into
    /// the paused state instead of letting it escape.
    /// </summary>
    private async Task RecoverAutomaticStartupAsync()
    {
        try
        {
            // Errors are collected rather than thrown at once, so a failed session recovery still
            // lets the route, services and Smart Core recover.
            var recoveryErrors = new List<Exception>();
            try
            {
                await RecoverInterruptedSessionAsync();
            }
            catch (Exception sessionRecoveryError)
            {
                recoveryErrors.Add(sessionRecoveryError);
            }
            try
            {
                await GameRoute.RecoverAfterCrashAsync();
            }
            catch (Exception routeRecoveryError)
            {
                recoveryErrors.Add(routeRecoveryError);
            }
            try
            {
                var heldRestored = await Pro.RestoreHeldServicesAsync();
                // This call reports failure through its result rather than an exception, so a
                // false result is turned into an error here to count as a failure.
                if (!heldRestored)
                    recoveryErrors.Add(new InvalidOperationException("Held services recovery did not complete"));
            }
            catch (Exception servicesRecoveryError)
            {
                recoveryErrors.Add(servicesRecoveryError);
            }
            try
            {
                await SmartCore.RecoverAsync(State.Hardware, State.Settings);
            }
            catch (Exception smartCleanupError)
            {
                recoveryErrors.Add(smartCleanupError);
            }
            // Throwing here sends every collected error to the outer catch as one
            // AggregateException, which logs them and sets the failed flag.
            if (recoveryErrors.Count > 0) throw new AggregateException(recoveryErrors);
            // Even when every step returned normally, changes still listed in the stability
            // journal make recovery count as failed.
            if (StabilityGuard.HasUnresolvedRecovery) throw new InvalidOperationException("Recovery journal still contains unresolved changes");
        }
        catch (Exception error)
        {
            _startupRecoveryFailed = true;
            Log.Error("Automatic recovery did not complete; automatic changes are paused", error);
            State.StatusMessage = Lang.T("Сначала завершите восстановление — автоматика приостановлена.", "Complete recovery first — automatic changes are paused.");
        }
        finally
        {
            _startupRecoveryFinished = true;
            // The watcher is refreshed only after a clean recovery; after a failure it stays as it
            // was, which keeps automation paused.
            if (!_startupRecoveryFailed) RefreshGameWatcher();
        }
    }

    /// <summary>
    /// Returns true when the candidate was set up or needs nothing more: nothing is enabled, it is
    /// hang-guarded, or elevation is needed. Returns false when the attempt was blocked or failed,
    /// which the warning below describes as a later retry.
    /// </summary>
    private async Task<bool> HandleAutomaticGameDetectionAsync(GameProcessCandidate candidate)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Calls from other threads are re-dispatched to the UI thread and the inner task is
        // unwrapped; with no Application.Current the work continues on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            return await dispatcher.InvokeAsync(() => HandleAutomaticGameDetectionAsync(candidate)).Task.Unwrap();

        // Waits for startup recovery so that no automatic change can run before the recovery flags
        // are final.
        await _startupRecoveryTask;
        if (_gameCoreClosing || _startupRecoveryFailed || StabilityGuard.HasUnresolvedRecovery) return false;
        if (State.GameSession.Active || State.IsBusy || _automaticProofCycleActive || Proof.IsRunning) return false;
        var canAutomateMatch = State.IsPremiumUnlocked
                               && SupportsMatchAwareAutopilot(candidate)
                               && ProofAutomation.ShouldRun(candidate, State.Settings);
        // Neither an armed Game Core, the auto-start setting nor match automation applies, so
        // there is nothing to do and the candidate is treated as handled.
        if (!State.GameCoreArmed && !State.Settings.AutoStartGameSession && !canAutomateMatch) return true;
        // A hang-guarded process is not set up again while it keeps the same process id.
        if (GameSession.HangGuardedProcessId == candidate.ProcessId) return true;
        // If the process id no longer yields a candidate, the attempt is reported as not done.
        if (GameDiscovery.TryCreateCandidate(candidate.ProcessId) is null) return false;
        try
        {
            // Route beta is tried only when Game Core is not armed, premium is unlocked, the beta
            // setting is on and the game id is supported.
            if (!State.GameCoreArmed && State.IsPremiumUnlocked
                                     && State.Settings.EnableGameRouteBeta
                                     && GameRouteService.IsSupportedGameId(candidate.GameId))
            {
                var sameRoute = State.GameRoute.GameName.Equals(candidate.DisplayName, StringComparison.OrdinalIgnoreCase);
                if (!sameRoute || !State.GameRoute.Active)
                {
                    // Do not hammer privileged helpers across the watcher's transient post-launch scans.
                    if (!sameRoute || DateTimeOffset.UtcNow - State.GameRoute.UpdatedUtc >= TimeSpan.FromSeconds(20))
                    {
                        var route = await GameRoute.StartAsync(candidate, State.Settings.GameRouteMode);
                        // The snapshot is stored even when the route failed, so the state reflects
                        // the direct fallback.
                        State.GameRoute = GameRoute.Snapshot;
                        if (!route.Success)
                            Log.Warning("Route Beta stayed DIRECT", route.Message);
                    }
                }
            }
            var start = await StartGameSessionByPidAsync(candidate.ProcessId);
            if (start.Success) { State.StatusMessage = start.Message; return true; }
            // Needing elevation is reported to the user but returns true, so it is not treated as
            // a failed attempt.
            if (start.RequiresElevation)
            {
                Log.Info("Automatic game setup needs elevation", candidate.DisplayName);
                State.StatusMessage = Lang.T("Для полной настройки запустите программу от администратора.", "Run the app as administrator for full setup.");
                return true;
            }
            return false;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception)
        {
            Log.Warning("Automatic game setup will be retried", exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds a key from the serialized settings plus the selected profile id, separated by a
    /// newline, then hashes it with SHA-256 into 64 uppercase hex characters. Any change to a
    /// setting or to the profile gives a different key, and a missing profile leaves only the
    /// trailing newline.
    /// </summary>
    private string LegacyOptimizationStateKey()
    {
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(State.Settings) + "\n" + State.SelectedProfile?.Id);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    }

    private void ContinueAutomaticVerification(GameProcessCandidate game)
    {
        // Runs a proof cycle only when Game Core is not armed and every automation gate holds.
        // Only a phase result of exactly true passes the match check, and the probe source must
        // report ready.
        if (!State.GameCoreArmed
            && (State.IsPremiumUnlocked && State.Settings.AutoApplyOptimizationPlan
                && SupportsMatchAwareAutopilot(game) && ProofAutomation.ShouldRun(game, State.Settings)
                && !_automaticProofCycleActive && !Proof.IsRunning && !State.IsBusy
                && !_startupRecoveryFailed && !StabilityGuard.HasUnresolvedRecovery
                && DateTimeOffset.UtcNow >= _nextAutomaticProofAttemptUtc
                && MatchPhaseFor(game) == true && Proof.ProbeSource().Ready))
        {
            // The next allowed time is set before the cycle starts, so calls within 15 minutes are
            // rejected even if this cycle fails early.
            _nextAutomaticProofAttemptUtc = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(15);
            // The task is discarded and runs without cancellation, so its outcome is not awaited
            // or observed here.
            _ = RunIncrementalAutomaticProofCycleAsync(game, CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns without any message when premium is locked or recovery is blocked. Otherwise it
    /// scans only if no scan has completed yet, then refreshes Smart Core with the same
    /// cancellation token.
    /// </summary>
    private async Task ApplyAutomaticPreparationAsync(CancellationToken cancellationToken)
    {
        if (!State.IsPremiumUnlocked || _startupRecoveryFailed || StabilityGuard.HasUnresolvedRecovery) return;
        if (!State.ScanCompleted) await ScanAsync(cancellationToken);
        await RefreshSmartCoreAsync(cancellationToken);
        State.StatusMessage = Lang.T("Smart Core готов: запустите игру — сессия и наблюдение включатся автоматически.", "Smart Core is ready: launch a game — the session and monitoring will start automatically.");
    }
}
