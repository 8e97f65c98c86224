/*
 * Builds the application's whole service graph at startup and settles the saved settings into a
 * consistent in-memory state. Initialize creates the paths and log first, then loads settings,
 * then constructs each service after the ones it is handed. Along the way it wires GameRoute,
 * GameWatcher and AppState change events. It picks the saved analyzer, plugin, DPI strategy and
 * profile, falling back when a saved id is unknown, and runs the numbered ProfilePolicyRevision
 * migrations. The remaining methods re-check the license tier and stop Premium-only automations
 * after a downgrade, flush queued proof telemetry, and run the free optimization by temporarily
 * narrowing the plan selection.
 */
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Platform;
using AlveRex.Plugins;
using AlveRex.Plugins.Abstractions;
using AlveRex.Plugins.Fortnite;
using System.Windows;

namespace AlveRex.Services
{
    public sealed partial class AppServices
    {
        public void Initialize()
        {
            // Directories must exist before the log starts and before AppPaths.Root is handed to
            // the cloud bridge, so these two calls stay first.
            AppPaths.EnsureCreated();
            Log.Initialize();
            StartUiWatchdog();
            Cloud = new MelbeVelCloudBridge("8.2.2", AppPaths.Root);
            License = new LicenseService(Log, Cloud);
            Updates = new UpdateService(Log, Cloud);
            MicroMacro = new MicroMacroService();
            Settings = new SettingsService(Log);
            State.Settings = Settings.Load();
            // Copies the saved flag into a static on the bridge, so it can only be read after
            // settings are loaded.
            MelbeVelCloudBridge.ProPageSeen = State.Settings.ProPageSeen;
            // Any stored consent version other than 1 turns telemetry off and resets the version
            // to 0, and the reset is saved at once. For example, version 0 with TelemetryEnabled
            // true is stored as false and 0, so ProofTelemetryConsentGranted stays false until
            // consent is given again.
            if (State.Settings.ProofTelemetryConsentVersion != 1)
            {
                State.Settings.TelemetryEnabled = false;
                State.Settings.ProofTelemetryConsentVersion = 0;
                Settings.Save(State.Settings);
            }
            Localization = new LocalizationService();
            Localization.SetLanguage(State.Settings.Language);
            Community = new CommunityService(Log, Cloud);
            // Only a startup copy of the license tier; RefreshAccessState updates it later and
            // reacts to a Premium downgrade.
            State.AccessTier = License.CurrentTier;
            // Forced off on every start whatever was saved; it reaches disk only with the next
            // save.
            State.Settings.ConfirmBeforeApply = false;
            ThemeManager.Apply(State.Settings.ThemeId);
            State.Settings.SelectedProfileId = NormalizeProfileId(State.Settings.SelectedProfileId);
            // A stored "fortnite" plugin id, in any letter case, is rewritten to "universal", so
            // the plugin lookup further down never lands on the second registered plugin through a
            // saved id.
            if (State.Settings.SelectedGamePluginId.Equals("fortnite", StringComparison.OrdinalIgnoreCase)) State.Settings.SelectedGamePluginId = "universal";
            Profiles = new FortniteProfileCatalog(Log);
            DeviceAnalyzers = new DeviceAnalyzerRegistry([new HardwareAnalyzer(Log)]);
            // The saved analyzer id is matched ignoring case; when it matches nothing, the
            // analyzer registered as "windows-cim" is used instead.
            Hardware = DeviceAnalyzers.All.FirstOrDefault(analyzer => analyzer.Id.Equals(State.Settings.SelectedDeviceAnalyzerId, StringComparison.OrdinalIgnoreCase))
                       ?? DeviceAnalyzers.GetRequired("windows-cim");
            Startup = new StartupAnalyzer(Log);
            StartupManagement = new StartupManagementService(Log);
            Backups = new BackupService(Log);
            PowerPlan = new PowerPlanService(Log);
            StorageInsight = new StorageInsightService(Log);
            SystemMetrics = new SystemMetricsService(Log, PowerPlan, StorageInsight);
            Fortnite = new FortniteConfigService(Log);
            Registry = new RegistryService(Log);
            GameCatalog = new GameCatalogService(Log);
            Source2Config = new Source2ConfigService(Log);
            GameOptimization = new GameOptimizationService(Log, GameCatalog, Registry, Source2Config);
            Admin = new AdminService(Log);
            Extreme = new ExtremeOptimizationService(Log, Registry, Admin);
            Shell = new ShellService(Log);
            NetworkTuning = new NetworkTuningService(Log);
            // The three delegates are read at call time, not captured once. The game process is
            // offered only while a session is active, Premium needs both the unlock flag and a
            // Premium license tier, and the armed flag is the live _extremeArmed field.
            Pro = new ProOptimizationService(Log, Registry, PowerPlan, NetworkTuning, Extreme, Admin,
                () => State.GameSession.Active ? State.SelectedGameProcess : null,
                () => State.IsPremiumUnlocked && License.CurrentTier == AccessTier.Premium,
                () => _extremeArmed);
            NetworkDiagnostics = new NetworkDiagnosticsService(Log, NetworkTuning);
            GameRoute = new GameRouteService(Log, NetworkDiagnostics, Admin, () => State.IsPremiumUnlocked);
            GameRoute.Changed += snapshot =>
            {
                // Changed may be raised off the UI thread, so the assignment is queued to the
                // dispatcher with BeginInvoke. When there is no Application or the caller already
                // has access, the snapshot is assigned directly.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is not null && !dispatcher.CheckAccess())
                    dispatcher.BeginInvoke(() => State.GameRoute = snapshot);
                else
                    State.GameRoute = snapshot;
            };
            InternetTest = new InternetTestService(Log);
            FortniteInstall = new FortniteInstallService(Log);
            GpuOptimization = new GpuOptimizationService(Log, Registry, FortniteInstall);
            InputLatency = new InputLatencyService(Log);
            WindowsPerformance = new WindowsPerformanceService(Log);
            SafeCleanup = new SafeCleanupService(Log);
            DeepClean = new DeepCleanService(Log, GameCatalog);
            GameDiscovery = new GameDiscoveryService(Log);
            SessionSystemBoost = new SessionSystemBoostService(Log, Registry, PowerPlan);
            StreamBoost = new StreamBoostService(Log, Registry);
            StreamHealth = new StreamHealthService(Log);
            ObsInsight = new ObsInsightService(Log);
            StreamPipeline = new StreamPipelineService(ObsInsight);
            FrameTiming = new FrameTimingSource(Log, Admin);
            Source2GameState = new Source2GameStateService(Log);
            // Started right after construction and before the smoke-test check, so it also runs in
            // smoke tests.
            Source2GameState.Start();
            FortniteMatchState = new FortniteMatchStateService(Log);
            ProofStorage = new ProofStorageService(Log);
            Chronicle = new ChronicleService(Log);
            InputLag = new InputLagService(Log);
            // DescribeRunScene is set as the scene provider through the initializer, right after
            // construction.
            Proof = new ProofEngineService(Log, FrameTiming, NetworkDiagnostics, ProofStorage, GameOptimization) { SceneProvider = DescribeRunScene };
            ProofTelemetry = new ProofTelemetryService(Log, Cloud);
            ProofAutomation = new ProofAutomationService(Log);
            GameProfiles = new GameProfileService(Log);
            GameSessionRecovery = new GameSessionRecoveryService(Log);
            GameSession = new GameSessionService(Log, Admin, NetworkDiagnostics, SessionSystemBoost, GameSessionRecovery);
            StabilityGuard = new StabilityGuardService(Log);
            BoostLearning = new BoostLearningService(Log);
            BoostOverhead = new BoostOverheadService(Log);
            StutterHunter = new StutterHunterService(Log);
            NetworkGuard = new NetworkGuardService(Log);
            SmartCore = new SmartCoreService(Log, StabilityGuard, BoostLearning, Registry, PowerPlan, Admin, StutterHunter);
            GameWatcher = new GameWatcherService(Log, GameDiscovery, () => State.GameSession.Active);
            WindowsAutoStart = new WindowsAutoStartService(Log);
            GameWatcher.GameDetected += OnGameDetectedAsync;
            // The gate is computed once here and then recomputed whenever the premium-unlock or
            // access-tier property changes.
            RefreshPromptOptimizationGate();
            State.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(AppState.IsPremiumUnlocked) or nameof(AppState.AccessTier))
                    RefreshPromptOptimizationGate();
            };
            DpiBypass = new DpiBypassService(Log, Admin);
            AccessProbe = new AccessProbeService(Log);
            TelegramProxy = new TelegramProxyService(Log);
            InitialState = new InitialStateService(Log, PowerPlan, Registry, InputLatency, WindowsPerformance, NetworkTuning, NetworkDiagnostics, GameOptimization, Admin);
            GamePlugins = new GamePluginRegistry([new UniversalOptimizerPlugin(Profiles, NetworkTuning, NetworkDiagnostics, Admin, WindowsPerformance, InputLatency, SafeCleanup, GameOptimization), new FortniteOptimizerPlugin(Profiles, Fortnite, NetworkTuning, NetworkDiagnostics, Admin, WindowsPerformance, InputLatency, GpuOptimization, SafeCleanup)]);
            // The saved plugin id is matched ignoring case, with "universal" as the fallback.
            ActiveGamePlugin = GamePlugins.All.FirstOrDefault(plugin => plugin.Id.Equals(State.Settings.SelectedGamePluginId, StringComparison.OrdinalIgnoreCase)) ?? GamePlugins.GetRequired("universal");
            // The engine is bound to the plugin chosen above when it is constructed.
            Optimizer = new OptimizationEngine(Log, Backups, PowerPlan, Registry, ActiveGamePlugin);
            ReplaceCollection(State.DpiStrategies, DpiBypass.Strategies);
            // Selection order: the saved id, then the first recommended strategy, then the first
            // strategy. It is null only when the list is empty.
            State.SelectedDpiStrategy = State.DpiStrategies.FirstOrDefault(item => item.Id.Equals(State.Settings.SelectedDpiStrategyId, StringComparison.OrdinalIgnoreCase))
                ?? State.DpiStrategies.FirstOrDefault(item => item.Recommended)
                ?? State.DpiStrategies.FirstOrDefault();
            RefreshConnectivityStatus();
            RestoreLinkMeasurement();
            ReplaceCollection(State.FocusModes, GameFocusModeOption.Defaults);
            State.SelectedFocusMode = GameFocusModeOption.Resolve(State.Settings.GameFocusMode);
            ReplaceCollection(State.StreamBalanceModes, StreamBalanceOption.Defaults);
            State.SelectedStreamBalance = StreamBalanceOption.Resolve(State.Settings.StreamBalanceMode);
            ReplaceCollection(State.Profiles, ActiveGamePlugin.LoadProfiles(State.Hardware));
            // The final First() needs at least one profile; an empty list from the plugin throws
            // InvalidOperationException.
            State.SelectedProfile = State.Profiles.FirstOrDefault(profile => profile.Id.Equals(State.Settings.SelectedProfileId, StringComparison.OrdinalIgnoreCase)) ?? State.Profiles.FirstOrDefault(profile => profile.Recommended) ?? State.Profiles.First();
            // Each migration block runs only while the stored revision is below its number and
            // then raises the revision to that number. A revision of 0 runs all ten blocks in
            // order, and a revision of 4 runs blocks 5 through 10.
            if (State.Settings.ProfilePolicyRevision < 1)
            {
                ProfilePolicyService.ApplyDefaults(State.Settings, ProfilePolicyService.Resolve(State.SelectedProfile));
                State.Settings.ProfilePolicyRevision = 1;
            }
            if (State.Settings.ProfilePolicyRevision < 2)
            {
                // Revision 2 only advances the number.
                State.Settings.ProfilePolicyRevision = 2;
            }
            if (State.Settings.ProfilePolicyRevision < 3)
            {
                var migratedProfilePolicy = ProfilePolicyService.Resolve(State.SelectedProfile);
                // High QoS is enabled only when the resolved policy's profile id is one of these
                // three; every other profile turns it off.
                State.Settings.EnableGameHighQos = migratedProfilePolicy.ProfileId is "maximum-fps" or "competitive" or "competitive-vrr";
                State.Settings.ProfilePolicyRevision = 3;
            }
            if (State.Settings.ProfilePolicyRevision < 4)
            {
                var migratedProfilePolicy = ProfilePolicyService.Resolve(State.SelectedProfile);
                State.Settings.EnableChecksumOffloadAction = true;
                // Checksum offload is switched on for every profile, while interrupt moderation
                // follows the same three-profile rule as QoS.
                State.Settings.EnableInterruptModerationAction = migratedProfilePolicy.ProfileId is "maximum-fps" or "competitive" or "competitive-vrr";
                State.Settings.ProfilePolicyRevision = 4;
            }
            if (State.Settings.ProfilePolicyRevision < 5)
            {
                // Only maximum-fps gets the Max focus mode. Every other profile, including
                // a null selection, gets Balanced. The option is resolved again so the UI matches.
                State.Settings.GameFocusMode = State.SelectedProfile?.Id == "maximum-fps" ? GameFocusMode.Max : GameFocusMode.Balanced;
                State.Settings.EnableGameMemoryPriority = true;
                State.Settings.EnableBackgroundMemoryPriority = true;
                State.Settings.AutoCheckUpdates = true;
                State.Settings.ProfilePolicyRevision = 5;
                State.SelectedFocusMode = GameFocusModeOption.Resolve(State.Settings.GameFocusMode);
            }
            if (State.Settings.ProfilePolicyRevision < 6)
            {
                // Re-applies both memory-priority flags for settings that had already reached
                // revision 5.
                State.Settings.EnableGameMemoryPriority = true;
                State.Settings.EnableBackgroundMemoryPriority = true;
                State.Settings.ProfilePolicyRevision = 6;
                State.SelectedFocusMode = GameFocusModeOption.Resolve(State.Settings.GameFocusMode);
            }
            if (State.Settings.ProfilePolicyRevision < 7)
            {
                State.Settings.ExtremeHonorGameTimerResolution = true;
                State.Settings.ExtremePreferFastCpuSets = true;
                State.Settings.ExtremeAggressiveBackgroundControl = true;
                State.Settings.ProfilePolicyRevision = 7;
            }
            if (State.Settings.ProfilePolicyRevision < 8)
            {
                // Revision 8 switches off all four network-driver actions, including those enabled
                // by revision 4. It also removes every selected action id that
                // IsNetworkDriverAction matches.
                State.Settings.EnableRssAction = false;
                State.Settings.EnableChecksumOffloadAction = false;
                State.Settings.EnableInterruptModerationAction = false;
                State.Settings.EnableNetworkPowerLatencyAction = false;
                State.Settings.SelectedOptimizationActionIds.RemoveAll(IsNetworkDriverAction);
                State.Settings.ProfilePolicyRevision = 8;
                // Any settings that ran an earlier block also run this one, so this save persists
                // the unsaved changes from revisions 1 to 7 as well.
                Settings.Save(State.Settings);
            }
            if (State.Settings.ProfilePolicyRevision < 9)
            {
                State.Settings.EnableSafeCleanupAction = true;
                State.Settings.ProfilePolicyRevision = 9;
                Settings.Save(State.Settings);
            }
            if (State.Settings.ProfilePolicyRevision < 10)
            {
                // Caps the cooldown at 24 hours: 48 becomes 24, and 12 is left as it is.
                if (State.Settings.AutomaticProofCooldownHours > 24) State.Settings.AutomaticProofCooldownHours = 24;
                State.Settings.ProfilePolicyRevision = 10;
                Settings.Save(State.Settings);
            }
            ReplaceCollection(State.FilteredGames, GameCatalog.Entries);
            // A blank saved id and an id not found in the catalog both leave no game selected; the
            // optimization service gets the same value.
            State.SelectedCatalogGame = string.IsNullOrWhiteSpace(State.Settings.SelectedGameId) ? null : GameCatalog.Entries.FirstOrDefault(game => game.Id.Equals(State.Settings.SelectedGameId, StringComparison.OrdinalIgnoreCase));
            GameOptimization.SelectedGame = State.SelectedCatalogGame;
            // Smoke tests skip the timer-policy read, the system-feature read and startup
            // recovery, and leave the timer value null.
            if (App.IsSmokeTest)
            {
                State.TimerPolicyValue = null;
            }
            else
            {
                RefreshTimerPolicy();
                RefreshSystemFeatureState();
                // The task is stored rather than awaited; until recovery sets
                // _startupRecoveryFinished, RefreshAccessState skips autopilot cancellation and
                // watcher refresh.
                _startupRecoveryTask = RecoverAutomaticStartupAsync();
            }
            RefreshPlan();
            RefreshBackups();
            State.InitialStateStatus = InitialState.StatusText;
            State.UpdateStatusText = State.Settings.AutoCheckUpdates ? Lang.T("Автоматическая проверка включена", "Automatic checking is on") : Lang.T("Автоматическая проверка выключена", "Automatic checking is off");
            RefreshProofAutopilotStatus();
            State.ProofTelemetryStatusText = ProofTelemetryConsentGranted
                ? Lang.T("Анонимная отправка включена. Передаваемый JSON всегда виден в Proof Engine.", "Anonymous sending is on. The exact JSON is always visible in Proof Engine.")
                : Lang.T("Отправка выключена. Результаты остаются только на этом ПК.", "Sending is off. Results stay on this PC.");
            State.StatusMessage = Lang.T("Готово", "Ready");
            // Runs as a discarded task only outside smoke tests and with consent;
            // FlushProofTelemetryQueueAsync catches its own exceptions.
            if (!App.IsSmokeTest && ProofTelemetryConsentGranted) _ = FlushProofTelemetryQueueAsync();
        }

        /// <summary>
        /// Both the enabled flag and consent version 1 are required, so the reset done at startup
        /// keeps sending off.
        /// </summary>
        private bool ProofTelemetryConsentGranted => State.Settings.TelemetryEnabled && State.Settings.ProofTelemetryConsentVersion == 1;

        private async Task FlushProofTelemetryQueueAsync()
        {
            try
            {
                // A null result leaves the status text unchanged; on an exception only the message
                // is logged as a warning, and the status text is also left as it was.
                var result = await ProofTelemetry.FlushPendingAsync();
                if (result is not null) State.ProofTelemetryStatusText = result.Message;
            }
            catch (Exception exception)
            {
                Log.Warning("Фоновая отправка очереди Proof Engine не выполнена", exception.Message);
            }
        }
        public async Task RefreshCommunityAsync(CancellationToken cancellationToken = default)
        {
            // Replaces the whole overview with the service's result, passing the cancellation
            // token through.
            State.Community = await Community.GetOverviewAsync(cancellationToken);
        }
        public void RefreshAccessState()
        {
            // The previous tier and the armed flag are captured before the tier is updated, since
            // a downgrade can only be detected by comparing against them.
            var previousTier = State.AccessTier;
            var gameCoreWasArmed = State.GameCoreArmed;
            State.AccessTier = License.CurrentTier;
            if (previousTier == AccessTier.Premium && State.AccessTier != AccessTier.Premium)
                _ = StopPremiumAutomationsAsync(gameCoreWasArmed);
            // Before startup recovery finishes, only the notification, preview and autopilot
            // status are refreshed.
            if (_startupRecoveryFinished)
            {
                if (!State.IsPremiumUnlocked) CancelProofAutopilot();
                RefreshGameWatcher();
            }
            State.NotifyAccessState();
            RefreshGameProfilePreview();
            RefreshProofAutopilotStatus();
        }

        private async Task StopPremiumAutomationsAsync(bool stopGameCore)
        {
            // Autopilot and Network Guard stop first, and the guard keeps its report.
            CancelProofAutopilot();
            StopNetworkGuard(keepReport: true);
            // An armed Gamecore X is disarmed even with no session running, so the game watcher
            // starts no more of its sessions without Premium.
            if (stopGameCore) DisarmGameCore();
            // Failures stopping the route or an extreme session are ignored, so the remaining
            // steps still run.
            try { await GameRoute.StopAsync(); } catch { }
            if (_extremeArmed)
            {
                try { await StopExtremeSessionAsync(); } catch { }
            }
            else if (stopGameCore && State.GameSession.Active && !State.IsBusy)
            {
                await StopGameSessionAsync();
            }
        }

        /// <summary>
        /// True only for ids listed in FreeOptimizationIds.
        /// </summary>
        public bool IsFreeOptimizationAction(string id) => FreeOptimizationIds.Contains(id);

        public async Task<OptimizationRunResult> ApplyFreeOptimizationAsync(CancellationToken cancellationToken = default)
        {
            // While Proof Engine is verifying, nothing is applied, and a failure result with zero
            // counts is returned.
            if (_automaticProofCycleActive || Proof.IsRunning)
                return new OptimizationRunResult(false, Lang.T("Дождитесь завершения проверки Proof Engine.", "Wait for Proof Engine verification to finish."), null, 0, 0);

            if (State.HasPlusAccess)
                return await ApplySelectedCoreAsync(cancellationToken);

            if (!State.ScanCompleted)
                await ScanAsync(cancellationToken);

            // The selection is snapshotted by id, ignoring case, after any scan, so plan ids must
            // be unique ignoring case or ToDictionary throws.
            var previous = State.OptimizationPlan.ToDictionary(item => item.Id, item => item.IsSelected, StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only actions that are free, need no elevation and are rated Safe stay selected
                // for this run.
                foreach (var item in State.OptimizationPlan)
                    item.IsSelected = FreeOptimizationIds.Contains(item.Id)
                                      && !item.RequiresElevation
                                      && item.Safety == OptimizationSafety.Safe;
                return await ApplySelectedCoreAsync(cancellationToken);
            }
            finally
            {
                // Runs even when applying throws or is cancelled. Items in the snapshot get their
                // earlier choice back, while items added since keep the narrowed value. For
                // example, an unselected free item A and a selected paid item B are applied as A
                // only, and afterwards A is off and B is on again.
                foreach (var item in State.OptimizationPlan)
                {
                    if (previous.TryGetValue(item.Id, out var wasSelected))
                        item.IsSelected = wasSelected;
                }
                // The count is recomputed from the restored selection, so the UI shows the user's
                // choices rather than the narrowed set.
                State.RecommendedActionCount = State.OptimizationPlan.Count(item => item.IsSelected);
                State.NotifyAccessState();
            }
        }
    }
}
