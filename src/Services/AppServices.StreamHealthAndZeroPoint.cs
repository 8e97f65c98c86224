/*
 * Reads stream-health findings, undoes the interrupt-moderation change recorded in backups, and
 * runs the full return to the zero point. Stream health is analysed off the UI thread, and the
 * results are then posted back to it. The compatibility restore scans every backup manifest first
 * and only then touches adapters. After each successful adapter write, it saves that manifest. The
 * zero-point return first restores the Extreme snapshot and then the initial state. It holds
 * State.IsBusy for the whole run.
 */
using AlveRex.Core;
using System.Linq;
using System.Text.Json;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    public async Task RefreshStreamHealthAsync()
    {
        try
        {
            // While stream boost is active, its recorded process ids take priority over the user's
            // selection. With neither source available, 0 is passed.
            int obsProcessId = State.StreamBoost.Active
                ? State.StreamBoost.ObsProcessId
                : State.SelectedObsProcess?.ProcessId ?? 0;
            int gameProcessId = State.StreamBoost.Active
                ? State.StreamBoost.GameProcessId
                : State.SelectedGameProcess?.ProcessId ?? 0;
            var report = await StreamHealth.AnalyzeAsync(
                obsProcessId,
                gameProcessId,
                StreamBoostService.MeasuredEncoderKind
            );
            // Shared state and the observable findings collection are only modified inside the
            // posted callback, so the analysis itself can run on any thread.
            UiThread.Post(() =>
            {
                State.StreamHealth = report;
                ReplaceCollection(State.StreamFindings, report.Findings);
                State.NotifyStreamFindings();
            });
        }
        catch (Exception exception)
        {
            // Failures are logged as a warning and not rethrown, so a failed refresh leaves the
            // previous report in place.
            Log.Warning(
                Lang.T("Не удалось разобрать настройки эфира", "The stream settings could not be read"),
                exception.Message
            );
        }
    }

    public async Task RestoreDiscordNetworkCompatibilityAsync(CancellationToken cancellationToken)
    {
        // Candidates are gathered before any admin check or adapter call, so a non-admin user is
        // only prompted when there is actually something to restore.
        var pending = new List<(BackupListItem Backup, BackupManifest Manifest, ActionBackupRecord Action, NetworkInterruptModerationSnapshot Snapshot)>();
        foreach (var backup in Backups.List())
        {
            // The try wraps each backup separately, so one unreadable manifest or malformed
            // snapshot does not stop the others from being scanned.
            try
            {
                var manifest = Backups.Load(backup.FolderPath);
                foreach (var action in manifest.Actions.Where(action =>
                    action.ActionId.Equals("network-interrupt-moderation", StringComparison.OrdinalIgnoreCase) &&
                    action.Applied && !action.Restored))
                {
                    var snapshot = JsonSerializer.Deserialize<NetworkInterruptModerationSnapshot>(action.Snapshot);
                    // The property pattern also rejects a null result from Deserialize. Only
                    // snapshots that captured the value "1", meaning moderation was on before
                    // tuning, on a known adapter qualify.
                    if (snapshot is { Captured: true, Supported: true, RegistryValue: "1" } &&
                        !string.IsNullOrWhiteSpace(snapshot.AdapterName) &&
                        NetworkTuningService.IsKnownAdapter(snapshot.AdapterName))
                    {
                        // Actions from the same backup share one manifest instance, so each later
                        // Save also persists the Restored flags set earlier.
                        pending.Add((backup, manifest, action, snapshot));
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Warning("Не удалось проверить резервную копию сетевой совместимости", exception.Message);
            }
        }
        if (pending.Count == 0) return;
        if (!Admin.IsAdministrator)
        {
            State.StatusMessage = Lang.T(
                "Для восстановления совместимости Discord запустите MelbeVel один раз от имени администратора.",
                "Run MelbeVel once as administrator to restore Discord streaming compatibility."
            );
            return;
        }
        int restoredCount = 0;
        foreach (var entry in pending)
        {
            // Cancellation is checked between adapters, so adapters that were already restored and
            // saved stay restored.
            cancellationToken.ThrowIfCancellationRequested();
            var current = await NetworkTuning.CaptureInterruptModerationAsync(
                entry.Snapshot.AdapterName,
                cancellationToken
            );
            // The adapter's current state is re-read, and the entry is skipped when the value is
            // missing or is anything other than "0" or "1".
            if (current is not { Captured: true, Supported: true, RegistryValue: "0" or "1" })
            {
                Log.Warning("Восстановление совместимости Discord пропущено", entry.Snapshot.AdapterName);
                continue;
            }
            // A value that is already "1" counts as success without a write. The action is still
            // marked restored, so it is not picked up again.
            var (success, message) = current.RegistryValue == "1"
                ? (true, "Interrupt Moderation уже восстановлена.")
                : await NetworkTuning.SetInterruptModerationAsync(
                    entry.Snapshot.AdapterName,
                    "1",
                    cancellationToken
                );
            if (!success)
            {
                Log.Warning("Не удалось восстановить совместимость Discord", message);
            }
            else
            {
                entry.Action.Restored = true;
                entry.Action.Message = Lang.Phrase(message);
                Backups.Save(entry.Backup.FolderPath, entry.Manifest);
                restoredCount++;
            }
        }
        if (restoredCount > 0)
        {
            State.StatusMessage = Lang.T(
                "Восстановлена совместимость сетевого адаптера для демонстрации Discord.",
                "Network adapter compatibility for Discord screen sharing was restored."
            );
            Log.Success("Восстановлена совместимость Discord", $"Восстановлено снимков: {restoredCount}");
        }
    }

    public async Task<InitialStateRestoreResult> ReturnToZeroPointAsync(CancellationToken cancellationToken)
    {
        // The second argument is the elevation flag, which is false here. The method returns
        // before IsBusy is set, so the finally block does not clear a flag that belongs to another
        // operation.
        if (_automaticProofCycleActive || Proof.IsRunning || State.IsBusy)
        {
            return new InitialStateRestoreResult(
                false,
                false,
                Lang.T(
                    "Дождитесь завершения текущей операции.",
                    "Wait for the current operation to finish."
                ),
                0,
                0
            );
        }
        State.IsBusy = true;
        // Game-core arming is turned off before any settings are restored.
        DisarmGameCore();
        State.BusyMessage = Lang.T("Возврат к точке ноль", "Returning to the zero point");
        try
        {
            ExtremeRestoreResult? extreme = null;
            if (Extreme.HasSnapshot)
            {
                extreme = await Extreme.RestoreAsync(cancellationToken);
                // A failed Extreme restore stops the run only for non-admin users, and then the
                // initial state is not restored at all. An administrator continues with the
                // initial-state restore anyway.
                if (!extreme.Success && !Admin.IsAdministrator)
                {
                    return new InitialStateRestoreResult(
                        false,
                        true,
                        Lang.T(
                            "Для полного возврата Экстрим и Windows нужны права администратора.",
                            "Restoring Extreme and Windows in full needs administrator rights."
                        ),
                        extreme.RestoredItems,
                        extreme.FailedItems
                    );
                }
            }
            var restored = await InitialState.RestoreAsync(cancellationToken);
            State.InitialStateStatus = InitialState.StatusText;
            // Counts from both restores are summed. For example, 5 restored and 1 failed here,
            // plus 3 restored and 0 failed from Extreme, give 8 and 1.
            int restoredItems = restored.RestoredItems + (extreme?.RestoredItems ?? 0);
            int failedItems = restored.FailedItems + (extreme?.FailedItems ?? 0);
            bool success = restored.Success && (extreme is null || extreme.Success);
            string message = extreme is null
                ? restored.Message
                : success
                    ? restored.Message + Lang.T(
                        " Экстрим-настройки также восстановлены.",
                        " Extreme settings were restored as well.")
                    : restored.Message + Lang.T(
                        " Часть Экстрим-настроек не удалось восстановить; снимок сохранён для повторной попытки.",
                        " Some Extreme settings could not be restored; the snapshot is kept for another attempt.");
            State.StatusMessage = message;
            // These views are refreshed only after the restore completes successfully. If an
            // exception is thrown, they are skipped, but the finally block still clears IsBusy.
            RefreshBackups();
            RefreshTimerPolicy();
            RefreshSystemFeatureState();
            return new InitialStateRestoreResult(
                success,
                restored.RequiresElevation,
                message,
                restoredItems,
                failedItems
            );
        }
        finally
        {
            State.IsBusy = false;
        }
    }
}
