/*
 * Runs the game-session lifecycle, including Extreme mode, which changes system security features
 * before boosting, and the connectivity tools (DPI bypass, Telegram proxy, access checks). A start
 * puts a process into State, applies settings, starts GameSession, then SmartCore, the stutter
 * hunt and the network guard. Polling refreshes live state and, once the session snapshot turns
 * inactive, runs the same kind of teardown that StopGameSessionAsync runs explicitly. Teardown
 * steps go through RestoreSessionActionAsync so that one failing step does not skip the rest. Any
 * such failure sets _startupRecoveryFailed, which later replaces the status text. The connectivity
 * methods hold IsBusy around their work and re-read the DPI and proxy snapshots afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Optimization.Boost;
using System.Threading;
using System.Windows;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    /// <summary>
    /// Turns a PID into a candidate, makes it the selected game and hands off to
    /// StartGameSessionAsync. When the process can no longer be resolved, it returns a failure
    /// without changing State.
    /// </summary>
    public async Task<GameSessionStartResult> StartGameSessionByPidAsync(int processId, CancellationToken cancellationToken = default)
    {
        var candidate = GameDiscovery.TryCreateCandidate(processId);
        if (candidate is null)
            return new GameSessionStartResult(false, false, Lang.T("Игровой процесс больше не доступен.", "The game process is no longer available."));

        // Не перезаписываем список целиком: кандидат добавляется, только если его ещё нет.
        if (!State.GameCandidates.Any(item => item.ProcessId == processId))
            State.GameCandidates.Insert(0, candidate);

        // The selection has to be set before the call below, because that call receives no process
        // argument.
        State.SelectedGameProcess = candidate;
        return await StartGameSessionAsync(cancellationToken);
    }

    public Task<ExtremeStatus> GetExtremeStatusAsync(CancellationToken cancellationToken = default)
        => Extreme.GetStatusAsync(cancellationToken);

    /// <summary>
    /// The checks run in order, and the first one that fails decides the message. Only the
    /// missing-administrator case returns true as the second flag. After the checks, system changes
    /// come first, then a session with an Extreme copy of the settings, and only after that the
    /// boost layer and the monitors.
    /// </summary>
    public async Task<GameSessionStartResult> StartExtremeSessionAsync(CancellationToken cancellationToken = default)
    {
        if (GameCoreNeedsShutdown)
            return new GameSessionStartResult(false, false,
                Lang.T("Сначала остановите Gamecore X.", "Stop Gamecore X first."));
        if (_automaticProofCycleActive || Proof.IsRunning)
            return new GameSessionStartResult(false, false,
                Lang.T("Сначала дождитесь завершения Proof Engine.", "Wait for Proof Engine to finish first."));
        if (State.SelectedGameProcess is null)
            return new GameSessionStartResult(false, false, Lang.T("Выберите запущенную игру.", "Pick a running game."));
        if (!Admin.IsAdministrator)
            return new GameSessionStartResult(false, true, Lang.T("Экстрим требует подтверждения UAC.", "Extreme needs UAC confirmation."));
        if (!ExtremeRiskNotice.Accepted(State.Settings.ExtremeRiskAcceptedVersion))
            return new GameSessionStartResult(false, false,
                Lang.T("Сначала прочитайте, что делает Экстрим, и подтвердите это на его экране.", "First read what Extreme does and confirm it on its page."));

        // From here on, every exit clears IsBusy through the finally block, including the early
        // returns inside the try block.
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Включаем Экстрим", "Enabling Extreme");
        // This flag is declared outside the try block so the catch block knows whether the
        // security features need reverting. It stays false if ApplyAsync fails or throws.
        var securityChanged = false;
        try
        {
            await EnsureInitialStateAsync(cancellationToken);
            var systemResult = await Extreme.ApplyAsync(
                State.Settings.ExtremeDisableMemoryIntegrityAndVbs,
                State.Settings.ExtremeDisableVirtualMachinePlatform,
                cancellationToken);
            // A failed system apply returns at once: no session is started and no restore is
            // attempted here.
            if (!systemResult.Success)
            {
                State.StatusMessage = systemResult.Message;
                return new GameSessionStartResult(false, false, systemResult.Message);
            }
            securityChanged = systemResult.ChangedSecurityFeatures;

            // The overrides go on a JSON copy, so State.Settings keeps the user's own values. The
            // copy is also what the stutter hunt receives.
            var extremeSettings = CloneSettings(State.Settings);
            extremeSettings.GameFocusMode = GameFocusMode.Extreme;
            extremeSettings.EnableGameProcessPriority = true;
            extremeSettings.EnableGameHighQos = true;
            extremeSettings.EnableGameMemoryPriority = true;
            extremeSettings.EnableGameTrafficPriority = true;
            // Background shaping, background priority and background memory priority all follow
            // the single ExtremeAggressiveBackgroundControl setting. The throttle is fixed at 1
            // Mbps either way.
            extremeSettings.EnableBackgroundTrafficShaper = extremeSettings.ExtremeAggressiveBackgroundControl;
            extremeSettings.EnableSessionSystemBoost = true;
            extremeSettings.EnableBackgroundPriorityControl = extremeSettings.ExtremeAggressiveBackgroundControl;
            extremeSettings.EnableBackgroundMemoryPriority = extremeSettings.ExtremeAggressiveBackgroundControl;
            extremeSettings.BackgroundThrottleMbps = 1;

            // The profile is "maximum-fps" (matched case-insensitively), then the selected
            // profile, then the first one. First() throws on an empty list, and the catch block
            // turns that into a failed result.
            var profile = State.Profiles.FirstOrDefault(item => item.Id.Equals("maximum-fps", StringComparison.OrdinalIgnoreCase))
                ?? State.SelectedProfile
                ?? State.Profiles.First();

            // Armed before SmartCore is refreshed and the policy is built. Every failure path
            // below clears it again, and so do both stop paths.
            _extremeArmed = true;
            await RefreshSmartCoreAsync(cancellationToken, extremeSettings);
            BoostSessionPolicy boostPolicy = SmartCore.BuildSessionPolicy();
            // A fresh internet test wins over the stored measurement. Bufferbloat is passed on
            // only when a measurement timestamp exists; otherwise it is null.
            GameSession.LinkCapacityMbps = State.LastInternetTest?.DownloadMbps ??
                                           State.Settings.MeasuredDownloadMbps;
            GameSession.LinkBufferbloatMs = State.Settings.MeasuredLinkUtc.HasValue
                ? State.Settings.MeasuredBufferbloatMs
                : null;
            var result = await GameSession.StartAsync(
                State.SelectedGameProcess,
                extremeSettings,
                profile,
                cancellationToken,
                boostPolicy);
            State.GameSession = GameSession.Snapshot;
            // On failure, security changes are undone with CancellationToken.None so the caller's
            // cancellation cannot cut the restore short.
            if (!result.Success)
            {
                _extremeArmed = false;
                if (systemResult.ChangedSecurityFeatures)
                    await Extreme.RestoreAsync(CancellationToken.None);
                State.StatusMessage = result.Message;
                return result;
            }

            // SmartCore's session starts only after GameSession has succeeded. A log entry is
            // written only when actions were produced.
            var boostActions = await SmartCore.StartSessionAsync(cancellationToken);
            if (boostActions.Results.Count > 0)
                Log.Info(Lang.T("Boost Layer в Экстриме", "Boost Layer in Extreme"),
                    boostActions.SummaryText);
            StartStutterHunt(extremeSettings);
            StartNetworkGuard();
            await RefreshLiveLatencyAsync(cancellationToken);
            await RefreshSystemMetricsAsync(cancellationToken);
            // The restart note is appended to both the status message and the returned message.
            var restartNote = systemResult.RequiresRestart
                ? Lang.T(" Виртуализационный слой применится полностью после перезагрузки Windows.",
                    " The virtualization layer applies fully after Windows restarts.")
                : "";
            State.StatusMessage = Lang.T("Экстрим активен · временные игровые настройки будут возвращены после выхода.",
                "Extreme is active · temporary game settings are restored after exit.") + restartNote;
            return new GameSessionStartResult(true, false,
                Lang.T("Экстрим активен.", "Extreme is active.") + restartNote);
        }
        catch (Exception ex)
        {
            // An exception unwinds in reverse: the session is stopped if it became active, then
            // security is restored through the guarded helper. A failing restore therefore marks
            // recovery as needed instead of throwing out of the catch block.
            _extremeArmed = false;
            if (GameSession.Snapshot.Active)
                await StopGameSessionAsync(CancellationToken.None);
            if (securityChanged)
                await RestoreSessionActionAsync(() => Extreme.RestoreAsync(CancellationToken.None));
            State.StatusMessage = Lang.T("Не удалось включить Экстрим", "Could not enable Extreme");
            Log.Error("Extreme start failed", ex);
            return new GameSessionStartResult(false, false, ex.Message);
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Same PID resolution and selection as StartGameSessionByPidAsync, but it ends in the Extreme
    /// start path.
    /// </summary>
    public async Task<GameSessionStartResult> StartExtremeSessionByPidAsync(int processId, CancellationToken cancellationToken = default)
    {
        var candidate = GameDiscovery.TryCreateCandidate(processId);
        if (candidate is null)
            return new GameSessionStartResult(false, false, Lang.T("Игровой процесс больше не доступен.", "The game process is no longer available."));

        if (!State.GameCandidates.Any(item => item.ProcessId == processId))
            State.GameCandidates.Insert(0, candidate);

        State.SelectedGameProcess = candidate;
        return await StartExtremeSessionAsync(cancellationToken);
    }

    public Task StopExtremeSessionAsync(CancellationToken cancellationToken = default)
        => StopGameSessionAsync(cancellationToken);

    /// <summary>
    /// The session stops first, so its own restores finish before the system-level restore runs.
    /// </summary>
    public async Task<ExtremeRestoreResult> RestoreExtremeAsync(CancellationToken cancellationToken = default)
    {
        if (State.GameSession.Active)
            await StopGameSessionAsync(cancellationToken);
        return await Extreme.RestoreAsync(cancellationToken);
    }

    /// <summary>
    /// Deep copy by JSON round trip: only members that System.Text.Json serializes by default are
    /// copied, and the rest take AppSettings defaults. A null result falls back to new
    /// AppSettings().
    /// </summary>
    private static AppSettings CloneSettings(AppSettings settings)
        => System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.Text.Json.JsonSerializer.Serialize(settings)) ?? new AppSettings();

    public async Task RefreshLiveLatencyAsync(CancellationToken cancellationToken = default)
    {
        // The active session's process takes precedence over the selected one.
        var processId = State.GameSession.Active ? State.GameSession.ProcessId : State.SelectedGameProcess?.ProcessId;
        // For a positive id, it looks in GameCandidates first, then uses the selected process if
        // its id matches, otherwise null. A null or non-positive id (a session PID of 0, for
        // example) falls back to the selected process directly.
        var candidate = processId is > 0
            ? State.GameCandidates.FirstOrDefault(item => item.ProcessId == processId.Value)
                ?? (State.SelectedGameProcess?.ProcessId == processId ? State.SelectedGameProcess : null)
            : State.SelectedGameProcess;
        // The catalog entry is matched by GameId, ignoring case. With no candidate, both candidate
        // and game are null.
        var game = candidate is null ? null : GameCatalog.Entries.FirstOrDefault(item => item.Id.Equals(candidate.GameId, StringComparison.OrdinalIgnoreCase));
        State.LiveLatency = await NetworkDiagnostics.MeasureRealtimeAsync(candidate, game, cancellationToken);
        // The guard receives each new sample and reshapes traffic only while it is active.
        if (NetworkGuard.Active)
        {
            NetworkGuard.Feed(State.LiveLatency);
            await ApplyNetworkGuardShapingAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Polls metrics, then reads the snapshot to find out whether the session ended during the
    /// poll. The end branch tears down like StopGameSessionAsync, but it does not disarm GameCore,
    /// call GameSession.StopAsync, set IsBusy, reset the metrics or refresh the score.
    /// </summary>
    public async Task PollGameSessionAsync(CancellationToken cancellationToken = default)
    {
        if (!State.GameSession.Active)
            return;
        State.GameSessionMetrics = await GameSession.PollAsync(State.LiveLatency, cancellationToken);
        var snapshot = GameSession.Snapshot;
        if (!snapshot.Active)
        {
            CancelProofAutopilot();
            if (State.SelectedGameProcess is { } exited)
                FortniteMatchState.End(exited);
            StopStutterHunt(keepReport: true);
            StopNetworkGuard(keepReport: true);
            await RestoreSessionActionAsync(() => GameRoute.StopAsync(CancellationToken.None));
            await RestoreCatalogSessionServicesAsync();
            await RestoreSessionActionAsync(() => SmartCore.StopSessionAsync(CancellationToken.None));
            State.LiveAdaptiveStatus = SmartCore.LiveAdaptive.Status;
            State.LiveAdaptiveTelemetry = "";
            State.GameCoreSessionActive = false;
            State.GameCoreInterventionActive = false;
            _extremeArmed = false;
            _activeGameSessionSettings = null;
            State.GameSession = snapshot;
            // The status shows the recovery-required text if any restore failed. Otherwise it
            // shows the session's end reason when that is non-empty, else a generic line.
            State.StatusMessage = _startupRecoveryFailed
                ? "Требуется восстановление"
                : GameSession.SessionEndReason.Length > 0 ? GameSession.SessionEndReason : Lang.T("Игровая сессия завершена", "Game session finished");
            return;
        }

        State.GameSession = snapshot;
        // A stutter counts as fresh when the last event is at most 12 s old: 10 s ago gives true,
        // 13 s ago gives false.
        var latestStutter = StutterHunter.Events.LastOrDefault();
        var stutterIsFresh = latestStutter is not null &&
                             DateTime.UtcNow - latestStutter.AtUtc <= TimeSpan.FromSeconds(12);
        // Match phase is computed only for premium users; otherwise null is passed and shown.
        var matchPhase = State.IsPremiumUnlocked ? CurrentMatchPhase() : null;
        State.MatchPhaseText = MatchPhaseText(matchPhase);
        // The final argument allows automatic adaptation only when no recovery has failed,
        // StabilityGuard has nothing unresolved, premium is unlocked, and either GameCore is
        // active or both stutter options are on in State.Settings. Both stutter options must also
        // be on in the session's own settings, or in State.Settings if none are stored. Finally,
        // either no automatic proof cycle is running or it permits adaptation.
        await SmartCore.PollSessionAsync(
            stutterIsFresh,
            matchPhase,
            cancellationToken,
            State.StreamBoost.Active,
            Proof.IsRunning,
            State.GameSession.FrameThreadSaturated,
            !_startupRecoveryFailed &&
            !StabilityGuard.HasUnresolvedRecovery &&
            State.IsPremiumUnlocked &&
            (State.GameCoreSessionActive ||
             (State.Settings.EnableStutterHunter &&
              State.Settings.EnableStutterAutoRescue)) &&
            (_activeGameSessionSettings ?? State.Settings).EnableStutterHunter &&
            (_activeGameSessionSettings ?? State.Settings).EnableStutterAutoRescue &&
            (!_automaticProofCycleActive || _automaticProofCanAdapt));
        State.LiveAdaptiveStatus = SmartCore.LiveAdaptive.Status;
        State.LiveAdaptiveTelemetry = LiveAdaptiveText.Telemetry(SmartCore.LiveSample);
        // An intervention is reported only while GameCore is active and LiveAdaptive is holding.
        State.GameCoreInterventionActive = State.GameCoreSessionActive &&
                                           SmartCore.LiveAdaptive.Holding;
        if (State.GameCoreSessionActive)
        {
            var sample = SmartCore.LiveSample;
            // A refresh rate is passed only when the selected display is the primary one;
            // otherwise 0.
            State.GameCoreLimitText = DescribeGameCoreLimit(
                sample,
                snapshot.FrameThreadCoreShare,
                _gameCoreFrameCap.Fps,
                _gameCoreFrameCap.VSync,
                State.SelectedDisplay is { IsPrimary: true } display ? display.RefreshRate : 0);
        }

        State.StutterHuntActive = StutterHunter.Active;
        if (StutterHunter.Active)
        {
            var hunterEvents = StutterHunter.Events;
            // Events are pushed to the UI only when the count changes, so a poll with the same
            // number of events redraws nothing.
            if (hunterEvents.Count != State.StutterLiveCount)
            {
                State.StutterLiveCount = hunterEvents.Count;
                State.ShowStutterEvents(hunterEvents);
            }
        }

        // Automatic verification advances on every poll for as long as a game is selected.
        if (State.SelectedGameProcess is { } game)
            ContinueAutomaticVerification(game);
    }

    /// <summary>
    /// GameCore is disarmed and the proof autopilot cancelled before any restore. The route,
    /// catalog services and SmartCore are stopped before GameSession itself. Every restore step
    /// uses CancellationToken.None.
    /// </summary>
    public async Task StopGameSessionAsync(CancellationToken cancellationToken = default)
    {
        DisarmGameCore();
        CancelProofAutopilot();
        if (State.SelectedGameProcess is { } ended)
            FortniteMatchState.End(ended);
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Останавливаем игровой режим", "Stopping game mode");
        try
        {
            StopStutterHunt(keepReport: true);
            StopNetworkGuard(keepReport: true);
            await RestoreSessionActionAsync(() => GameRoute.StopAsync(CancellationToken.None));
            await RestoreCatalogSessionServicesAsync();
            await RestoreSessionActionAsync(() => SmartCore.StopSessionAsync(CancellationToken.None));
            State.LiveAdaptiveStatus = SmartCore.LiveAdaptive.Status;
            State.LiveAdaptiveTelemetry = "";
            State.GameCoreSessionActive = false;
            State.GameCoreInterventionActive = false;
            _extremeArmed = false;
            await RestoreSessionActionAsync(() => GameSession.StopAsync(CancellationToken.None));
            _activeGameSessionSettings = null;
            State.GameSession = GameSession.Snapshot;
            State.GameSessionMetrics = new GameSessionLiveMetrics();
            RefreshEternalScore();
            State.StatusMessage = _startupRecoveryFailed
                ? "Требуется восстановление"
                : Lang.T("Игровая сессия остановлена", "Game session stopped");
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Runs one restore step and absorbs any exception, so the caller goes on to the next step. A
    /// failure marks recovery as failed, disarms GameCore, stops the game watcher and logs the
    /// error.
    /// </summary>
    private async Task RestoreSessionActionAsync(Func<Task> restore)
    {
        try { await restore(); }
        catch (Exception ex)
        {
            _startupRecoveryFailed = true;
            State.GameCoreArmed = false;
            GameWatcher.Stop();
            Log.Error("Восстановление сессии не завершено", ex);
        }
    }

    /// <summary>
    /// Only a true result from RestoreHeldServicesAsync counts as success. A false result or an
    /// exception falls through to the recovery-failed state. Callers later replace this status
    /// message with the recovery-required text, because the flag is now set.
    /// </summary>
    private async Task RestoreCatalogSessionServicesAsync()
    {
        try
        {
            if (await Pro.RestoreHeldServicesAsync(CancellationToken.None)) return;
        }
        catch (Exception ex)
        {
            Log.Error("Возврат служб каталога не завершён", ex);
        }
        _startupRecoveryFailed = true;
        State.GameCoreArmed = false;
        GameWatcher.Stop();
        State.StatusMessage = "Возврат служб не завершён. Выполните восстановление";
    }
    /// <summary>
    /// A failure here only logs a warning and does not propagate. A null power-plan GUID is
    /// recorded as an empty string.
    /// </summary>
    private async Task RecordSystemFingerprintAsync(CancellationToken cancellationToken)
    {
        try
        {
            string powerPlanGuid = await PowerPlan.GetActiveGuidAsync(cancellationToken) ?? "";
            Chronicle.Record(ChronicleService.Capture(
                State.Hardware, State.StartupItems.ToArray(), powerPlanGuid, DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            Log.Warning(Lang.T("Слепок состояния системы не записан", "The system fingerprint was not recorded"), ex.Message);
        }
    }

    /// <summary>
    /// Takes at most the first three categories in their given order, as "category size" pairs
    /// joined by " · ". No categories gives an empty string.
    /// </summary>
    private static string DescribeCleanup(CleanupAnalysis analysis)
    {
        if (analysis.Categories.Count == 0) return "";
        return string.Join(" · ", analysis.Categories
            .Take(3)
            .Select(item => item.Category + " " + item.SizeText));
    }

    /// <summary>
    /// Copies fresh DPI and proxy snapshots into State; the methods below call it after each start
    /// or stop.
    /// </summary>
    public void RefreshConnectivityStatus()
    {
        State.DpiBypass = DpiBypass.GetSnapshot();
        State.TelegramProxy = TelegramProxy.GetSnapshot();
    }

    /// <summary>
    /// Bufferbloat is stored as the larger of the two directions: 40 ms download and 65 ms upload
    /// store 65. The timestamp marks it as measured for later reads.
    /// </summary>
    public void RememberLinkMeasurement(InternetTestResult result)
    {
        State.Settings.MeasuredDownloadMbps = result.DownloadMbps;
        State.Settings.MeasuredUploadMbps = result.UploadMbps;
        State.Settings.MeasuredBufferbloatMs = Math.Max(result.DownloadBloatMs, result.UploadBloatMs);
        State.Settings.MeasuredLinkUtc = DateTimeOffset.UtcNow;
        SaveSettings();
    }

    /// <summary>
    /// Skipped when no positive download speed was ever stored, so the session keeps its current
    /// link values.
    /// </summary>
    private void RestoreLinkMeasurement()
    {
        if (State.Settings.MeasuredDownloadMbps <= 0) return;
        SmartCore.LastBufferbloatMs = State.Settings.MeasuredBufferbloatMs;
        GameSession.LinkCapacityMbps = State.Settings.MeasuredDownloadMbps;
        GameSession.LinkBufferbloatMs = State.Settings.MeasuredLinkUtc.HasValue
            ? State.Settings.MeasuredBufferbloatMs
            : null;
    }

    /// <summary>
    /// The result is stored in State as well as returned.
    /// </summary>
    public async Task<AccessCheck> CheckAccessAsync(CancellationToken cancellationToken = default)
    {
        var result = await AccessProbe.CheckAsync(cancellationToken);
        State.AccessCheck = result;
        return result;
    }

    /// <summary>
    /// The strategy is saved only when auto-select found one. SelectedDpiStrategy becomes null if
    /// that id is not in DpiStrategies, while the id is still written to settings.
    /// </summary>
    public async Task<DpiAutoSelectResult> AutoSelectDpiBypassAsync(IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Подбираем режим обхода", "Selecting a bypass mode");
        try
        {
            var result = await DpiBypass.AutoSelectAsync(AccessProbe, progress, cancellationToken);
            State.AccessCheck = result.Check;
            if (result.Strategy is not null)
            {
                State.SelectedDpiStrategy = State.DpiStrategies.FirstOrDefault(item =>
                    item.Id.Equals(result.Strategy.Id, StringComparison.OrdinalIgnoreCase));
                State.Settings.SelectedDpiStrategyId = result.Strategy.Id;
                SaveSettings();
            }
            RefreshConnectivityStatus();
            State.StatusMessage = result.Message;
            return result;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Whether to start or stop is decided from the State snapshot read at entry, and that snapshot
    /// is refreshed after the action.
    /// </summary>
    public async Task<ConnectivityActionResult> ToggleDpiBypassAsync(CancellationToken cancellationToken = default)
    {
        State.IsBusy = true;
        State.BusyMessage = State.DpiBypass.Active
            ? Lang.T("Остановка компонента доступа", "Stopping the access component")
            : Lang.T("Запуск компонента доступа", "Starting the access component");
        try
        {
            ConnectivityActionResult result;
            if (State.DpiBypass.Active)
            {
                result = await DpiBypass.StopAsync(cancellationToken);
            }
            else
            {
                // Falls back to "general" when nothing is selected. The id is saved before the
                // start, so it is kept even if starting fails.
                var strategyId = State.SelectedDpiStrategy?.Id ?? "general";
                State.Settings.SelectedDpiStrategyId = strategyId;
                SaveSettings();
                result = await DpiBypass.StartAsync(strategyId, cancellationToken);
            }
            RefreshConnectivityStatus();
            State.StatusMessage = result.Message;
            return result;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Resolves the strategy as the exact id, then the recommended one, then the first one. Only an
    /// empty list leaves it null, and then "general" is used. Settings are saved before IsBusy is
    /// set.
    /// </summary>
    public async Task<ConnectivityActionResult> StartDpiBypassAsync(string strategyId, CancellationToken cancellationToken = default)
    {
        State.SelectedDpiStrategy = State.DpiStrategies.FirstOrDefault(item => item.Id.Equals(strategyId, StringComparison.OrdinalIgnoreCase))
            ?? State.DpiStrategies.FirstOrDefault(item => item.Recommended)
            ?? State.DpiStrategies.FirstOrDefault();
        State.Settings.SelectedDpiStrategyId = State.SelectedDpiStrategy?.Id ?? "general";
        SaveSettings();
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Запуск компонента доступа", "Starting the access component");
        try
        {
            var result = await DpiBypass.StartAsync(State.SelectedDpiStrategy?.Id ?? "general", cancellationToken);
            RefreshConnectivityStatus();
            State.StatusMessage = result.Message;
            return result;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Install-and-start or stop is chosen from the proxy snapshot in State.
    /// </summary>
    public async Task<ConnectivityActionResult> ToggleTelegramProxyAsync(CancellationToken cancellationToken = default)
    {
        State.IsBusy = true;
        State.BusyMessage = State.TelegramProxy.Active
            ? Lang.T("Остановка Telegram Proxy", "Stopping Telegram Proxy")
            : Lang.T("Установка Telegram Proxy", "Installing Telegram Proxy");
        try
        {
            var result = State.TelegramProxy.Active
                ? await TelegramProxy.StopAsync(cancellationToken)
                : await TelegramProxy.InstallAndStartAsync(cancellationToken);
            RefreshConnectivityStatus();
            State.StatusMessage = result.Message;
            return result;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Best effort, with errors swallowed. DPI bypass is stopped only when StopDpiBypassOnExit is
    /// set and a live snapshot (not State) reports it active. The Telegram proxy is left running.
    /// </summary>
    public async Task StopManagedConnectivityAsync(CancellationToken cancellationToken = default)
    {
        try { await GameRoute.StopAsync(cancellationToken); }
        catch { }
        if (State.Settings.StopDpiBypassOnExit && DpiBypass.GetSnapshot().Active)
        {
            try { await DpiBypass.StopAsync(cancellationToken); }
            catch { }
        }
    }
}
