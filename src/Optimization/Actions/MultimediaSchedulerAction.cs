/*
 * Raises the MMCSS game-scheduling policy by writing three HKLM values: SystemResponsiveness under
 * SystemProfile, and Priority and Scheduling Category under Tasks\Games, each taken from the
 * resolved profile policy. ApplyAsync first captures all three through context.Registry and writes
 * nothing unless every capture succeeded. The captured array becomes the snapshot. If a write
 * throws, TryRestore puts the captured values back. RestoreAsync checks the snapshot with
 * Validate, then replays its entries in reverse capture order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class MultimediaSchedulerAction : IOptimizationAction
{
    private const string SystemProfilePath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    private const string GamesTaskPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

    public string Id => "multimedia-scheduler";

    public string DisplayName => "Планировщик игровых потоков";

    public Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var policy = ProfilePolicyService.Resolve(context.Profile);
        // When the profile disables MMCSS, the action reports success with no change and an empty
        // snapshot.
        if (!policy.EnableMmcss)
        {
            return Task.FromResult(new ActionApplyResult(
                true,
                false,
                "Для этого профиля штатная политика MMCSS не изменяется.",
                new JsonObject()));
        }

        var values = new JsonArray
        {
            context.Registry.CaptureLocalMachineValue(SystemProfilePath, "SystemResponsiveness"),
            context.Registry.CaptureLocalMachineValue(GamesTaskPath, "Priority"),
            context.Registry.CaptureLocalMachineValue(GamesTaskPath, "Scheduling Category")
        };

        // An entry counts only if it is a JSON object whose "captured" flag is exactly true. A
        // null entry, a missing flag or false fails the action before any write.
        if (values.Any(node => node is not JsonObject item ||
                               item["captured"]?.GetValue<bool>() != true))
        {
            return Task.FromResult(new ActionApplyResult(
                false,
                false,
                "Исходные параметры MMCSS прочитать не удалось; изменение пропущено.",
                new JsonObject { ["values"] = values }));
        }

        var snapshot = new JsonObject { ["values"] = values };

        try
        {
            // Writes run in this order. If the second one throws, the first is already changed, so
            // the catch block restores all three entries.
            context.Registry.SetLocalMachineDword(SystemProfilePath, "SystemResponsiveness", policy.MmcssSystemResponsiveness);
            context.Registry.SetLocalMachineDword(GamesTaskPath, "Priority", policy.MmcssTaskPriority);
            context.Registry.SetLocalMachineString(GamesTaskPath, "Scheduling Category", policy.MmcssSchedulingCategory);

            // For responsiveness 10, priority 6 and category High, the message reads "MMCSS:
            // резерв фона 10% · Games High/6."
            return Task.FromResult(new ActionApplyResult(
                true,
                true,
                $"MMCSS: резерв фона {policy.MmcssSystemResponsiveness}% · Games {policy.MmcssSchedulingCategory}/{policy.MmcssTaskPriority}.",
                snapshot));
        }
        catch (Exception exception)
        {
            // Rolls back whatever part of the writes went through. The reported message is still
            // the exception from the failed write.
            TryRestore(context, values);
            return Task.FromResult(new ActionApplyResult(false, false, exception.Message, snapshot));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A snapshot without a "values" array throws InvalidDataException to the caller, since
        // this method has no catch.
        if (snapshot["values"] is not JsonArray values)
        {
            throw new InvalidDataException("В резервной копии отсутствуют параметры MMCSS.");
        }

        // Validation covers the whole array before the first write, so one bad entry stops the
        // restore with nothing changed.
        Validate(values);
        foreach (var value in values.OfType<JsonObject>().Reverse())
        {
            context.Registry.RestoreLocalMachineValue(value);
        }

        return Task.FromResult(new ActionRestoreResult(true, "Исходная политика MMCSS восстановлена."));
    }

    private static void TryRestore(OptimizationContext context, JsonArray snapshots)
    {
        // Each entry is restored in its own try, so one failure does not stop the remaining
        // entries.
        foreach (var value in snapshots.OfType<JsonObject>().Reverse())
        {
            try
            {
                context.Registry.RestoreLocalMachineValue(value);
            }
            catch
            {
                // Возвращается первоначальная ошибка.
            }
        }
    }

    private static void Validate(JsonArray values)
    {
        // Keys are "path|name" pairs compared case-insensitively. For example, the SystemProfile
        // path with the name "Priority" is not in the set and is rejected.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            $@"{SystemProfilePath}|SystemResponsiveness",
            $@"{GamesTaskPath}|Priority",
            $@"{GamesTaskPath}|Scheduling Category"
        };

        foreach (var item in values.OfType<JsonObject>())
        {
            var root = item["root"]?.GetValue<string>();
            var path = item["path"]?.GetValue<string>();
            var name = item["name"]?.GetValue<string>();
            // An entry passes only if its root is "HKLM" in any case, its path and name are
            // non-blank, and the pair is one of the three values this action writes.
            if (!string.Equals(root, "HKLM", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(path) ||
                string.IsNullOrWhiteSpace(name) ||
                !allowed.Contains($"{path}|{name}"))
            {
                throw new InvalidDataException("Резервная копия MMCSS не прошла проверку.");
            }
        }
    }
}
