/*
 * Keeps the optimization plan, the persisted settings and the live UI state in step, and drives
 * the Gamecore X mode and the request card. Plan checkboxes flow into settings flags and
 * selected-id lists through SavePlanSelection. SaveSettings then copies the current game, profile
 * and display choices into the settings before persisting them. Refresh methods read registry,
 * GPU, cleanup and backup state, and each failure is logged with a fallback value. Gamecore
 * arming, toggling and shutdown share the armed flag, the closing flag and any pending start. The
 * request card is built under a non-blocking gate, so a second concurrent build returns at once.
 */
using System.Collections.ObjectModel;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    public void SavePlanSelection()
    {
        // Each known plan id copies its checkbox into its settings flag; an id missing from the
        // current plan leaves that flag as it was. The background-capture item drives
        // IncludeOptionalActions.
        SaveSettingIfPresent("multimedia-scheduler", value => State.Settings.EnableMmcssAction = value);
        SaveSettingIfPresent("windows-game-mode", value => State.Settings.EnableGameModeAction = value);
        SaveSettingIfPresent("windows-animations", value => State.Settings.EnableWindowsAnimationsAction = value);
        SaveSettingIfPresent("fortnite-gpu-preference", value => State.Settings.EnableGpuPreferenceAction = value);
        SaveSettingIfPresent("disable-mouse-acceleration", value => State.Settings.EnableMouseAccelerationAction = value);
        SaveSettingIfPresent("safe-cleanup", value => State.Settings.EnableSafeCleanupAction = value);
        SaveSettingIfPresent("network-rss", value => State.Settings.EnableRssAction = value);
        SaveSettingIfPresent("network-checksum-offload", value => State.Settings.EnableChecksumOffloadAction = value);
        SaveSettingIfPresent("network-interrupt-moderation", value => State.Settings.EnableInterruptModerationAction = value);
        SaveSettingIfPresent("network-power-latency", value => State.Settings.EnableNetworkPowerLatencyAction = value);
        SaveSettingIfPresent("global-timer-resolution-requests", value => State.Settings.EnableGlobalTimerResolutionRequests = value);
        SaveSettingIfPresent("vpn-mtu-guard", value => State.Settings.EnableVpnMtuGuard = value);
        SaveSettingIfPresent("disable-background-capture", value => State.Settings.IncludeOptionalActions = value);
        // Duplicates are collapsed ignoring case, so "net-a" and "NET-A" both selected become one
        // entry. The recommended count therefore equals the number of distinct ids.
        State.Settings.SelectedOptimizationActionIds = State.OptimizationPlan
            .Where(item => item.IsSelected)
            .Select(item => item.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        State.RecommendedActionCount = State.Settings.SelectedOptimizationActionIds.Count;
        RefreshProfileInsights();
        SaveSettings();
    }

    /// <summary>
    /// Looks up the plan item by id ignoring case and calls the setter only when it is found.
    /// </summary>
    private void SaveSettingIfPresent(string id, Action<bool> setter)
    {
        var item = State.OptimizationPlan.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (item is not null) setter(item.IsSelected);
    }

    /// <summary>
    /// Turns on the session and background priority settings and turns off the four network driver
    /// tweaks, in both settings and plan. Other items are only ever added to the selection here,
    /// never cleared.
    /// </summary>
    private void SelectSmartCoreSafeActions()
    {
        State.Settings.EnableGameProcessPriority = true;
        State.Settings.EnableGameMemoryPriority = true;
        State.Settings.EnableSessionSystemBoost = true;
        State.Settings.EnableBackgroundPriorityControl = true;
        State.Settings.EnableBackgroundMemoryPriority = true;
        State.Settings.EnableBackgroundTrafficShaper = true;
        State.Settings.AutoStartGameSession = true;
        State.Settings.EnableRssAction = false;
        State.Settings.EnableChecksumOffloadAction = false;
        State.Settings.EnableInterruptModerationAction = false;
        State.Settings.EnableNetworkPowerLatencyAction = false;

        foreach (var item in State.OptimizationPlan)
        {
            // Network driver items are deselected first, so they stay off even if one is marked
            // Safe.
            if (IsNetworkDriverAction(item.Id)) item.IsSelected = false;
            else if (!item.IsDestructive && item.Safety == OptimizationSafety.Safe &&
                     (!item.Id.StartsWith("game-", StringComparison.OrdinalIgnoreCase) || State.SelectedCatalogGame is not null))
            {
                // "game-" items need a catalog game to be chosen; otherwise they keep whatever
                // selection they had.
                item.IsSelected = true;
            }
        }
        // The count is taken from the plan itself rather than from the saved ids, because this
        // path does not save the selection.
        State.RecommendedActionCount = State.OptimizationPlan.Count(item => item.IsSelected);
        RefreshProfileInsights();
    }

    /// <summary>
    /// Exact, case-sensitive match on the four ids that SavePlanSelection maps to the network
    /// settings flags.
    /// </summary>
    private static bool IsNetworkDriverAction(string actionId) =>
        actionId is "network-rss" or "network-checksum-offload" or "network-interrupt-moderation" or "network-power-latency";

    public async Task RestoreDiscordStreamingCompatibilityAsync(CancellationToken cancellationToken = default)
    {
        var result = await DiscordStreaming.RestoreAsync(cancellationToken);
        // State is reset only when a backup existed. Otherwise nothing was restored, and the
        // warning names the path where a backup was looked for.
        if (result.BackupFound)
        {
            State.DiscordStreamingOptimizationActive = false;
            State.Discord.Optimized = false;
            RefreshDiscordOptimizationStatus();
            RefreshDiscordAudioDevices();
            Log.Success(Lang.T("Discord возвращён к сохранённому состоянию", "Discord was restored to the saved state"), result.BackupPath);
            // A restore can succeed and still skip some items; the counts are reported as a
            // separate warning.
            if (result.SkippedCaptureSelectionFiles > 0 || result.SkippedPackages > 0)
            {
                Log.Warning(
                    Lang.T("Часть Discord-файлов была пропущена", "Some Discord files were skipped"),
                    Lang.T($"файлов: {result.SkippedCaptureSelectionFiles}, пакетов: {result.SkippedPackages}", $"files: {result.SkippedCaptureSelectionFiles}, packages: {result.SkippedPackages}"));
            }
            return;
        }
        Log.Warning(Lang.T("Сохранённая копия Discord не найдена", "No saved Discord copy was found"), result.BackupPath);
    }

    /// <summary>
    /// Persists every id that reached the Applied state, merged with ids remembered from earlier
    /// sessions. Nothing is written when the plan has no applied items.
    /// </summary>
    private void RememberAppliedOptimizationActions()
    {
        var appliedInSession = State.OptimizationPlan
            .Where(item => item.State == OptimizationItemState.Applied)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (appliedInSession.Count == 0) return;

        var remembered = State.Settings.AppliedOptimizationActionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        remembered.UnionWith(appliedInSession);
        // The stored list is sorted ignoring case, so the same set always produces the same order
        // in the settings file.
        State.Settings.AppliedOptimizationActionIds = remembered
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SaveSettings();
    }

    /// <summary>
    /// Missing ids are ignored, so callers can name actions that a given plan does not contain.
    /// </summary>
    private static void SetSelected(IEnumerable<OptimizationItem> plan, string id, bool selected)
    {
        var item = plan.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (item is not null) item.IsSelected = selected;
    }

    private void StartUiWatchdog()
    {
        var dispatcher = UiThread.Dispatcher;
        // Without a UI dispatcher the watchdog is not started at all.
        if (dispatcher is null)
            return;
        // The probe reports the busy message only while busy, and an empty string when idle.
        UiWatchdog.Start(dispatcher,
            () => State.IsBusy ? State.BusyMessage : "",
            (title, details) => Log.Warning(title, details));
    }

    /// <summary>
    /// Fire-and-forget wrapper; listing errors are already caught and logged inside the async
    /// method.
    /// </summary>
    public void RefreshBackups() => _ = RefreshBackupsAsync();

    public async Task RefreshBackupsAsync()
    {
        IReadOnlyList<BackupListItem> items;
        try
        {
            // A listing failure leaves the existing backup collection untouched.
            items = await Backups.ListAndTrimAsync();
        }
        catch (Exception exception)
        {
            Log.Warning(Lang.T("Не удалось перечислить точки отката", "The restore points could not be listed"), exception.Message);
            return;
        }
        // The collection update is posted to the UI thread because the listing may finish on
        // another thread.
        UiThread.Post(() =>
        {
            ReplaceCollection(State.Backups, items);
            State.RefreshBackupCount();
            // The first listed item is taken as the latest. LastBackupPath keeps its old value
            // when the list is empty.
            var latest = State.Backups.FirstOrDefault();
            if (latest is not null) State.LastBackupPath = latest.FolderPath;
        });
    }

    public void RefreshTimerPolicy()
    {
        try
        {
            State.TimerPolicyValue = Registry.ReadLocalMachineDword(TimerRegistryPath, TimerValueName);
        }
        catch (Exception exception)
        {
            // Null marks the timer policy as unknown rather than reading as a real value of zero.
            State.TimerPolicyValue = null;
            Log.Warning("Не удалось прочитать GlobalTimerResolutionRequests", exception.Message);
        }
    }

    public void RefreshSystemFeatureState()
    {
        // Only a stored value of exactly 1 counts as enabled. A read failure is shown as disabled
        // and logged.
        try { State.GameModeEnabled = Registry.ReadCurrentUserDword(GameModeRegistryPath, GameModeValueName) == 1; }
        catch (Exception exception) { State.GameModeEnabled = false; Log.Warning("Не удалось прочитать состояние Game Mode", exception.Message); }
        try { State.MouseAccelerationEnabled = InputLatency.CaptureMouseAcceleration().Enabled; }
        catch (Exception exception) { State.MouseAccelerationEnabled = false; Log.Warning("Не удалось прочитать параметры мыши", exception.Message); }
    }

    public bool OpenGpuControlPanel() => GpuOptimization.OpenControlPanel(State.GpuOptimization);

    /// <summary>
    /// Each analysis is guarded on its own, so a GPU failure does not stop the feature and cleanup
    /// refreshes.
    /// </summary>
    private async Task RefreshOptimizationStateAsync()
    {
        try { State.GpuOptimization = GpuOptimization.Analyze(State.Hardware); }
        catch (Exception exception) { Log.Warning("Не удалось обновить состояние GPU", exception.Message); }

        RefreshSystemFeatureState();

        try
        {
            State.Cleanup = await SafeCleanup.AnalyzeAsync(CancellationToken.None);
            // The hardware summary is updated only after a successful analysis; on failure it
            // keeps its previous figures.
            State.Hardware.CleanupCandidateBytes = State.Cleanup.TotalBytes;
            State.Hardware.CleanupCandidateFileCount = State.Cleanup.FileCount;
            State.Hardware.CleanupBreakdown = DescribeCleanup(State.Cleanup);
        }
        catch (Exception exception) { Log.Warning("Не удалось обновить состояние очистки", exception.Message); }
    }

    public void SelectDisplay(DisplayInfo display)
    {
        if (display is null) return;
        // The argument is resolved to the matching hardware display by device name. An unknown
        // device is ignored without changing any state.
        var match = State.Hardware.Displays.FirstOrDefault(item =>
            item.DeviceName.Equals(display.DeviceName, StringComparison.OrdinalIgnoreCase));
        if (match is null) return;

        State.SelectedDisplay = match;
        State.Hardware.SelectDisplay(match);
        State.Settings.SelectedDisplayDeviceName = match.DeviceName;
        // Profiles are reloaded for the new hardware before the plan is rebuilt with the saved
        // selection and the settings are written.
        RefreshProfilesForHardware();
        RefreshPlan(useSavedSelection: true);
        SaveSettings();
        State.StatusMessage = Lang.T($"Игровой дисплей: {match.Name} · {match.ModeText}", $"Gaming display: {match.Name} · {match.ModeText}");
    }

    private void RefreshProfilesForHardware()
    {
        // Picks the previous profile if it still exists after reloading, otherwise the recommended
        // one, otherwise the first. An empty list leaves the saved profile id unchanged.
        var selectedId = NormalizeProfileId(State.SelectedProfile?.Id ?? State.Settings.SelectedProfileId);
        ReplaceCollection(State.Profiles, ActiveGamePlugin.LoadProfiles(State.Hardware));
        State.SelectedProfile = State.Profiles.FirstOrDefault(profile => profile.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase))
                               ?? State.Profiles.FirstOrDefault(profile => profile.Recommended)
                               ?? State.Profiles.FirstOrDefault();
        if (State.SelectedProfile is not null) State.Settings.SelectedProfileId = State.SelectedProfile.Id;
    }

    /// <summary>
    /// Maps legacy ids to current ones, and null or empty to "competitive". For example,
    /// "Competitive-165" is lowercased to "competitive-165" and becomes "competitive". Any other id
    /// is returned in its original case; later lookups ignore case.
    /// </summary>
    private static string NormalizeProfileId(string? id) => id?.ToLowerInvariant() switch
    {
        "competitive-165" => "competitive",
        "balanced-165" => "balanced",
        "quality-120" => "quality",
        null or "" => "competitive",
        _ => id
    };

    /// <summary>
    /// Current selections overwrite the saved ids before the save. A null game, profile or display
    /// keeps the previously saved value.
    /// </summary>
    public void SaveSettings()
    {
        State.Settings.SelectedGamePluginId = ActiveGamePlugin.Id;
        if (State.SelectedCatalogGame is not null) State.Settings.SelectedGameId = State.SelectedCatalogGame.Id;
        State.Settings.SelectedDeviceAnalyzerId = Hardware.Id;
        if (State.SelectedProfile is not null) State.Settings.SelectedProfileId = State.SelectedProfile.Id;
        if (State.SelectedDisplay is not null) State.Settings.SelectedDisplayDeviceName = State.SelectedDisplay.DeviceName;
        Settings.Save(State.Settings);
    }

    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // A bulk collection is reset in one operation. A plain ObservableCollection is cleared and
        // refilled item by item, raising a change event for each add.
        if (target is Core.BulkObservableCollection<T> bulk)
        {
            bulk.Reset(source);
            return;
        }

        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    private void ReadGameCoreFrameCap(GameProcessCandidate game)
    {
        var catalog = GameOptimization.GetGame(game.GameId);
        // A game that is not in the catalog leaves the frame cap at its default value.
        _gameCoreFrameCap = catalog is null
            ? default
            : FrameCapProbe.ReadUnrealLimits(
                GameOptimization.ResolveConfigPath(catalog),
                catalog.SettingsSection);
    }

    internal static string DescribeGameCoreLimit(LivePcSample? sample, double hottestThread,
        double configuredLimit, bool vSync, int refreshHz)
    {
        // Only a fresh sample of a foreground, ready game window is judged; anything else gets the
        // waiting message.
        if (sample is null || !sample.Fresh || !sample.Foreground || !sample.WindowReady)
            return Lang.T("Нужен замер в активной игре.", "Waiting for a foreground game sample.");
        // Without vSync the refresh rate is passed as 0. Checks run in order: frame limiter,
        // saturated game thread, then GPU load. For example, a saturated sample with hottestThread
        // 0.92 and GPU 60% gives the thread-limited text with "92%".
        var verdict = FrameCapProbe.Judge(
            sample.Frames.AverageFps, sample.Frames.FrametimeCvPercent,
            vSync ? refreshHz : 0, configuredLimit, vSync);
        if (verdict.Capped)
            return Lang.T($"Срабатывает ограничитель кадров · {verdict.CapFps} FPS", $"Frame rate limit is active · {verdict.CapFps} FPS");
        if (sample.FrameThreadSaturated && hottestThread >= 0.8 && hottestThread <= 1
            && sample.GpuPercent is >= 0 and < 85)
            return Lang.T($"Кадры ограничены потоком игры · {hottestThread:P0} логического ядра, GPU {sample.GpuPercent:0}%",
                $"Frames are limited by a game thread · {hottestThread:P0} of one logical core, GPU {sample.GpuPercent:0}%");
        if (sample.GpuPercent is >= 97 and <= 100)
            return Lang.T("Вероятен упор в видеокарту · загрузка от 97%.", "Likely GPU-limited · at least 97% utilization.");
        return Lang.T("Однозначное ограничение пока не выявлено.", "No clear limit detected yet.");
    }

    /// <summary>
    /// Shutdown work is needed while Gamecore is armed or a start is still pending.
    /// </summary>
    public bool GameCoreNeedsShutdown => State.GameCoreArmed || _gameCoreStarting is not null;

    public async Task QuiesceGameCoreForShutdownAsync()
    {
        if (!GameCoreNeedsShutdown) return;
        // The closing flag makes ToggleGameCoreAsync refuse further changes. A pending start is
        // awaited so shutdown does not race it.
        _gameCoreClosing = true;
        State.GameCoreArmed = false;
        GameWatcher.Stop();
        var starting = _gameCoreStarting;
        if (starting is not null) await starting.Task;
    }

    public async Task ToggleGameCoreAsync()
    {
        if (!State.IsPremiumUnlocked)
        {
            State.StatusMessage = Lang.T("Для Gamecore X нужен Premium.", "Gamecore X requires Premium.");
            return;
        }
        // Toggling is ignored during shutdown or while another operation is busy.
        if (_gameCoreClosing || State.IsBusy) return;
        if (State.GameCoreArmed)
        {
            DisarmGameCore();
            if (State.GameSession.Active) await StopGameSessionAsync();
            // The stopped message is withheld after a failed startup recovery.
            if (!_startupRecoveryFailed)
                State.StatusMessage = Lang.T("Gamecore X остановлен.", "Gamecore X stopped.");
            return;
        }
        // Arming is refused while recovery is unfinished or failed, or while another exclusive
        // mode or proof run is active.
        if (!_startupRecoveryFinished || _startupRecoveryFailed || StabilityGuard.HasUnresolvedRecovery
            || _extremeArmed || State.StreamBoost.Active || Proof.IsRunning || _automaticProofCycleActive)
        {
            State.StatusMessage = Lang.T("Gamecore X доступен после завершения текущей операции или сессии.", "Gamecore X is available after the current operation or session ends.");
            return;
        }
        if (State.GameSession.Active)
        {
            await StopGameSessionAsync();
            // Conditions are checked again after the await, because stopping the session can end
            // in failed recovery, a lost premium unlock or shutdown.
            if (_startupRecoveryFailed || StabilityGuard.HasUnresolvedRecovery || !State.IsPremiumUnlocked || _gameCoreClosing) return;
        }
        State.GameCoreArmed = true;
        // The watcher is stopped before the refresh, so it restarts under the armed state.
        GameWatcher.Stop();
        RefreshGameWatcher();
        State.StatusMessage = Lang.T("Gamecore X активен · ожидание игры", "Gamecore X armed · waiting for a game");
    }

    private void DisarmGameCore()
    {
        if (!State.GameCoreArmed) return;
        State.GameCoreArmed = false;
        RefreshGameWatcher();
    }

    private static void ApplyGameCoreSessionSettings(AppSettings settings)
    {
        // Off and Extreme are forced to Balanced; any other focus mode is kept as it is.
        if (settings.GameFocusMode is GameFocusMode.Off or GameFocusMode.Extreme)
            settings.GameFocusMode = GameFocusMode.Balanced;
        settings.EnableStutterHunter = true;
        settings.EnableStutterAutoRescue = true;
        settings.EnableGameProcessPriority = true;
        settings.EnableGameHighQos = true;
        settings.EnableGameMemoryPriority = true;
    }

    internal static bool PromptOptimizationAllowed(bool proUnlocked) => proUnlocked;

    private void RefreshPromptOptimizationGate()
    {
        var available = PromptOptimizationAllowed(State.IsPremiumUnlocked);
        PromptOptimization.Allowed = available;
        // While the card is active its plan is left untouched; it is cleared only when the card is
        // both locked and idle.
        if (available || PromptOptimization.Active) return;
        PromptOptimization.Plan = null;
        PromptOptimization.Status = Lang.T(
            "Карточка по запросу доступна в PRO. Игровой режим, стрим-режим и инструменты остаются доступны вручную.",
            "The request card is a PRO feature. Game mode, stream mode and the tools stay available by hand.");
    }

    public async Task BuildPromptOptimizationAsync(CancellationToken token = default)
    {
        // A zero timeout makes this a try-acquire: a build already in progress makes this call
        // return without doing anything. Release happens only in the finally block, after the gate
        // was taken.
        if (!await _promptGate.WaitAsync(0, token)) return;
        var card = PromptOptimization;
        try
        {
            // A scenario that is already running must be restored before a new plan replaces it.
            if (card.Active)
            {
                card.Status = Lang.T(
                    "Сначала завершите текущий сценарий этой карточки.",
                    "Restore this card's current scenario first.");
                return;
            }
            if (!PromptOptimizationAllowed(State.IsPremiumUnlocked))
            {
                card.Plan = null;
                card.Status = Lang.T(
                    "Карточка по запросу доступна в PRO. Все её настройки остаются доступны вручную: игровой режим, стрим-режим и инструменты — без ключа.",
                    "The request card is a PRO feature. Everything it sets stays available by hand: game mode, stream mode and the tools work without a key.");
                return;
            }
            card.IsBusy = true;
            var plan = PromptOptimizationPlanner.Parse(card.Query, GameCatalog.Entries, PromptOptimizationAllowed(State.IsPremiumUnlocked));
            _preparedPrompt = plan;
            card.Plan = plan;
            // Earlier candidates and selections are cleared before the new plan's lookups fill
            // them.
            card.Games.Clear();
            card.Encoders.Clear();
            card.SelectedGame = null;
            card.SelectedObs = null;
            if (plan.NeedsGame)
            {
                var candidates = await GameDiscovery.FindRunningCandidatesAsync(token);
                // Running games are filtered to the requested game when one is named. A single
                // match is selected automatically.
                foreach (var game in candidates.Where(game => plan.RequestedGameId is null || game.GameId.Equals(plan.RequestedGameId, StringComparison.OrdinalIgnoreCase)))
                    card.Games.Add(game);
                if (plan.RequestedGameId is not null && card.Games.Count == 1) card.SelectedGame = card.Games[0];
            }
            if (plan.NeedsObs)
            {
                foreach (var encoder in await StreamBoost.FindObsAsync(token)) card.Encoders.Add(encoder);
                // A single OBS instance found is selected automatically.
                if (card.Encoders.Count == 1)
                    card.SelectedObs = card.Encoders[0];
            }
            // A missing game is reported before a missing OBS. The ready message is shown only
            // when every required input was found.
            card.Status = plan.NeedsGame && card.Games.Count == 0
                ? Lang.T($"Запустите {plan.RequestedGameName ?? "игру"} и обновите карточку.", $"Start {plan.RequestedGameName ?? "the game"} and refresh the card.")
                : plan.NeedsObs && card.Encoders.Count == 0
                    ? Lang.T("Запустите OBS и обновите карточку.", "Start OBS and refresh the card.")
                    : Lang.T("Карточка готова. Пока ничего не изменено.", "The card is ready. Nothing has changed yet.");
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation during discovery, shows its message on the card;
            // the finally block still clears busy and releases the gate.
            card.Status = exception.Message;
        }
        finally
        {
            card.IsBusy = false;
            _promptGate.Release();
        }
    }
}
