/*
 * Handles the user-facing actions of the service. It selects profiles, toggles VRR and full
 * automation, rebuilds the localized lists and recomputes the optimization plan and its insight
 * texts. It also drives Smart Core optimization, evaluation and measurement. Most actions write
 * into the shared State and Settings, then call RefreshPlan, which ends in RefreshProfileInsights,
 * and persist through SaveSettings. The optimization entry points check
 * _automaticProofCycleActive, Proof.IsRunning and State.IsBusy before and after their awaits,
 * because another operation may start while they are suspended. ApplyMaximumSafeOptimizationAsync
 * rewrites settings and the selection, then delegates to ApplySmartOptimizationAsync, which scans,
 * plans, applies and may start a game session.
 */
using System.Security.Principal;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Platform;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    /// <summary>
    /// A null profile is ignored, and nothing is changed or saved.
    /// </summary>
    public void SelectProfile(OptimizationProfile profile)
    {
        if (profile == null) return;
        // The id is written into Settings as well as State, so that the choice is still there
        // after SaveSettings and a restart.
        State.SelectedProfile = profile; State.Settings.SelectedProfileId = profile.Id;
        // The resolved policy's defaults overwrite the matching fields in Settings, which can
        // include GameFocusMode.
        ProfilePolicyService.ApplyDefaults(State.Settings, ProfilePolicyService.Resolve(profile)); State.Settings.ProfilePolicyRevision = 8;
        // Focus mode is resolved again because ApplyDefaults may have just changed GameFocusMode.
        // RefreshPlan(false) drops the saved action selection, so the new profile's defaults
        // decide what is selected.
        State.SelectedFocusMode = GameFocusModeOption.Resolve(State.Settings.GameFocusMode); RefreshPlan(false); RefreshProfileInsights(); SaveSettings(); State.StatusMessage = Lang.T("Профиль активен: " + profile.Name, "Profile active: " + profile.Name);
    }
    /// <summary>
    /// Enabling switches to the "competitive-vrr" profile when the list has one. Disabling moves
    /// away only if that profile is the current one. Settings are saved in every case.
    /// </summary>
    public void SetVrrEnabled(bool enabled)
    {
        State.Settings.VrrEnabled = enabled;
        if (enabled)
        {
            // If no "competitive-vrr" profile exists, the current profile stays selected and only
            // VrrEnabled changes.
            var vrrProfile = State.Profiles.FirstOrDefault(profile => profile.Id == "competitive-vrr");
            if (vrrProfile != null) State.SelectedProfile = vrrProfile;
        }
        else if (State.SelectedProfile?.Id == "competitive-vrr")
        {
            // If "competitive" is missing, SelectedProfile becomes null, the block below is
            // skipped, and SelectedProfileId keeps its old value.
            State.SelectedProfile = State.Profiles.FirstOrDefault(profile => profile.Id == "competitive");
        }
        if (State.SelectedProfile != null)
        {
            State.Settings.SelectedProfileId = State.SelectedProfile.Id;
            ProfilePolicyService.ApplyDefaults(State.Settings, ProfilePolicyService.Resolve(State.SelectedProfile));
            RefreshPlan(false);
            State.StatusMessage = Lang.T("Профиль активен: " + State.SelectedProfile.Name, "Profile active: " + State.SelectedProfile.Name);
        }
        SaveSettings();
    }
    public void ReloadLocalizedContent()
    {
        // Перестроить списки на текущем языке, сохранив выбранные значения:
        // сдвиг индекса при замене коллекции не должен перетереть настройки.
        var focusMode = State.Settings.GameFocusMode;
        // The setting is read into a local before the collection is replaced, so the saved choice
        // can be resolved again afterwards.
        ReplaceCollection(State.FocusModes, GameFocusModeOption.Defaults);
        State.SelectedFocusMode = GameFocusModeOption.Resolve(focusMode);
        var balanceMode = State.Settings.StreamBalanceMode;
        ReplaceCollection(State.StreamBalanceModes, StreamBalanceOption.Defaults);
        State.SelectedStreamBalance = StreamBalanceOption.Resolve(balanceMode);

        var profileId = State.Settings.SelectedProfileId;
        // Profiles come from the active game plugin for the detected hardware, so the list can
        // differ between machines.
        ReplaceCollection(State.Profiles, ActiveGamePlugin.LoadProfiles(State.Hardware));
        // Fallback order is the saved id (compared case-insensitively), then the first recommended
        // profile, then the first profile. The result is null when the plugin returns no profiles.
        State.SelectedProfile = State.Profiles.FirstOrDefault(profile => profile.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase))
                                ?? State.Profiles.FirstOrDefault(profile => profile.Recommended)
                                ?? State.Profiles.FirstOrDefault();
        ReplaceCollection(State.DpiStrategies, DpiBypass.Strategies);
        // Same fallback chain as for profiles, keyed by SelectedDpiStrategyId.
        State.SelectedDpiStrategy = State.DpiStrategies.FirstOrDefault(item => item.Id.Equals(State.Settings.SelectedDpiStrategyId, StringComparison.OrdinalIgnoreCase))
                                    ?? State.DpiStrategies.FirstOrDefault(item => item.Recommended)
                                    ?? State.DpiStrategies.FirstOrDefault();
        // Uses the default useSavedSelection=true, so a language switch keeps the user's ticked
        // actions.
        RefreshPlan();
    }
    /// <summary>
    /// Builds a fresh plan from hardware and settings on every call. A saved selection replaces the
    /// optimizer's own IsSelected values only when useSavedSelection is true and the saved list is
    /// not empty. An empty saved list leaves the optimizer's defaults in place.
    /// </summary>
    public void RefreshPlan(bool useSavedSelection = true)
    {
        var plan = Optimizer.BuildPlan(State.Hardware, State.Settings).ToList();
        var selected = State.Settings.SelectedOptimizationActionIds;
        // Example: a saved list of ["Safe-Cleanup"] matches the "safe-cleanup" item through
        // OrdinalIgnoreCase, and every other item is deselected before the flag pass below.
        if (useSavedSelection && selected.Count > 0)
        {
            var selectedSet = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in plan) item.IsSelected = selectedSet.Contains(item.Id);
        }
        // These calls run after the saved-selection pass, so for these ids the settings flags and
        // the catalog-game check are the last word before the plan is published.
        SetSelected(plan, "game-settings", State.SelectedCatalogGame != null);
        SetSelected(plan, "game-compatibility-profile", State.SelectedCatalogGame != null);
        SetSelected(plan, "multimedia-scheduler", State.Settings.EnableMmcssAction);
        SetSelected(plan, "windows-game-mode", State.Settings.EnableGameModeAction);
        SetSelected(plan, "windows-animations", State.Settings.EnableWindowsAnimationsAction);
        SetSelected(plan, "fortnite-gpu-preference", State.Settings.EnableGpuPreferenceAction);
        SetSelected(plan, "disable-mouse-acceleration", State.Settings.EnableMouseAccelerationAction);
        SetSelected(plan, "safe-cleanup", State.Settings.EnableSafeCleanupAction);
        SetSelected(plan, "network-rss", State.Settings.EnableRssAction);
        SetSelected(plan, "network-checksum-offload", State.Settings.EnableChecksumOffloadAction);
        // `is ... or ... or ...` is a single pattern on SelectedProfileId, so all three conditions
        // must hold. Example: the flag is on and the profile is "competitive", but CpuThreads is
        // 6, so the action stays unselected.
        SetSelected(plan, "network-interrupt-moderation", State.Settings.EnableInterruptModerationAction && State.Hardware.CpuThreads >= 8 && State.Settings.SelectedProfileId is "competitive" or "competitive-vrr" or "maximum-fps");
        SetSelected(plan, "network-power-latency", State.Settings.EnableNetworkPowerLatencyAction);
        SetSelected(plan, "global-timer-resolution-requests", State.Settings.EnableGlobalTimerResolutionRequests);
        SetSelected(plan, "vpn-mtu-guard", State.Settings.EnableVpnMtuGuard);
        SetSelected(plan, "disable-background-capture", State.Settings.IncludeOptionalActions);
        // The observable collection is replaced only after every selection change, and the count
        // is taken from the published list.
        ReplaceCollection(State.OptimizationPlan, plan);
        State.RecommendedActionCount = State.OptimizationPlan.Count(item => item.IsSelected);
        RefreshProfileInsights();
    }
    /// <summary>
    /// Derives the display texts from the selected profile's policy, the latest metrics, the scan
    /// state and the current plan. It changes no settings.
    /// </summary>
    public void RefreshProfileInsights()
    {
        var policy = ProfilePolicyService.Resolve(State.SelectedProfile);
        State.ProfilePolicySummary = policy.PowerSummary; State.ProfileRuntimeSummary = policy.RuntimeSummary; State.ProfileRiskLabel = policy.RiskLabel;
        var metrics = State.CurrentMetrics;
        // If metrics are unavailable, the text says they are pending. Otherwise packet loss above
        // 1 or jitter above 12 ms reports spikes. Example: loss 0.5 and jitter 15 give "Spikes or
        // losses present".
        State.StabilityInsightText = metrics.Available ? metrics.PacketLossPercent > 1 || metrics.JitterMs > 12 ? Lang.T("Есть скачки или потери", "Spikes or losses present") : Lang.T("Стабильно", "Stable") : Lang.T("Будет измерена после анализа", "Measured after the scan");
        // Before a scan the hardware bottleneck is not shown. Instead the text asks for a scan.
        State.BottleneckInsightText = State.ScanCompleted ? State.Hardware.Bottleneck : Lang.T("Нужна проверка ПК", "The PC needs a scan");
        var selected = State.OptimizationPlan.Count(item => item.IsSelected);
        // The floor of 1 means an empty plan reads "0 of 1 improvements" rather than "0 of 0".
        var total = Math.Max(1, State.OptimizationPlan.Count);
        State.OptimizationLevelText = Lang.T($"{selected} из {total} улучшений", $"{selected} of {total} improvements");
        // The text uses the selected count, not the total. Zero selected actions reads as an
        // already tuned system.
        State.BoostPotentialText = selected == 0 ? Lang.T("Система настроена", "The system is tuned") : Lang.T($"Доступно: {selected}", $"Available: {selected}");
    }
    public async Task RefreshSystemMetricsAsync(CancellationToken cancellationToken = default)
    {
        // Latency baselines and the selected game's executable path feed the capture. The path is
        // null when no game is selected. Insights and the score are then recomputed from the new
        // metrics.
        State.CurrentMetrics = await SystemMetrics.CaptureAsync(State.LiveLatency, State.BaselineLatency, State.SelectedGameProcess?.ExecutablePath, cancellationToken);
        RefreshProfileInsights();
        RefreshEternalScore();
    }
    public WindowsAutoStartService WindowsAutoStart { get; private set; }

    /// <summary>
    /// Returns false only when enabling without a premium key. In that case FullAutomation is
    /// forced off and nothing is saved. Every other call returns true after saving.
    /// </summary>
    public bool ApplyFullAutomation(bool enabled)
    {
        if (enabled && !State.IsPremiumUnlocked)
        {
            Log.Warning(Lang.T("Полная автоматизация доступна с ключом PRO", "Full automation requires a PRO key"), Lang.T("Оптимизация и замер по-прежнему работают вручную и бесплатно.", "Optimization and measurement still work manually and free of charge."));
            // Свитч был включён визуально до чтения ключа: откатить без лишнего сохранения.
            State.Settings.FullAutomation = false;
            return false;
        }
        // Enabling turns on the whole chain of session start, proof cycle and plan auto-apply.
        // Disabling clears the last two but leaves AutoStartGameSession as it was.
        State.Settings.FullAutomation = enabled;
        if (enabled)
        {
            // Полный режим — это не только фоновый запуск приложения, а полный цикл:
            // игра найдена → Smart Core движок оптимизирует → Proof замеряет и сравнивает.
            // Включается одним переключателем, без скрытых галочек.
            State.Settings.AutoStartGameSession = true;
            State.Settings.EnableAutomaticProofCycle = true;
            State.Settings.AutoApplyOptimizationPlan = true;
        }
        else
        {
            // Автомат выключен: снять автоприменение и остановить автоматический цикл Proof.
            State.Settings.AutoApplyOptimizationPlan = false;
            State.Settings.EnableAutomaticProofCycle = false;
            // Any proof autopilot already running is cancelled so that it does not continue after
            // automation is switched off.
            CancelProofAutopilot();
        }
        // Settings are saved before the watcher is refreshed, and both happen before change
        // notifications go out to listeners.
        SaveSettings();
        RefreshGameWatcher();
        State.NotifySettingsChanged();
        State.RefreshAutomationState();
        return true;
    }
    /// <summary>The recovery of an interrupted session that Initialize starts; the start's commands wait for it.</summary>
    public Task StartupRecovery => _startupRecoveryTask;

    /// <summary>
    /// Must run after Initialize has created _startupRecoveryTask. Awaiting a null task would throw
    /// a NullReferenceException here, outside the try block.
    /// </summary>
    public async Task RunStartupAutomationAsync(CancellationToken cancellationToken = default)
    {
        // Smoke-тест — чистый запуск для проверки бинарника; автоматика в нём не стартует.
        if (App.IsSmokeTest) return;
        // Recovery of an interrupted session must finish first, so automation never acts on a
        // half-restored system.
        await _startupRecoveryTask!;
        // Skips everything if recovery failed or if a scan, session, proof cycle or proof run is
        // already going.
        if (_startupRecoveryFailed || State.IsBusy || State.GameSession.Active || _automaticProofCycleActive || Proof.IsRunning) return;
        try
        {
            // Видимый переключатель и реальное состояние автозапуска Windows не должны расходиться:
            // применяем настройку даже без полной автоматизации.
            if (WindowsAutoStart.IsEnabled() != State.Settings.StartWithWindows)
                WindowsAutoStart.Apply(State.Settings.StartWithWindows);
            // Автоматическая подготовка — только при включённом автоприменении плана и ключе PRO.
            if (!State.Settings.AutoApplyOptimizationPlan || !State.IsPremiumUnlocked) return;
            Log.Info(Lang.T("Автоматическая оптимизация", "Automatic optimization"), Lang.T("Анализируем ПК и готовим Smart Core к запуску игры", "Analyzing the PC and preparing Smart Core for a game"));
            // The log line above is written even when this early return follows.
            if (GameDiscovery.AnyCatalogProcessRunning()) return; // Игра уже идёт — применится вместе с игровой сессией, а не фоновым циклом.
            // Any exception from here, including cancellation, lands in the catch below and is
            // logged as a warning rather than propagated.
            await ApplyAutomaticPreparationAsync(cancellationToken);
        }
        catch (Exception ex) { Log.Warning(Lang.T("Автоматика запуска не отработала", "Startup automation did not run"), ex.Message); }
    }

    // EternalScore не обязан рушить цикл оптимизации: если расчёт упал, пишем предупреждение и продолжаем работу.
    public void RefreshEternalScore()
    {
        try { State.EternalScore = EternalScore.Calculate(State); }
        catch (Exception ex) { Log.Warning("Не удалось пересчитать EternalScore", ex.Message); }
    }

    /// <summary>
    /// Settings are taken from the explicit override first, then from the running game session's
    /// settings, then from State.Settings. Cancellation is rethrown. Any other failure is logged
    /// and leaves the previous Smart Core plan and lists unchanged.
    /// </summary>
    public async Task RefreshSmartCoreAsync(CancellationToken cancellationToken = default, AppSettings? settingsOverride = null)
    {
        try
        {
                // The latest "After" proof record for the selected game is preferred, with its
                // Baseline record as the fallback. With no game selected, the path is an empty
                // string.
                var proofStorage = ProofStorage.Load();
                var gamePath = State.SelectedGameProcess?.ExecutablePath ?? string.Empty;
                var latest = ProofStorageService.Latest(proofStorage, ProofPhase.After, gamePath)
                             ?? ProofStorageService.Latest(proofStorage, ProofPhase.Baseline, gamePath);
                // Values are copied into locals on the calling thread before Task.Run, so the
                // background build does not read them from State. FrameThreadSaturated is the
                // exception: it is read inside the lambda.
                var hardware = State.Hardware; var settings = settingsOverride ?? _activeGameSessionSettings ?? State.Settings; var metrics = State.CurrentMetrics;
                var game = State.SelectedGameProcess; var stream = State.StreamBoost.Active; var storage = State.StorageInsight; var extremeArmed = _extremeArmed; var proUnlocked = State.IsPremiumUnlocked;
                // Построение плана Smart Core выполняется вне UI-потока.
                var plan = await Task.Run(() =>
                {
                    var context = SmartCore.BuildContext(hardware, settings, metrics, game, stream, latest, storage, extremeArmed, State.GameSession.FrameThreadSaturated, proUnlocked);
                    return SmartCore.BuildPlan(context);
                }, cancellationToken);
                // Results are assigned after the await, back in the caller's context, which is
                // where the UI-bound State lists are updated.
                State.Bottleneck = plan.Bottleneck;
                State.SmartPlan = plan;
                ReplaceCollection(State.SmartPlanItems, plan.Items);
                ReplaceCollection(State.HeadroomItems, plan.HeadroomFindings);
                State.BottleneckInsightText = plan.Bottleneck.Title;
                State.SmartCoreStatus = plan.HeadlineText + " · " + plan.SkippedText;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Warning(Lang.T("Не удалось построить план Smart Core", "The Smart Core plan could not be built"), ex.Message); }
    }
    /// <summary>
    /// The busy check runs again after the scan and the Smart Core refresh, because another
    /// operation may have started during those awaits. Both checks return a failed result with zero
    /// counts instead of throwing.
    /// </summary>
    public async Task<OptimizationRunResult> ApplySmartOptimizationAsync(CancellationToken cancellationToken = default)
    {
        if (_automaticProofCycleActive || Proof.IsRunning || State.IsBusy) return new OptimizationRunResult(false, Lang.T("Дождитесь завершения текущей операции.", "Wait for the current operation to finish."), null, 0, 0);
        if (!State.ScanCompleted) await ScanAsync(cancellationToken);
        await RefreshSmartCoreAsync(cancellationToken);
        if (_automaticProofCycleActive || Proof.IsRunning || State.IsBusy) return new OptimizationRunResult(false, Lang.T("Дождитесь завершения текущей операции.", "Wait for the current operation to finish."), null, 0, 0);
        SelectSmartCoreSafeActions();
        var result = await ApplySelectedAsync(cancellationToken);
        // If a proof run or cycle started during the apply, the persistent layer, the re-analysis
        // and the session start are all skipped.
        if (_automaticProofCycleActive || Proof.IsRunning) return result;

        // Слой постоянных улучшений Smart Core применяется после основного плана.
        State.IsBusy = true;
        BoostRunSummary boost;
        try { boost = await SmartCore.ApplyPersistentAsync(cancellationToken); }
        finally { State.IsBusy = false; }
        // Background processes, startup items, metrics and the Smart Core plan are refreshed so
        // that they reflect the state after both layers were applied.
        ReplaceCollection(State.BackgroundProcesses, await Startup.AnalyzeProcessesAsync());
        ReplaceCollection(State.StartupItems, await Startup.AnalyzeStartupAsync());
        await RefreshSystemMetricsAsync(cancellationToken);
        await RefreshSmartCoreAsync(cancellationToken);
        RefreshEternalScore();
        // A session starts only when the main apply succeeded, no proof cycle or session is
        // active, and a game process is selected. A failed start is only logged, and the returned
        // result is unchanged.
        if (result.Success && !_automaticProofCycleActive && !State.GameSession.Active && State.SelectedGameProcess != null)
        {
            var started = await StartGameSessionCoreAsync(cancellationToken);
            if (!started.Success) Log.Warning(Lang.T("Рекомендации Smart Core подготовлены, но сессия не запущена", "Smart Core recommendations are prepared but the session did not start"), started.Message);
        }
        // The Boost Layer summary replaces the status only when that layer produced results.
        if (boost.Results.Count > 0)
        {
            State.SmartCoreStatus = result.Message + " · Boost Layer: " + boost.SummaryText;
            State.StatusMessage = State.SmartCoreStatus;
        }
        return result;
    }
    /// <summary>
    /// Checks run in a fixed order: busy, then Plus access, then an active game session. Any
    /// failure returns before a single setting is changed.
    /// </summary>
    public async Task<OptimizationRunResult> ApplyMaximumSafeOptimizationAsync(CancellationToken cancellationToken = default)
    {
        if (_automaticProofCycleActive || Proof.IsRunning || State.IsBusy) return new OptimizationRunResult(false, Lang.T("Дождитесь завершения текущей операции.", "Wait for the current operation to finish."), null, 0, 0);
        if (!State.HasPlusAccess) return new OptimizationRunResult(false, Lang.T("Максимум доступен в Plus.", "Maximum is available in Plus."), null, 0, 0);
        if (State.GameSession.Active) return new OptimizationRunResult(false, Lang.T("Сначала завершите игровую сессию.", "Finish the current game session first."), null, 0, 0);
        if (!State.ScanCompleted) await ScanAsync(cancellationToken);
        // Настоящий максимум Game Focus: процесс, QoS, RAM и совместимый профиль.
        // Меры уровня драйвера сети остаются выключены: их эффект спорен, а риск выше.
        State.Settings.GameFocusMode = GameFocusMode.Max;
        // Process, memory and traffic priority plus the session boost are all enabled, while the
        // four network driver actions are forced off.
        State.Settings.EnableGameProcessPriority = true;
        State.Settings.EnableGameHighQos = true;
        State.Settings.EnableGameMemoryPriority = true;
        State.Settings.EnableGameTrafficPriority = true;
        State.Settings.EnableBackgroundTrafficShaper = true;
        State.Settings.EnableSessionSystemBoost = true;
        State.Settings.EnableBackgroundPriorityControl = true;
        State.Settings.EnableBackgroundMemoryPriority = true;
        State.Settings.EnableMmcssAction = true;
        State.Settings.EnableGameModeAction = true;
        State.Settings.EnableWindowsAnimationsAction = true;
        State.Settings.EnableRssAction = false;
        State.Settings.EnableChecksumOffloadAction = false;
        State.Settings.EnableInterruptModerationAction = false;
        State.Settings.EnableNetworkPowerLatencyAction = false;
        State.Settings.AutoStartGameSession = true;
        // false drops the saved action selection, so the plan is rebuilt from the settings just
        // written.
        RefreshPlan(false);
        // This overrides the selection that RefreshPlan(false) just made: only Safe,
        // non-destructive, non-driver actions stay selected.
        foreach (var item in State.OptimizationPlan) item.IsSelected = item.Safety == OptimizationSafety.Safe && !item.IsDestructive && !IsNetworkDriverAction(item.Id);
        // The count is recomputed because the loop above changed the selection after RefreshPlan
        // had counted it.
        State.RecommendedActionCount = State.OptimizationPlan.Count(item => item.IsSelected);
        // The scan has already completed here, so the inner call skips scanning. Its own busy
        // check can still return a failure.
        var result = await ApplySmartOptimizationAsync(cancellationToken);
        // The summary is shown only when nothing failed. Otherwise the status keeps whatever the
        // inner call set.
        if (result.FailedCount == 0) State.StatusMessage = Lang.T($"Максимум применён: {result.AppliedCount} безопасных изменений. Игровая сессия добавит подходящие временные меры при запуске игры.", $"Maximum applied: {result.AppliedCount} safe changes. The game session will add suitable temporary measures when the game starts.");
        // The Max settings are saved even if the inner call returned early or reported failures.
        SaveSettings();
        return result;
    }
    /// <summary>
    /// The verdict is based on State.ProofComparison. A regression during an active session stops
    /// the session and rewrites the verdict text. An improvement may save a game profile. The Smart
    /// Core plan is rebuilt last, so it sees the new verdict.
    /// </summary>
    public async Task<SmartCoreVerdict> EvaluateSmartCoreAsync(CancellationToken cancellationToken = default)
    {
        var verdict = await SmartCore.EvaluateAsync(State.ProofComparison, cancellationToken);
        if (verdict.Verdict == ProofVerdict.Regressed && State.GameSession.Active)
        {
            await StopGameSessionAsync(cancellationToken);
            // RolledBack is raised to at least 1 because the session stop is itself a rollback.
            // Example: a verdict with RolledBack 0 is reported as 1.
            verdict = verdict with { Title = Lang.T("Сессия автоматически восстановлена", "Session automatically restored"), Summary = Lang.T("Proof Engine подтвердил ухудшение. Все временные настройки Game Focus сняты; следующий автоплан будет щадящим.", "Proof Engine confirmed a regression. All temporary Game Focus settings were removed; the next automatic plan will be conservative."), RolledBack = Math.Max(1, verdict.RolledBack) };
        }
        // Прирост подтверждён измерением: если у игры ещё нет своего профиля, сохраняем
        // именно эти, проверенные на этой машине, настройки — в следующий раз сработает сразу.
        if (verdict.Verdict == ProofVerdict.Improved) KeepProvenGameProfile();
        State.SmartVerdict = verdict;
        await RefreshSmartCoreAsync(cancellationToken);
        return verdict;
    }

    /// <summary>
    /// Only premium users with a selected game get a profile saved. An existing profile for that
    /// game is never overwritten here, and the user is only told how to save it again.
    /// </summary>
    private void KeepProvenGameProfile()
    {
        if (!State.IsPremiumUnlocked) return;
        var game = State.SelectedGameProcess;
        if (game is null) return;
        if (GameProfiles.Find(game) != null)
        {
            State.StatusMessage = Lang.T($"Прирост подтверждён замером. У {game.DisplayName} уже есть свой профиль — если хотите закрепить именно эти настройки, сохраните профиль заново.", $"The gain is confirmed by measurement. {game.DisplayName} already has its own profile — save it again if you want to lock in these settings.");
            return;
        }
        try
        {
            // Current Settings are saved as the game's profile. A failed save is logged, and the
            // status message is left unchanged.
            State.SavedGameProfile = GameProfiles.Save(game, State.Settings);
            State.StatusMessage = Lang.T($"Прирост подтверждён замером, и настройки сохранены как профиль {game.DisplayName}. В следующий раз он применится сам.", $"The gain is confirmed by measurement and the settings were saved as the {game.DisplayName} profile. It will be applied automatically next time.");
            Log.Success(Lang.T("Профиль игры сохранён по подтверждённому замеру", "Game profile saved from a confirmed run"), game.DisplayName);
        }
        catch (Exception ex) { Log.Warning("Не удалось сохранить профиль по замеру", ex.Message); }
    }
    public async Task<BoostOverheadSample> MeasureAppOverheadAsync(CancellationToken cancellationToken = default)
    {
        // The flag tells the measurement whether a game session or a proof run is active at the
        // moment of sampling.
        var sample = await BoostOverhead.MeasureAsync(State.GameSession.Active || State.ProofState.IsRunning, 1000, cancellationToken);
        State.AppOverhead = sample;
        return sample;
    }
    public async Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // If CheckAsync throws, the exception propagates and the "checking" text stays in place.
        State.UpdateStatusText = Lang.T("Проверяем обновления…", "Checking for updates…");
        var info = await Updates.CheckAsync(cancellationToken);
        State.UpdateStatusText = Updates.LastCheckMessage;
        return info;
    }
    /// <summary>
    /// Rebuilds the shared highlight list from the applied action ids. It adds one line per matched
    /// group, a generic line only when no group matched but something was applied, and a
    /// skipped-actions line when anything failed. Example: {"network-rss"} with one applied action
    /// yields only the network line.
    /// </summary>
    private void PopulateOptimizationHighlights(IReadOnlySet<string> selectedIds, OptimizationRunResult result)
    {
        var highlights = State.OptimizationExperience.Highlights;
        highlights.Clear();
        if (selectedIds.Contains("multimedia-scheduler") || selectedIds.Contains("windows-game-mode")) highlights.Add(Lang.T("Игра получила повышенный приоритет", "The game was given a higher priority"));
        if (selectedIds.Contains("windows-power-plan") || selectedIds.Contains("windows-animations")) highlights.Add(Lang.T("Настроена производительность Windows", "Windows performance was tuned"));
        // The prefix check ignores case. The Contains checks depend on the comparer of the set
        // passed in.
        if (selectedIds.Any(id => id.StartsWith("network-", StringComparison.OrdinalIgnoreCase))) highlights.Add(Lang.T("Сеть настроена для меньшей задержки", "The network was tuned for lower latency"));
        if (selectedIds.Contains("safe-cleanup")) highlights.Add(Lang.T("Освобождено безопасное временное место", "Safe temporary space was freed"));
        if (selectedIds.Contains("fortnite-gpu-preference") || selectedIds.Contains("game-compatibility-profile")) highlights.Add(Lang.T("Игра настроена под выбранный профиль", "The game was tuned for the selected profile"));
        if (highlights.Count == 0 && result.AppliedCount > 0) highlights.Add(Lang.T("Выбранные настройки применены и проверены", "The selected tweaks were applied and verified"));
        if (result.FailedCount > 0) highlights.Add(Lang.T("Часть действий пропущена — исходные значения сохранены", "Some actions were skipped — the original values are kept"));
    }
}
