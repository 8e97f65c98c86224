/*
 * Applies the tweaks selected in a plan through the active plugin's actions and can later revert a
 * saved run. Each apply run first creates a backup folder and manifest, then adds one record per
 * action, saving the manifest after every item so completed work stays recorded even if a later
 * item throws or the run is cancelled. Restore loads that manifest and calls each recorded
 * action's RestoreAsync in reverse order. Results come back as counts plus a bilingual message
 * built with Core.Lang.T.
 */
using AlveRex.Models;
using AlveRex.Plugins;
using AlveRex.Services;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AlveRex.Optimization;

public sealed class OptimizationEngine
{
    private readonly LogService _log;
    private readonly BackupService _backup;
    private readonly PowerPlanService _powerPlan;
    private readonly RegistryService _registry;
    private readonly IGameOptimizerPlugin _plugin;
    private readonly Dictionary<string, IOptimizationAction> _actions;

    public OptimizationEngine(LogService log, BackupService backup, PowerPlanService powerPlan, RegistryService registry, IGameOptimizerPlugin plugin)
    {
        _log = log;
        _backup = backup;
        _powerPlan = powerPlan;
        _registry = registry;
        _plugin = plugin;
        // Actions are looked up by item or record id, case-insensitively; two actions with the
        // same id make ToDictionary throw, so construction fails.
        _actions = plugin.CreateActions().ToDictionary(action => action.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<OptimizationItem> BuildPlan(HardwareProfile hardware, AppSettings settings)
    {
        return _plugin.BuildPlan(hardware, settings);
    }

    public async Task<OptimizationRunResult> ApplyAsync(IEnumerable<OptimizationItem> plan, OptimizationProfile profile, HardwareProfile hardware, CancellationToken cancellationToken = default, IProgress<double>? progress = default)
    {
        var selected = plan.Where(item => item.IsSelected).ToList();
        // An empty selection returns before any backup folder is created.
        if (selected.Count == 0)
        {
            return new OptimizationRunResult(false, Core.Lang.T("Не выбрано ни одной настройки.", "No tweak is selected."), null, 0, 0);
        }

        return await Task.Run(() => ApplyCoreAsync(selected, profile, hardware, cancellationToken, progress), cancellationToken);
    }

    private async Task<OptimizationRunResult> ApplyCoreAsync(List<OptimizationItem> selected, OptimizationProfile profile, HardwareProfile hardware, CancellationToken cancellationToken, IProgress<double>? progress)
    {
        // The backup is created before any action runs, so each change already has a manifest to
        // be recorded in.
        var (folder, manifest) = _backup.Create(_plugin.Id, profile.Id, hardware);
        var context = new OptimizationContext(profile, folder, _log, _powerPlan, _registry, _plugin.RuntimeServices);

        var applied = 0;
        var failed = 0;
        var completed = 0;
        progress?.Report(0);

        foreach (var item in selected)
        {
            // Cancellation is checked only between items; the thrown exception leaves the run, and
            // Completed and Notes stay unset, though earlier records are already saved.
            cancellationToken.ThrowIfCancellationRequested();
            // A plan item with no matching action is marked Skipped but counted as failed, so it
            // also shows up in failedTitles below.
            if (!_actions.TryGetValue(item.Id, out var action))
            {
                item.State = OptimizationItemState.Skipped;
                item.Status = Core.Lang.T("Модуль действия не найден", "Action module not found");
                failed++;
                continue;
            }

            item.Status = Core.Lang.T("Применение…", "Applying…");
            try
            {
                var result = await action.ApplyAsync(context, cancellationToken);
                // Applied takes ChangedSystem rather than Success, so a failed action that still
                // changed something is reverted later, and a successful no-op is skipped.
                var record = new ActionBackupRecord
                {
                    ActionId = action.Id,
                    ActionName = action.DisplayName,
                    Snapshot = result.Snapshot,
                    Applied = result.ChangedSystem,
                    Message = result.Message
                };
                manifest.Actions.Add(record);

                if (result.Success)
                {
                    item.State = OptimizationItemState.Applied;
                    item.Status = Core.Lang.Phrase(result.Message);
                    applied++;
                }
                else
                {
                    item.State = OptimizationItemState.Failed;
                    item.Status = Core.Lang.Phrase(result.Message);
                    failed++;
                }
            }
            catch (Exception ex)
            {
                failed++;
                item.State = OptimizationItemState.Failed;
                item.Status = Core.Lang.Phrase(ex.Message);
                // A record is kept even for a throwing action, with Applied false, so the manifest
                // lists every attempted action but restore ignores this one.
                manifest.Actions.Add(new ActionBackupRecord
                {
                    ActionId = action.Id,
                    ActionName = action.DisplayName,
                    Applied = false,
                    Message = ex.Message
                });
                _log.Error("Ошибка действия: " + action.DisplayName, ex);
            }

            _backup.Save(folder, manifest);
            completed++;
            // Progress is a percentage of items handled: with 3 items it reports 0, then 33.3,
            // 66.7 and 100.
            progress?.Report((completed * 100.0) / selected.Count);
        }

        manifest.Completed = failed == 0;
        manifest.Notes = failed == 0 ? Core.Lang.T("Все выбранные настройки применены.", "Every selected tweak was applied.") : Core.Lang.T($"Завершено с ошибками: {failed}.", $"Finished with errors: {failed}.");
        _backup.Save(folder, manifest);
        // Every item either increments applied or failed, so with a non-empty selection failed ==
        // 0 already implies applied > 0.
        var applySuccess = applied > 0 && failed == 0;
        var failedTitles = selected.Where(entry => entry.State is OptimizationItemState.Failed or OptimizationItemState.Skipped).ToList();
        string applyMessage;
        if (failed == 0)
        {
            applyMessage = Core.Lang.T($"Готово. Применено {applied} настроек.", $"Done. {applied} tweaks applied.");
        }
        else if (failedTitles.Count == 1)
        {
            var entry = failedTitles[0];
            var detail = string.IsNullOrWhiteSpace(entry.Status) ? "" : ": " + entry.Status;
            applyMessage = Core.Lang.T($"Применено {applied}. Не удалось «{entry.Title}»{detail}",
                $"{applied} applied. «{entry.Title}» failed{detail}");
        }
        else
        {
            // Names at most three failures: five failures list the first three titles followed by
            // " and more…".
            var names = string.Join(", ", failedTitles.Take(3).Select(entry => entry.Title));
            var more = failedTitles.Count > 3 ? Core.Lang.T(" и ещё…", " and more…") : "";
            applyMessage = Core.Lang.T($"Применено {applied}, не удалось {failed}: {names}{more}",
                $"{applied} applied, {failed} failed: {names}{more}");
        }
        return new OptimizationRunResult(applySuccess, applyMessage, folder, applied, failed);
    }

    public Task<RestoreRunResult> RestoreAsync(BackupListItem backupItem, OptimizationProfile fallbackProfile, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => RestoreCoreAsync(backupItem, fallbackProfile, cancellationToken), cancellationToken);
    }

    private async Task<RestoreRunResult> RestoreCoreAsync(BackupListItem backupItem, OptimizationProfile fallbackProfile, CancellationToken cancellationToken)
    {
        // A backup made under another plugin is refused, because its action ids would resolve
        // against the wrong action table.
        if (!backupItem.GamePluginId.Equals(_plugin.Id, StringComparison.OrdinalIgnoreCase))
        {
            return new RestoreRunResult(false, Core.Lang.T($"Резервная копия относится к модулю '{backupItem.GamePluginId}', а активен '{_plugin.Id}'.", $"The backup belongs to module '{backupItem.GamePluginId}' but '{_plugin.Id}' is active."), 0, 1);
        }

        var manifest = _backup.Load(backupItem.FolderPath);
        // The manifest is read again from disk and must still match the listed id and plugin, so a
        // folder replaced since the list was built is not restored.
        if (!manifest.Id.Equals(backupItem.Id, StringComparison.OrdinalIgnoreCase) ||
            !manifest.GamePluginId.Equals(_plugin.Id, StringComparison.OrdinalIgnoreCase))
        {
            return new RestoreRunResult(false, Core.Lang.T("Резервная копия изменилась после загрузки списка или относится к другому модулю.", "The backup changed after the list was loaded, or belongs to a different module."), 0, 1);
        }

        var context = new OptimizationContext(fallbackProfile, backupItem.FolderPath, _log, _powerPlan, _registry, _plugin.RuntimeServices);
        var restored = 0;
        var failed = 0;
        // Records are undone newest first, reversing the order in which the changes were applied.
        foreach (var record in Enumerable.Reverse(manifest.Actions.AsEnumerable()))
        {
            // Records never applied or already restored are skipped, so running restore again
            // retries only what is still outstanding.
            if (!record.Applied || record.Restored) continue;
            if (!_actions.TryGetValue(record.ActionId, out var action))
            {
                record.Message = Core.Lang.T("Модуль восстановления не найден.", "Restore module not found.");
                failed++;
                continue;
            }

            try
            {
                var result = await action.RestoreAsync(context, record.Snapshot, cancellationToken);
                // Restored is set from the result, so a failed record stays eligible for a later
                // attempt.
                record.Restored = result.Success;
                record.Message = Core.Lang.Phrase(result.Message);
                if (result.Success) restored++; else failed++;
            }
            catch (Exception ex)
            {
                failed++;
                record.Message = ex.Message;
                _log.Error("Ошибка восстановления: " + record.ActionName, ex);
            }

            // Saved after each record so progress survives if a later restore throws or is
            // cancelled.
            _backup.Save(backupItem.FolderPath, manifest);
        }

        if (failed == 0)
        {
            // RestoredUtc is stamped only when nothing failed; a partial restore leaves it
            // unchanged.
            manifest.RestoredUtc = DateTimeOffset.UtcNow;
            manifest.Notes = Core.Lang.T($"Восстановление завершено. Действий: {restored}.", $"Restore finished. Actions: {restored}.");
        }
        else
        {
            manifest.Notes = Core.Lang.T($"Восстановление завершено с ошибками: {failed}.", $"Restore finished with errors: {failed}.");
        }

        _backup.Save(backupItem.FolderPath, manifest);
        var restoreMessage = failed == 0 ? Core.Lang.T($"Готово. Возвращено {restored} настроек.", $"Done. {restored} tweaks reverted.") : Core.Lang.T($"Возвращено {restored}, не удалось {failed}.", $"{restored} reverted, {failed} failed.");
        return new RestoreRunResult(failed == 0, restoreMessage, restored, failed);
    }
}
