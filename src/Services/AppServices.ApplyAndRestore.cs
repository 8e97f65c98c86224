/*
 * Runs the app's top-level game-route, full-restore, apply and single-restore actions, and handles
 * game catalog search and selection. Each action checks shared State flags such as IsBusy, premium
 * or plus access and administrator rights before handing work to a service object. Afterwards it
 * copies that service's snapshot or result back into State and refreshes the derived views. The
 * apply and restore paths set State.IsBusy inside try/finally so the flag is cleared even when a
 * service call throws or is cancelled.
 */
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    /// <summary>
    /// Direct mode always succeeds: it turns the route off, saves and stops any running route. Any
    /// other mode needs premium and a supported game, taken from the current selection or else from
    /// discovery. The mode is saved before the route starts, then the route snapshot and message
    /// are copied into State.
    /// </summary>
    public async Task<GameRouteResult> RunRouteAsync(GameRouteMode mode, CancellationToken cancellationToken = default)
    {
        // This check comes before the premium check, so a user without PRO can still switch back
        // to Direct and stop an existing route.
        if (mode == GameRouteMode.Direct)
        {
            State.Settings.GameRouteMode = GameRouteMode.Direct;
            State.Settings.EnableGameRouteBeta = false;
            SaveSettings();
            await StopRouteAsync(cancellationToken);
            return new GameRouteResult(true, false, State.GameRoute.Reason);
        }
        if (!State.IsPremiumUnlocked)
        {
            // The beta flag is cleared and saved here so the stored settings do not keep a route
            // enabled that this account cannot start.
            State.Settings.EnableGameRouteBeta = false;
            SaveSettings();
            return new GameRouteResult(false, false, Lang.T("Маршрут MelbeVel Beta доступен только в PRO. Активируйте ключ, чтобы использовать relay только для игры.", "MelbeVel Route Beta is available in PRO only. Activate a key to use game-only relay."));
        }
        var selected = State.SelectedGameProcess;
        // A selected game that is not supported is dropped instead of causing an error, which lets
        // discovery below supply a supported one.
        if (selected is not null && !GameRouteService.IsSupportedGameId(selected.GameId))
        {
            selected = null;
        }

        // Discovery runs only when no usable selection remains, and the first supported candidate
        // in discovery order is chosen.
        selected ??= (await GameDiscovery.FindRunningCandidatesAsync(cancellationToken))
            .FirstOrDefault(item => GameRouteService.IsSupportedGameId(item.GameId));
        if (selected is null)
        {
            return new GameRouteResult(false, false, Lang.T("Сначала запустите игру и обновите список MelbeVel.", "Start a game and refresh the MelbeVel list first."));
        }

        // Settings are saved before StartAsync, so the chosen mode stays stored even if starting
        // the route fails. Direct has already returned above, so the beta flag is set to true
        // here.
        State.Settings.GameRouteMode = mode;
        State.Settings.EnableGameRouteBeta = mode != GameRouteMode.Direct;
        SaveSettings();
        var result = await GameRoute.StartAsync(selected, mode, cancellationToken);
        // The route snapshot is read after StartAsync so State shows the route's state after the
        // attempt, whatever the result.
        State.GameRoute = GameRoute.Snapshot;
        State.StatusMessage = result.Message;
        return result;
    }

    public async Task StopRouteAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot is re-read after stopping so the UI shows the stopped state.
        await GameRoute.StopAsync(cancellationToken);
        State.GameRoute = GameRoute.Snapshot;
    }

    public async Task EnsureInitialStateAsync(CancellationToken cancellationToken = default)
    {
        // Only the capture's status text is copied into State. The snapshot itself stays with
        // InitialState and is used later by the "initial" restore step.
        await InitialState.EnsureCapturedAsync(cancellationToken);
        State.InitialStateStatus = InitialState.StatusText;
    }

    /// <summary>
    /// Replays every saved snapshot source, newest first, and adds up the restored and failed
    /// counts and the number of sources used. All three guards return before IsBusy is set, so none
    /// of them needs the finally block. Only the administrator guard sets the second result flag to
    /// true.
    /// </summary>
    public async Task<FullRestoreResult> RestoreAllKnownMelbeVelChangesAsync(CancellationToken cancellationToken = default)
    {
        if (State.IsBusy || _automaticProofCycleActive || Proof.IsRunning)
        {
            return new FullRestoreResult(false, false, false, 0, 0, 0, Lang.T("MelbeVel уже выполняет другую операцию.", "MelbeVel is already running another operation."));
        }

        if (!Admin.IsAdministrator)
        {
            return new FullRestoreResult(false, true, false, 0, 0, 0, Lang.T("Для полного возврата нужны права администратора.", "Full restore needs administrator rights."));
        }

        if (GameDiscovery.AnyCatalogProcessRunning())
        {
            return new FullRestoreResult(false, false, false, 0, 0, 0, Lang.T("Закройте запущенные игры перед полным возвратом MelbeVel.", "Close running games before a full MelbeVel restore."));
        }

        // IsBusy is set outside the try, and the outer finally always clears it, including on
        // cancellation.
        State.IsBusy = true;
        DisarmGameCore();
        State.BusyMessage = Lang.T("Возвращаем все известные изменения MelbeVel", "Restoring all known MelbeVel changes");
        State.StatusMessage = Lang.T("Собираем сохранённые снимки…", "Collecting saved snapshots…");
        try
        {
            // This inner catch only logs a failure to stop a component, so the restore still runs
            // with whatever layers did stop.
            try
            {
                // Stop the runtime layers first so no watcher recreates a timer, scheduler
                // policy, service mode or boost while another snapshot is being restored.
                await StopPromptOptimizationAsync();
                StopStutterHunt(keepReport: true);
                await SmartCore.StopSessionAsync(cancellationToken);
                await GameSession.StopAsync(cancellationToken);
                _extremeArmed = false;
                _activeGameSessionSettings = null;
                State.GameSession = GameSession.Snapshot;
                State.GameSessionMetrics = new GameSessionLiveMetrics();
                // DPI bypass and the Telegram proxy are stopped only if their snapshots report
                // them active.
                if (DpiBypass.GetSnapshot().Active) await DpiBypass.StopAsync(cancellationToken);
                if (TelegramProxy.GetSnapshot().Active) await TelegramProxy.StopAsync(cancellationToken);
                RefreshConnectivityStatus();
            }
            catch (Exception ex)
            {
                Log.Warning("Полный возврат: не все временные компоненты остановлены", ex.Message);
            }

            // Smart Core is refreshed before its PersistentSnapshots are read below.
            await RefreshSmartCoreAsync(cancellationToken);

            // Kind selects the restore branch. Backup or Boost carries a payload only for the
            // "backup" and "boost" kinds, and is null for the others.
            var entries = new List<(DateTimeOffset Time, string Kind, BackupListItem? Backup, BoostSnapshot? Boost)>();
            // Only backups that still have pending actions count as sources, so backups that are
            // already fully restored are skipped.
            foreach (var backup in Backups.List().Where(item => item.PendingActionCount > 0))
            {
                entries.Add((backup.CreatedUtc, "backup", backup, null));
            }

            foreach (var boost in SmartCore.PersistentSnapshots)
            {
                entries.Add((boost.AppliedUtc, "boost", null, boost));
            }

            if (Pro.SnapshotCreatedUtc is { } proTime) entries.Add((proTime, "pro", null, null));
            if (Extreme.SnapshotCreatedUtc is { } extremeTime) entries.Add((extremeTime, "extreme", null, null));
            if (InitialState.SnapshotCreatedUtc is { } initialTime) entries.Add((initialTime, "initial", null, null));
            // The startup entry uses DateTimeOffset.MinValue, so after the newest-first sort it is
            // always restored last, after the initial-state snapshot.
            if (File.Exists(Path.Combine(AppPaths.Root, "startup-disabled.json"))) entries.Add((DateTimeOffset.MinValue, "startup", null, null));

            if (entries.Count == 0)
            {
                // The result's message reuses this status text so the caller and the UI show the
                // same wording.
                State.StatusMessage = Lang.T("Нет сохранённых снимков MelbeVel. Настройки, изменённые до появления снимков, невозможно безопасно восстановить без их исходных значений.", "No MelbeVel snapshots were found. Settings changed before snapshots existed cannot be safely restored without their original values.");
                return new FullRestoreResult(false, false, false, 0, 0, 0, State.StatusMessage);
            }

            var restored = 0;
            var failed = 0;
            var restart = false;
            var used = 0;
            var details = new List<string>();
            // Sorting newest first undoes later changes before the earlier snapshots they were
            // layered on. For example, a boost applied after the initial capture is reverted
            // before the initial state is restored.
            foreach (var entry in entries.OrderByDescending(item => item.Time))
            {
                // Cancellation throws out of the loop. Counts gathered so far are then lost,
                // settings are not cleared, and only the finally block runs.
                cancellationToken.ThrowIfCancellationRequested();
                switch (entry.Kind)
                {
                    case "startup":
                        var startupResult = StartupManagement.RestoreAll();
                        restored += startupResult.Restored;
                        failed += startupResult.Failed;
                        // Only the startup manager's last error is kept, even when several startup
                        // entries failed.
                        if (startupResult.Failed > 0) details.Add(StartupManagement.LastError);
                        used++;
                        break;
                    case "boost":
                        // A null payload ends this branch without increasing used, so it does not
                        // count as a source.
                        if (entry.Boost is null) break;
                        if (await SmartCore.RevertPersistentEntryAsync(entry.Boost, cancellationToken)) restored++;
                        else
                        {
                            failed++;
                            details.Add(Lang.T("постоянная запись Smart Core не восстановлена", "a persistent Smart Core entry could not be restored"));
                        }

                        used++;
                        break;
                    case "backup":
                        if (entry.Backup is null) break;
                        // The backup's own profile is matched ignoring case, with the selected
                        // profile as a fallback. If both are missing, one failure is counted and
                        // the source is not counted as used.
                        var profile = State.Profiles.FirstOrDefault(item => item.Id.Equals(entry.Backup.ProfileId, StringComparison.OrdinalIgnoreCase)) ?? State.SelectedProfile;
                        if (profile is null)
                        {
                            failed++;
                            details.Add(Lang.T("не найден профиль для одной точки отката", "a profile for one restore point was not found"));
                            break;
                        }
                        var backupResult = await Optimizer.RestoreAsync(entry.Backup, profile, cancellationToken);
                        restored += backupResult.RestoredCount;
                        failed += backupResult.FailedCount;
                        used++;
                        break;
                    case "pro":
                        var proResult = await Pro.RestoreAsync(cancellationToken);
                        restored += proResult.Restored;
                        failed += proResult.Failed;
                        restart = restart || proResult.RestartRecommended;
                        used++;
                        break;
                    case "extreme":
                        // If the extreme snapshot is gone by the time its entry comes up, the
                        // entry is skipped and neither counted as failed nor as used.
                        if (!Extreme.HasSnapshot)
                        {
                            break;
                        }
                        var extremeResult = await Extreme.RestoreAsync(cancellationToken);
                        restored += extremeResult.RestoredItems;
                        failed += extremeResult.FailedItems;
                        restart = restart || extremeResult.RequiresRestart;
                        used++;
                        break;
                    case "initial":
                        var initialResult = await InitialState.RestoreAsync(cancellationToken);
                        restored += initialResult.RestoredItems;
                        failed += initialResult.FailedItems;
                        // A restore that needs elevation adds one extra failure on top of any
                        // per-item failures, so done becomes false.
                        if (initialResult.RequiresElevation)
                        {
                            failed++;
                        }

                        used++;
                        break;
                }
            }

            // The stored applied action IDs are cleared even when some sources failed.
            State.Settings.AppliedOptimizationActionIds = new List<string>();
            SaveSettings();
            RefreshBackups();
            RefreshTimerPolicy();
            RefreshSystemFeatureState();
            await RefreshOptimizationStateAsync();
            RefreshPlan(true);
            RefreshEternalScore();
            var done = failed == 0;
            // The startup recovery flag is cleared and the game watcher re-armed only when nothing
            // failed, no stability recovery is open and Smart Core returns a state key.
            if (done && !StabilityGuard.HasUnresolvedRecovery && SmartCore.CaptureStateKey() is not null)
            {
                _startupRecoveryFailed = false;
                RefreshGameWatcher();
            }

            // For example, 12 restored items from 3 sources with no failures produce the "All
            // found… 12. Sources: 3." message. Any failure switches to the restored/failed
            // wording.
            var message = done ? Lang.T($"Возвращены все найденные изменения MelbeVel: {restored}. Источников: {used}.", $"All found MelbeVel changes were restored: {restored}. Sources: {used}.") : Lang.T($"Возвращено: {restored}; ошибок: {failed}. Сохранённые снимки с ошибками оставлены для повторной попытки.", $"Restored: {restored}; failed: {failed}. Snapshots with errors were kept for another attempt.");
            if (restart)
            {
                message += Lang.T(" Для завершения возврата перезагрузите Windows.", " Restart Windows to complete the restore.");
            }

            if (details.Count > 0)
            {
                // At most the first two detail messages are appended, which keeps the status line
                // short.
                message += " " + string.Join("; ", details.Take(2));
            }

            State.StatusMessage = message;
            Log.Success("Выполнен полный возврат MelbeVel", message);
            return new FullRestoreResult(done, false, restart, restored, failed, used, message);
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    public int DeleteAllBackups()
    {
        // Unlike renaming, this is not blocked while State.IsBusy is set.
        var removed = Backups.DeleteAll();
        RefreshBackups();
        State.StatusMessage = removed > 0 ? Lang.T($"Удалено резервных копий: {removed}", $"Backups deleted: {removed}") : Lang.T("Резервных копий нет", "No backups");
        return removed;
    }

    /// <summary>
    /// Returns false without renaming when busy. Per the status messages, a blank label resets the
    /// point to its standard name.
    /// </summary>
    public bool RenameBackup(BackupListItem item, string? label)
    {
        if (State.IsBusy)
        {
            State.StatusMessage = Lang.T("Оптимизатор занят.", "The optimizer is busy.");
            return false;
        }

        var renamed = Backups.Rename(item, label);
        RefreshBackups();
        State.StatusMessage = renamed
            ? string.IsNullOrWhiteSpace(label) ? Lang.T("Возвращено стандартное имя точки отката.", "The restore point name was reset.") : Lang.T("Точка отката переименована.", "Restore point renamed.")
            : Lang.T("Не удалось переименовать точку отката.", "Could not rename the restore point.");
        return renamed;
    }

    /// <summary>
    /// Plus access runs the user's selected plan, and any other tier falls back to the free
    /// optimization path.
    /// </summary>
    public Task<OptimizationRunResult> ApplySelectedAsync(CancellationToken cancellationToken = default) => State.HasPlusAccess ? ApplySelectedCoreAsync(cancellationToken) : ApplyFreeOptimizationAsync(cancellationToken);

    /// <summary>
    /// Applies the selected plan items, takes metrics before and after, and fills the optimization
    /// experience summary. Items that need elevation are deselected while the app is not running as
    /// administrator and are reselected afterwards.
    /// </summary>
    private async Task<OptimizationRunResult> ApplySelectedCoreAsync(CancellationToken cancellationToken = default)
    {
        if (State.IsBusy || State.SelectedProfile is null || _automaticProofCycleActive || Proof.IsRunning)
        {
            return new OptimizationRunResult(false, Lang.T("Оптимизатор занят или профиль не выбран.", "The optimizer is busy or no profile is selected."), null, 0, 0);
        }

        if (State.SelectedCatalogGame is not null)
        {
            // When a catalog game is selected, the game compatibility profile item is always
            // forced into the run.
            SetSelected(State.OptimizationPlan, "game-compatibility-profile", true);
        }

        var selectedElevated = State.OptimizationPlan.Where(item => item.IsSelected && item.RequiresElevation).ToList();
        var elevationSkipped = new List<OptimizationItem>();
        // Elevated items are deselected only for this run. If that leaves nothing selected, their
        // selection is put back and the call fails without setting IsBusy.
        if (selectedElevated.Count > 0 && !Admin.IsAdministrator)
        {
            elevationSkipped = selectedElevated;
            foreach (var item in selectedElevated) item.IsSelected = false;
            if (!State.OptimizationPlan.Any(item => item.IsSelected))
            {
                foreach (var item in elevationSkipped) item.IsSelected = true;
                // The final argument reports how many elevated actions could not run.
                return new OptimizationRunResult(false, Lang.T("Все выбранные действия требуют прав администратора: " + string.Join(", ", selectedElevated.Select(item => item.Title)) + ". Запустите программу от имени администратора.", "Every selected action needs administrator rights: " + string.Join(", ", selectedElevated.Select(item => item.Title)) + ". Run the app as administrator."), null, 0, selectedElevated.Count);
            }
        }

        State.IsBusy = true;
        // Progress phases: 2 while preparing, 8 after the baseline capture, 8 to 86 during apply,
        // 88 while checking, then 100.
        State.OperationProgress = 2;
        State.BusyMessage = Lang.T("Подготавливаем оптимизацию", "Preparing the optimization");
        State.StatusMessage = Lang.T("Применяем выбранные настройки…", "Applying the selected tweaks…");
        try
        {
            var before = await SystemMetrics.CaptureAsync(State.LiveLatency, State.BaselineLatency, State.SelectedGameProcess?.ExecutablePath, cancellationToken);
            State.OperationProgress = 8;
            State.OptimizationExperience.Reset(before);
            // The plan selection is saved before the elevated items are reselected, so the stored
            // selection leaves them out.
            SavePlanSelection();
            // The IDs are captured after elevated items were deselected, so the highlights cover
            // only the actions that were attempted.
            var selectedIds = State.OptimizationPlan
                .Where(item => item.IsSelected)
                .Select(item => item.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var progress = new Progress<double>(value =>
            {
                State.BusyMessage = Lang.T("Оптимизируем Windows", "Optimizing Windows");
                // The reported value is scaled by 0.78 and offset by 8. A value of 50 gives 47,
                // and 100 gives 86, just below the 88 set after apply.
                State.OperationProgress = 8 + value * 0.78;
            });
            var result = await Optimizer.ApplyAsync(State.OptimizationPlan, State.SelectedProfile, State.Hardware, cancellationToken, progress);
            State.OperationProgress = 88;
            State.BusyMessage = Lang.T("Проверяем результат", "Checking the result");
            State.AppliedActionCount = result.AppliedCount;
            State.StatusMessage = result.Message;
            if (!string.IsNullOrWhiteSpace(result.BackupFolder))
            {
                State.LastBackupPath = result.BackupFolder;
            }

            RefreshBackups();
            RefreshTimerPolicy();
            await RefreshOptimizationStateAsync();
            // This short pause comes before the after capture. Cancelling during it throws, and
            // the finally block still resets State.
            await Task.Delay(TimeSpan.FromMilliseconds(650), cancellationToken);
            var after = await SystemMetrics.CaptureAsync(State.LiveLatency, State.BaselineLatency, State.SelectedGameProcess?.ExecutablePath, cancellationToken);
            State.CurrentMetrics = after;
            State.OptimizationExperience.After = after;
            // Success needs both zero failures and at least one applied action, so an empty run
            // does not count as success.
            State.OptimizationExperience.Succeeded = result.FailedCount == 0 && result.AppliedCount > 0;
            State.OptimizationExperience.Completed = true;
            RememberAppliedOptimizationActions();
            RefreshEternalScore();
            // The temporarily deselected elevated items are selected again so the user's choice
            // survives into the next run.
            foreach (var item in elevationSkipped) item.IsSelected = true;
            var elevSuffix = elevationSkipped.Count > 0 ? Lang.T($" · без прав администратора пропущено {elevationSkipped.Count}: {string.Join(", ", elevationSkipped.Select(item => item.Title))}", $" · skipped without administrator rights: {elevationSkipped.Count} ({string.Join(", ", elevationSkipped.Select(item => item.Title))})") : "";
            State.OptimizationExperience.Summary = (result.FailedCount == 0 ? Lang.T($"Оптимизировано · применено {result.AppliedCount} улучшений", $"Optimized · {result.AppliedCount} improvements applied") : Lang.T($"Применено {result.AppliedCount}, требуют внимания {result.FailedCount}", $"{result.AppliedCount} applied, {result.FailedCount} need attention")) + elevSuffix;
            if (elevationSkipped.Count > 0) Log.Warning(Lang.T("Часть оптимизации пропущена без прав администратора", "Part of the optimization was skipped without administrator rights"), Lang.T($"Применено {result.AppliedCount}, пропущено {elevationSkipped.Count}: {string.Join(", ", elevationSkipped.Select(item => item.Title))}. Запустите программу от имени администратора, чтобы применить и их.", $"{result.AppliedCount} applied, {elevationSkipped.Count} skipped: {string.Join(", ", elevationSkipped.Select(item => item.Title))}. Run the app as administrator to apply those as well."));
            State.NotifyExperienceSummary();
            State.OperationProgress = 100;
            PopulateOptimizationHighlights(selectedIds, result);
            SaveSettings();
            return result;
        }
        finally
        {
            State.IsBusy = false;
            // Progress returns to 0 so the next operation starts from an empty bar.
            State.OperationProgress = 0;
        }
    }

    /// <summary>
    /// Restores a single backup under the same busy and profile guards as apply, matching the
    /// backup's profile ignoring case and falling back to the selected profile.
    /// </summary>
    public async Task<RestoreRunResult> RestoreAsync(BackupListItem item, CancellationToken cancellationToken = default)
    {
        if (State.IsBusy || State.SelectedProfile is null || _automaticProofCycleActive || Proof.IsRunning)
        {
            return new RestoreRunResult(false, Lang.T("Оптимизатор занят.", "The optimizer is busy."), 0, 0);
        }

        State.IsBusy = true;
        State.BusyMessage = Lang.T("Возвращаем настройки", "Reverting the settings");
        State.StatusMessage = Lang.T("Возвращаем настройки…", "Reverting the settings…");
        try
        {
            var profile = State.Profiles.FirstOrDefault(p => p.Id.Equals(item.ProfileId, StringComparison.OrdinalIgnoreCase))
                          ?? State.SelectedProfile;
            var result = await Optimizer.RestoreAsync(item, profile, cancellationToken);
            State.StatusMessage = result.Message;
            // The stored applied action IDs are cleared only when at least one item was actually
            // restored.
            if (result.RestoredCount > 0)
            {
                State.Settings.AppliedOptimizationActionIds = new List<string>();
                SaveSettings();
            }

            RefreshBackups();
            RefreshTimerPolicy();
            await RefreshOptimizationStateAsync();
            // The plan is rebuilt from the saved selection after the state refresh, so it reflects
            // the restored system.
            RefreshPlan(useSavedSelection: true);
            RefreshEternalScore();
            return result;
        }
        finally
        {
            State.IsBusy = false;
        }
    }

    public void FilterGames(string query)
    {
        // A null query becomes empty, and the trimmed text is stored so the search box and the
        // filter agree.
        var normalized = (query ?? string.Empty).Trim();
        State.GameSearchText = normalized;
        // A blank query lists the whole catalog. Otherwise an entry matches if the text appears in
        // its search text, name or platform, ignoring case.
        var results = string.IsNullOrWhiteSpace(normalized)
            ? GameCatalog.Entries
            : GameCatalog.Entries.Where(game =>
                game.SearchText.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                || game.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                || game.Platform.Contains(normalized, StringComparison.OrdinalIgnoreCase));

        // Only the first 100 matches are shown.
        ReplaceCollection(State.FilteredGames, results.Take(100));
    }

    public void SelectGame(GameCatalogEntry game)
    {
        // A null game is ignored, and the current selection stays unchanged.
        if (game is null) return;
        State.SelectedCatalogGame = game;
        // The game is set both in State and in GameOptimization, and its ID is saved so the choice
        // persists. The plan is rebuilt before saving.
        GameOptimization.SelectedGame = game;
        State.Settings.SelectedGameId = game.Id;
        RefreshPlan(true);
        SaveSettings();
        State.StatusMessage = Lang.T("Выбрана игра: " + game.Name, "Game selected: " + game.Name);
    }
}
