/*
 * Drives the app's long-running actions: a full hardware, Windows and network scan, a standalone
 * latency test, picking a running game and OBS process, turning stream mode on and off with live
 * load readings, and reloading measurement history. Every result is written into the shared State
 * object, which the interface reads. State.IsBusy marks a running action: the scan and the latency
 * test refuse to start while it is set, and stream start/stop set it without checking it. Stream
 * readings are taken on a worker thread, and the resulting State writes are handed to
 * UiThread.Post so they are applied on the UI thread.
 */
using AlveRex.Core;
using AlveRex.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlveRex.Services;

/// <summary>
/// Координирует сканирование, оптимизацию и информационные действия.
/// </summary>
public sealed partial class AppServices
{
    /// <summary>
    /// Runs the full analysis; on success it leaves the hardware, display, cleanup, network,
    /// latency, startup and process data in State and sets ScanCompleted.
    /// </summary>
    public async Task ScanAsync(CancellationToken cancellationToken = default)
    {
        // A second call while any busy operation is running returns at once and does nothing.
        if (State.IsBusy) return;
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Анализ комплектующих, Windows и сети", "Analysing hardware, Windows and network");
        State.StatusMessage = Lang.T("Сканирование…", "Scanning…");
        try
        {
            // All six analyses are started before the first await so they overlap; the startup and
            // process analyses take no cancellation token.
            var hardwareTask = Hardware.AnalyzeAsync(cancellationToken);
            var startupTask = Startup.AnalyzeStartupAsync();
            var processTask = Startup.AnalyzeProcessesAsync();
            var networkTask = NetworkDiagnostics.AnalyzeConnectionAsync(cancellationToken);
            var vpnTask = NetworkDiagnostics.AnalyzeVpnAsync(cancellationToken);
            var cleanupTask = SafeCleanup.AnalyzeAsync(cancellationToken);
            // Hardware is awaited first because display choice, GPU analysis and the cleanup
            // totals below are written onto this snapshot.
            State.Hardware = await hardwareTask;
            // Display choice falls back in order: the saved device name (case-insensitive), then
            // the primary display, then the first one; with no displays it is null. Example: saved
            // name "DISPLAY2" missing, primary is "DISPLAY1", so DISPLAY1 is chosen.
            var activeDisplay = State.Hardware.Displays.FirstOrDefault(display =>
                display.DeviceName.Equals(State.Settings.SelectedDisplayDeviceName, StringComparison.OrdinalIgnoreCase))
                ?? State.Hardware.Displays.FirstOrDefault(display => display.IsPrimary)
                ?? State.Hardware.Displays.FirstOrDefault();
            State.SelectedDisplay = activeDisplay;
            State.Hardware.SelectDisplay(activeDisplay);
            State.GpuOptimization = GpuOptimization.Analyze(State.Hardware);
            State.Cleanup = await cleanupTask;
            // Cleanup totals are copied onto the hardware snapshot only after the cleanup task
            // finishes.
            State.Hardware.CleanupCandidateBytes = State.Cleanup.TotalBytes;
            State.Hardware.CleanupCandidateFileCount = State.Cleanup.FileCount;
            State.Hardware.CleanupBreakdown = DescribeCleanup(State.Cleanup);
            // Profiles are rebuilt here, after hardware and cleanup data are both in State.
            RefreshProfilesForHardware();
            State.Network = await networkTask;
            State.Vpn = await vpnTask;
            // The gateway is pinged only when connected and the gateway text is not the "—"
            // placeholder; otherwise a NotRun result keeps both branches of the same task type for
            // WhenAll.
            var gatewayTask = State.Network.Connected && State.Network.GatewayAddress != "—"
                ? NetworkDiagnostics.PingHostAsync(State.Network.GatewayAddress, Lang.T("Локальный шлюз", "Local gateway"), 6, 700, cancellationToken)
                : Task.FromResult(PingStatistics.NotRun("", Lang.T("Локальный шлюз", "Local gateway")));
            var baselineTask = NetworkDiagnostics.PingBestInternetAsync(Lang.T("Интернет", "Internet"), 6, 800, cancellationToken);
            // Both pings run together; the two awaits below only read results that are already
            // complete.
            await Task.WhenAll(gatewayTask, baselineTask);
            State.GatewayLatency = await gatewayTask;
            State.BaselineLatency = await baselineTask;
            ReplaceCollection(State.StartupItems, await startupTask);
            ReplaceCollection(State.BackgroundProcesses, await processTask);
            // Set before the follow-up refreshes, so a failure in any of them still leaves the
            // scan marked completed.
            State.ScanCompleted = true;
            await RecordSystemFingerprintAsync(cancellationToken);
            RefreshTimerPolicy();
            RefreshSystemFeatureState();
            RefreshPlan();
            await RefreshSystemMetricsAsync(cancellationToken);
            await HeadroomProbe.ReadAsync(false, cancellationToken);
            await RefreshSmartCoreAsync(cancellationToken);
            // Zero recommended actions gives the "ready to play" message; any other count is shown
            // in the text.
            State.StatusMessage = State.RecommendedActionCount == 0
                ? Lang.T("Анализ завершён · компьютер готов к игре", "Analysis complete · the PC is ready to play")
                : Lang.T($"Анализ завершён · доступно улучшений: {State.RecommendedActionCount}", $"Analysis complete · {State.RecommendedActionCount} improvements available");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any awaited step ends here; State fields already assigned keep
            // their new values.
            State.StatusMessage = Lang.T("Анализ отменён", "Analysis cancelled");
        }
        catch (Exception exception)
        {
            State.StatusMessage = Lang.T("Анализ завершён с ошибкой", "Analysis finished with an error");
            Log.Error("Не удалось завершить анализ", exception);
        }
        finally
        {
            // The busy flag is cleared on success, cancellation and error alike.
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the scan result on success and null when busy, cancelled or failed, so callers must
    /// handle null.
    /// </summary>
    public async Task<LatencyScanResult?> RunLatencyScanAsync(CancellationToken cancellationToken = default)
    {
        if (State.IsBusy) return null;
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Тест локальной сети и интернет-маршрута", "Testing the local network and internet route");
        State.StatusMessage = Lang.T("Проверяем пинг, скачки и потери…", "Checking latency, spikes and loss…");
        try
        {
            // The number of samples per region comes from the user's settings.
            var result = await NetworkDiagnostics.RunFullScanAsync(State.Settings.LatencySamplesPerRegion, cancellationToken);
            State.Network = result.Connection;
            State.GatewayLatency = result.Gateway;
            State.BaselineLatency = result.Baseline;
            State.Vpn = result.Vpn;
            State.PathMtu = result.PathMtu;
            State.LatencyDiagnosis = result.Diagnosis;
            ReplaceCollection(State.FortniteRegions, result.Regions);
            // The best region is the first one flagged IsBest; if none is flagged, BestRegion
            // becomes null.
            State.BestRegion = result.Regions.FirstOrDefault(item => item.IsBest);
            State.LatencyScanCompleted = true;
            // The timestamp uses local time in day.month.year hours:minutes form.
            State.LatencyLastUpdated = Lang.T($"Проверено {DateTime.Now:dd.MM.yyyy HH:mm}", $"Checked {DateTime.Now:dd.MM.yyyy HH:mm}");
            // Without any reply from the baseline host, its average and loss texts are not shown.
            State.StatusMessage = result.Baseline.HasReplies
                ? Lang.T("Сеть: " + result.Baseline.AverageText + " · потери " + result.Baseline.LossText, "Network: " + result.Baseline.AverageText + " · loss " + result.Baseline.LossText)
                : Lang.T("Тест завершён · контрольный узел не отвечает", "Test finished · the reference host is not responding");
            await RefreshSystemMetricsAsync(cancellationToken);
            return result;
        }
        catch (OperationCanceledException)
        {
            State.StatusMessage = Lang.T("Тест задержки отменён", "Latency test cancelled");
            return null;
        }
        catch (Exception exception)
        {
            State.StatusMessage = Lang.T("Тест задержки завершён с ошибкой", "Latency test finished with an error");
            Log.Error("Не удалось завершить тест задержки", exception);
            return null;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads running games and keeps the previous selection when the same process id is still in
    /// the new list.
    /// </summary>
    public async Task RefreshGameCandidatesAsync(CancellationToken cancellationToken = default)
    {
        var candidates = await GameDiscovery.FindRunningCandidatesAsync(cancellationToken);
        // The id is read before the collection is replaced, because the old selection object does
        // not belong to the new list.
        var previousPid = State.SelectedGameProcess?.ProcessId;
        ReplaceCollection(State.GameCandidates, candidates);
        State.SelectedGameProcess = previousPid.HasValue
            ? State.GameCandidates.FirstOrDefault(item => item.ProcessId == previousPid.Value)
            : null;
        // Without a surviving selection the pick goes known game, then likely game, then first
        // entry. Example: a list of [unknown, likely, known] selects the known one.
        State.SelectedGameProcess ??= State.GameCandidates.FirstOrDefault(item => item.IsKnownGame)
            ?? State.GameCandidates.FirstOrDefault(item => item.IsLikelyGame)
            ?? State.GameCandidates.FirstOrDefault();
        State.StatusMessage = State.GameCandidates.Count > 0
            ? Lang.T($"Найдено запущенных игр: {State.GameCandidates.Count}", $"Running games found: {State.GameCandidates.Count}")
            : Lang.T("Запустите игру и обновите список", "Start a game and refresh the list");
        // Storage analysis is run for the selected game's executable, or with a null path when no
        // game is selected.
        State.StorageInsight = await StorageInsight.AnalyzeAsync(State.SelectedGameProcess?.ExecutablePath, cancellationToken);
        RefreshGameProfilePreview();
    }

    /// <summary>
    /// Fills the active and saved profile from the selected game; with no selection both are
    /// cleared.
    /// </summary>
    public void RefreshGameProfilePreview()
    {
        var process = State.SelectedGameProcess;
        if (process is null)
        {
            State.ActiveGameProfile = null;
            State.SavedGameProfile = null;
            return;
        }

        // Resolve returns both the recommended and the saved profile, using the access level to
        // shape the result.
        var resolution = GameProfiles.Resolve(process, State.Settings, State.HasPlusAccess);
        State.ActiveGameProfile = resolution.RecommendedProfile;
        State.SavedGameProfile = resolution.SavedProfile;
    }

    /// <summary>
    /// Returns false with a status message when access is missing, no game is selected or writing
    /// fails with an IOException; other exceptions propagate.
    /// </summary>
    public bool SaveSelectedGameProfile()
    {
        if (!State.HasPlusAccess)
        {
            State.StatusMessage = Lang.T("Сохранённые игровые профили доступны в PRO.", "Saved game profiles are available in PRO.");
            return false;
        }

        var process = State.SelectedGameProcess;
        if (process is null)
        {
            State.StatusMessage = Lang.T("Выберите запущенную игру.", "Pick a running game.");
            return false;
        }

        try
        {
            // The saved profile is built from the current settings for this process.
            State.SavedGameProfile = GameProfiles.Save(process, State.Settings);
        }
        catch (System.IO.IOException exception)
        {
            // The exception's own text is shown as the status.
            State.StatusMessage = exception.Message;
            return false;
        }

        State.StatusMessage = Lang.T($"Профиль сохранён для {process.DisplayName}. Он применяется только во время игры.",
            $"Profile saved for {process.DisplayName}. It is applied only while the game runs.");
        return true;
    }

    public bool ResetSelectedGameProfile()
    {
        // Without access or a selected game this returns false and leaves the status message
        // unchanged.
        if (!State.HasPlusAccess || State.SelectedGameProcess is not { } process) return false;
        var changed = GameProfiles.Remove(process);
        // The preview is refreshed so the active profile falls back to the recommendation once the
        // saved one is gone.
        RefreshGameProfilePreview();
        State.StatusMessage = changed
            ? Lang.T($"Профиль {process.DisplayName} удалён — снова используется рекомендация Smart Core.", $"{process.DisplayName} profile removed — Smart Core's recommendation is used again.")
            : Lang.T("Сохранённого профиля для этой игры нет.", "There is no saved profile for this game.");
        return changed;
    }

    /// <summary>
    /// Reloads OBS instances, keeping the selection by process id, otherwise choosing the first
    /// instance.
    /// </summary>
    public async Task RefreshObsCandidatesAsync(CancellationToken cancellationToken = default)
    {
        var candidates = await StreamBoost.FindObsAsync(cancellationToken);
        var previousPid = State.SelectedObsProcess?.ProcessId;

        ReplaceCollection(State.ObsCandidates, candidates);
        State.SelectedObsProcess = previousPid.HasValue
            ? State.ObsCandidates.FirstOrDefault(item => item.ProcessId == previousPid.Value)
            : null;
        State.SelectedObsProcess ??= State.ObsCandidates.FirstOrDefault();

        // Stream mode needs both processes, so the game list is loaded too when it is still empty.
        if (State.GameCandidates.Count == 0)
            await RefreshGameCandidatesAsync(cancellationToken);

        State.StatusMessage = State.ObsCandidates.Count > 0
            ? Lang.T($"OBS найден: {State.ObsCandidates.Count}", $"OBS instances found: {State.ObsCandidates.Count}")
            : Lang.T("Запустите OBS Studio и обновите список", "Start OBS Studio and refresh the list");
        // Started without awaiting; the readings update once sampling finishes.
        RefreshStreamMetrics();
    }

    /// <summary>
    /// The overrides replace the selected balance mode and the hold-background setting for this
    /// call only.
    /// </summary>
    public async Task<StreamBoostStartResult> StartStreamBoostAsync(CancellationToken cancellationToken = default, StreamBalanceMode? balanceOverride = null, bool? holdBackgroundOverride = null)
    {
        // Both checks run before the busy flag is set, so a missing process never shows the busy
        // overlay.
        if (State.SelectedObsProcess is null)
            return new StreamBoostStartResult(false, Lang.T("Запустите OBS Studio.", "Start OBS Studio."));
        if (State.SelectedGameProcess is null)
            return new StreamBoostStartResult(false, Lang.T("Выберите запущенную игру.", "Pick a running game."));

        State.IsBusy = true;
        State.BusyMessage = Lang.T("Включаем стрим-режим", "Turning stream mode on");
        try
        {
            var obs = State.SelectedObsProcess;
            var game = State.SelectedGameProcess;
            var mode = balanceOverride ?? State.SelectedStreamBalance.Mode;
            var result = await StreamBoost.StartAsync(obs, game, mode,
                holdBackgroundOverride ?? State.Settings.StreamHoldBackground,
                cancellationToken);
            if (result.Success)
            {
                // Counts logical processors, which is the total shown as TotalCores.
                var total = Environment.ProcessorCount;

                var topology = CpuTopologyProbe.ReadPhysicalCores();
                // The split is planned from the physical core layout and the encoder kind; a null
                // plan means no split. Example: null plan on 8 processors gives 0 stream, 8 game,
                // AffinityApplied false.
                var planned = StreamBoostService.PlanSplit(topology, total, mode, StreamBoostService.ResolveEncoder().Kind);
                var streamThreads = planned?.ObsThreads ?? 0;

                State.StreamBoost = new StreamBoostState
                {
                    Active = true,
                    GameProcessId = game.ProcessId,
                    ObsProcessId = obs.ProcessId,
                    GameName = game.DisplayName,
                    ObsName = obs.DisplayName,
                    TotalCores = total,
                    StreamCores = streamThreads,
                    GameCores = planned?.GameThreads ?? total,
                    AffinityApplied = streamThreads > 0,
                    ModeText = StreamBalanceOption.Resolve(mode).Name,
                    SplitText = StreamBoostService.DescribeSplit(total, mode),
                    StatusText = Lang.T("Стрим-режим активен", "Stream mode is active"),
                    Partners = StreamBoost.PartnerNames
                };
            }
            // The service's message is shown whether starting succeeded or failed; on failure
            // State.StreamBoost is left untouched.
            State.StatusMessage = result.Message;
            RefreshStreamMetrics();
            return result;
        }
        finally
        {
            // Exceptions from StartAsync still clear the busy flag before propagating.
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Restores process settings if stream mode is active and resets the stream display state in
    /// every case.
    /// </summary>
    public async Task StopStreamBoostAsync(CancellationToken cancellationToken = default)
    {
        if (!StreamBoost.Active)
        {
            // When the service is inactive, only the displayed state and readings are reset,
            // without the busy flag.
            State.StreamBoost = new StreamBoostState();
            State.StreamMetrics = new StreamLiveMetrics();
            return;
        }

        State.IsBusy = true;
        State.BusyMessage = Lang.T("Возвращаем настройки", "Restoring the settings");
        try
        {
            await StreamBoost.StopAsync(cancellationToken);
            State.StreamBoost = new StreamBoostState();
            State.StreamMetrics = new StreamLiveMetrics();
            State.StatusMessage = Lang.T("Стрим-режим выключен, приоритеты возвращены", "Stream mode is off, priorities restored");
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper; the async method catches and logs its own errors.
    /// </summary>
    public void RefreshStreamMetrics() => _ = RefreshStreamMetricsAsync();

    /// <summary>Разбирает эфир по этапам и передаёт отчёт в интерфейс.</summary>
    public async Task RefreshStreamPipelineAsync()
    {
        try
        {
            // Only the last 30 seconds of frames feed the stage report.
            var frames = StutterHunter.RecentFrames(windowSeconds: 30);
            var report = await StreamPipeline.SampleAsync(frames);
            // Both the report and the stage collection are updated together on the UI thread.
            UiThread.Post(() =>
            {
                State.StreamPipeline = report;
                ReplaceCollection(State.StreamStages, report.Stages);
            });
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, as a warning.
            Log.Warning(Lang.T("Не удалось разобрать эфир по этапам", "The stream pipeline could not be analysed"), exception.Message);
        }
    }

    public async Task RefreshStreamMetricsAsync()
    {
        try
        {
            // Sampling runs on a thread-pool thread; the Action it returns holds the State writes
            // and is run on the UI thread.
            UiThread.Post(await Task.Run(SampleStreamMetrics));
        }
        catch (Exception exception)
        {
            Log.Warning(Lang.T("Не удалось снять показатели эфира", "Stream metrics could not be sampled"), exception.Message);
        }
    }

    /// <summary>
    /// Builds the readings off the UI thread and returns the assignments to apply, so State is not
    /// written here.
    /// </summary>
    private Action SampleStreamMetrics()
    {
        if (!StreamBoost.Active)
        {
            // Показания снимаются всегда, чтобы клиент видел реальную игру ещё до старта, но пока стрим-режим выключен, они остаются нейтральными.
            var game = State.SelectedGameProcess;
            var obs = State.SelectedObsProcess;
            // Process id 0 stands for "no process", both for the alive flags and for SampleLoad.
            var idleGameId = game?.ProcessId ?? 0;
            var idleObsId = obs?.ProcessId ?? 0;
            var (idleGameCpu, idleGameRam, idleObsCpu, idleObsRam) = StreamBoost.SampleLoad(idleGameId, idleObsId);
            var idleMetrics = new StreamLiveMetrics
            {
                GameAlive = idleGameId > 0,
                ObsAlive = idleObsId > 0,
                GameCpuText = FormatCpu(idleGameCpu),
                ObsCpuText = FormatCpu(idleObsCpu),
                GameRamText = FormatRam(idleGameRam),
                ObsRamText = FormatRam(idleObsRam),
                GameLoadText = idleGameId > 0 ? game!.DisplayName : Lang.T("Игра не запущена", "Game is not running"),
                ObsLoadText = idleObsId > 0 ? obs!.DisplayName : Lang.T("OBS не запущен", "OBS is not running"),
                HealthText = Lang.T("Ожидание", "Waiting"),
                DetailText = idleGameId > 0 && idleObsId > 0
                    ? Lang.T("Готово к запуску — ресурсы пока общие.", "Ready to start — resources are still shared.")
                    : Lang.T("Запустите OBS и игру, затем включите режим.", "Start OBS and the game, then turn the mode on."),
                AccentHex = "#9CA6B8"
            };
            // The closure carries the already-built readings to the UI thread.
            return () => State.StreamMetrics = idleMetrics;
        }

        // Reattach reports which processes are alive and their current ids, which may differ after
        // a restart.
        var (gameAlive, obsAlive, gameId, obsId) = StreamBoost.Reattach();
        // A dead process is sampled as id 0.
        var (gameCpu, gameRam, obsCpu, obsRam) = StreamBoost.SampleLoad(gameAlive ? gameId : 0, obsAlive ? obsId : 0);
        var state = State.StreamBoost;
        var healthy = gameAlive && obsAlive;

        var metrics = new StreamLiveMetrics
        {
            GameAlive = gameAlive,
            ObsAlive = obsAlive,
            GameCpuText = FormatCpu(gameCpu),
            ObsCpuText = FormatCpu(obsCpu),
            GameRamText = FormatRam(gameRam),
            ObsRamText = FormatRam(obsRam),
            GameLoadText = gameAlive ? state.GameName : Lang.T("Игра закрыта", "The game is closed"),
            ObsLoadText = obsAlive ? state.ObsName : Lang.T("OBS закрыт", "OBS is closed"),
            HealthText = healthy ? Lang.T("Ресурсы распределены", "Resources are split") : Lang.T("Не все процессы на месте", "Some processes are missing"),
            DetailText = healthy ? state.SplitText : Lang.T("Режим останется включённым и подхватит процесс при перезапуске.", "The mode stays on and picks the process back up when it restarts."),
            AccentHex = healthy ? "#4FE8C4" : "#FFB866"
        };

        // A new state is built only when either id changed, such as a game restarted under a new
        // id; otherwise the current state stays as is.
        StreamBoostState? reattached =
            (gameId == state.GameProcessId && obsId == state.ObsProcessId)
                ? null
                : new StreamBoostState
                {
                    Active = true,
                    GameProcessId = gameId,
                    ObsProcessId = obsId,
                    GameName = state.GameName,
                    ObsName = state.ObsName,
                    TotalCores = state.TotalCores,
                    GameCores = state.GameCores,
                    StreamCores = state.StreamCores,
                    AffinityApplied = state.AffinityApplied,
                    ModeText = state.ModeText,
                    SplitText = state.SplitText,
                    StatusText = state.StatusText
                };

        // Readings and any reattached state are applied in a single UI action so they change
        // together.
        return () =>
        {
            State.StreamMetrics = metrics;
            if (reattached != null) State.StreamBoost = reattached;
        };
    }

    /// <summary>
    /// True only when the extreme mode is armed and a game session is active at the same time.
    /// </summary>
    public bool ExtremeSessionActive => _extremeArmed && State.GameSession.Active;

    public void RefreshProof()
    {
        // The source text includes the methodology derived from the current settings only when the
        // source is ready; otherwise its message is shown.
        var source = Proof.ProbeSource();
        State.ProofSourceReady = source.Ready;
        State.ProofSourceText = source.Ready
            ? Lang.T($"Источник: {source.Name} · ETW · {ProofMethodologyForSettings().Text}", $"Source: {source.Name} · ETW · {ProofMethodologyForSettings().Text}")
            : source.Message;

        // The displayed history keeps usable entries only, at most 12, in the order storage
        // returns them.
        var history = ProofStorage.Load();
        ReplaceCollection(State.ProofHistory, history
            .Where(item => item.Usable)
            .Take(12)
            .ToList());

        var processPath = State.SelectedGameProcess?.ExecutablePath ?? "";
        // The comparable pair is searched in the full history, not the filtered 12; with no
        // selected game the path is empty.
        var latest = ProofStorageService.LatestComparablePair(history, processPath);
        State.ProofBaseline = latest.Baseline;
        State.ProofAfter = latest.After;
        RefreshProofComparison();
    }

    /// <summary>
    /// Enabling is stored only with premium unlocked; on the free tier the setting is always saved
    /// as off.
    /// </summary>
    public void SetProofAutopilotEnabled(bool enabled)
    {
        // Автоцикл замеров — PRO-возможность. На бесплатном тарифе он всегда
        // сохраняется выключенным.
        State.Settings.EnableAutomaticProofCycle = State.IsPremiumUnlocked && enabled;
        // Settings are saved before the watcher reads them and the status text is rebuilt.
        SaveSettings();
        RefreshGameWatcher();
        RefreshProofAutopilotStatus();
    }

    /// <summary>
    /// Picks one of three texts: locked without premium, ready when enabled, or off.
    /// </summary>
    private void RefreshProofAutopilotStatus()
    {
        State.ProofAutomationStatusText = !State.IsPremiumUnlocked
            ? Lang.T("Smart Core AutoPilot — PRO: полный цикл «До → план → После → обучение» доступен после активации. Ручной Proof Engine остаётся бесплатным.", "Smart Core AutoPilot is PRO: the full Before → plan → After → learn cycle unlocks after activation. Manual Proof Engine remains free.")
            : State.Settings.EnableAutomaticProofCycle
                ? Lang.T("Smart Core AutoPilot готов: после подтверждённого начала матча снимет «До», применит план, проверит «После» и запомнит результат.", "Smart Core AutoPilot is ready: after confirmed gameplay it captures Before, applies the plan, verifies After and learns from the result.")
                : Lang.T("Smart Core AutoPilot выключен; ручные замеры остаются доступны.", "Smart Core AutoPilot is off; manual measurements remain available.");
    }
}
