/*
 * Sets the machine-wide kernel value GlobalTimerResolutionRequests to DWORD 1 and can restore its
 * earlier state. ApplyAsync needs administrator rights and captures the HKLM value, skipping if it
 * is unreadable or already 1. It then writes 1 and reads it back, restoring the capture if
 * anything fails. RestoreAsync validates the saved entry, writes it back, captures the value again
 * and compares the two, reporting success only when the registry matches. The snapshot's captured,
 * exists, kind and value fields drive every check.
 */
using AlveRex.Optimization;
using AlveRex.Services;
using System.IO;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class GlobalTimerResolutionRequestsAction : IOptimizationAction
{
    private const string RegistryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string ValueName = "GlobalTimerResolutionRequests";

    public string Id => "global-timer-resolution-requests";
    public string DisplayName => ValueName;

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        // Checked before any registry access. Without administrator rights the result carries an
        // empty snapshot, because nothing was read.
        if (!context.GetRequiredService<AdminService>().IsAdministrator)
            return Task.FromResult(new ActionApplyResult(false, false,
                "Нужны права администратора. Повторите применение и подтвердите запрос Windows UAC.",
                new JsonObject()));

        var snapshot = context.Registry.CaptureLocalMachineValue(RegistryPath, ValueName);
        // An unreadable original leaves nothing to restore, so nothing is written.
        if (!WasCaptured(snapshot))
            return Task.FromResult(new ActionApplyResult(false, false,
                "Исходное значение таймерного параметра прочитать не удалось; действие пропущено для гарантированного отката.",
                snapshot));

        // When the value is already DWORD 1, the action reports success with no change and writes
        // nothing.
        if (IsDword(snapshot, 1))
            return Task.FromResult(new ActionApplyResult(true, false,
                "GlobalTimerResolutionRequests уже равен 1. Сетевой ping этот параметр не меняет; перезагрузка не требуется, так как значение уже активно.",
                snapshot));

        try
        {
            context.Registry.SetLocalMachineDword(RegistryPath, ValueName, 1);
            // Reading back catches a write that did not take effect; the thrown message becomes
            // the result message after rollback.
            if (context.Registry.ReadLocalMachineDword(RegistryPath, ValueName) != 1)
                throw new InvalidOperationException("Windows не подтвердила запись DWORD GlobalTimerResolutionRequests=1. Исходное состояние будет восстановлено.");

            context.Log.Success(
                "Включён GlobalTimerResolutionRequests",
                "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel\\GlobalTimerResolutionRequests=1");

            return Task.FromResult(new ActionApplyResult(true, true,
                "Параметр установлен в 1. Он относится к поведению запросов системного таймера, а не к маршруту сети. Для применения перезагрузите Windows.",
                snapshot));
        }
        catch (Exception ex)
        {
            // Rollback runs before the error is logged and restores the captured state, including
            // a value that did not exist before.
            TryRollback(context, snapshot);
            context.Log.Error("Не удалось применить GlobalTimerResolutionRequests", ex);
            return Task.FromResult(new ActionApplyResult(false, false, ex.Message, snapshot));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        try
        {
            ValidateSnapshot(snapshot);
            context.Registry.RestoreLocalMachineValue(snapshot);
            // Capturing again after the restore turns a silent mismatch into a reported failure
            // instead of a false success.
            var restored = context.Registry.CaptureLocalMachineValue(RegistryPath, ValueName);
            if (!SnapshotsMatch(snapshot, restored))
                throw new InvalidOperationException("Windows не подтвердила точное восстановление GlobalTimerResolutionRequests. Проверьте журнал и резервную копию.");

            context.Log.Success("Исходный GlobalTimerResolutionRequests восстановлен");
            return Task.FromResult(new ActionRestoreResult(true,
                "Исходное значение GlobalTimerResolutionRequests восстановлено. Перезагрузите Windows."));
        }
        catch (Exception ex)
        {
            context.Log.Error("Не удалось восстановить GlobalTimerResolutionRequests", ex);
            return Task.FromResult(new ActionRestoreResult(false, ex.Message));
        }
    }

    private static bool WasCaptured(JsonObject snapshot) => snapshot["captured"]?.GetValue<bool>() == true;

    private static bool IsDword(JsonObject snapshot, int expected)
        => WasCaptured(snapshot) &&
           snapshot["exists"]?.GetValue<bool>() == true &&
           string.Equals(snapshot["kind"]?.GetValue<string>(), "DWord", StringComparison.OrdinalIgnoreCase) &&
           snapshot["value"]?.GetValue<int>() == expected;

    /// <summary>
    /// Both snapshots must be captured and agree on whether the value exists. When neither exists
    /// they match whatever kind or value they hold; for example, {exists:false} matches
    /// {exists:false, kind:"DWord"}. Otherwise the kinds must match case-insensitively and the
    /// values must be JSON-equal.
    /// </summary>
    private static bool SnapshotsMatch(JsonObject expected, JsonObject actual)
    {
        if (!WasCaptured(expected) || !WasCaptured(actual)) return false;

        var expectedExists = expected["exists"]?.GetValue<bool>() == true;
        var actualExists = actual["exists"]?.GetValue<bool>() == true;
        if (expectedExists != actualExists) return false;
        if (!expectedExists) return true;

        return string.Equals(expected["kind"]?.GetValue<string>(), actual["kind"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)
            && JsonNode.DeepEquals(expected["value"], actual["value"]);
    }

    /// <summary>
    /// Requires root HKLM and the exact kernel key and value name, so a snapshot pointing anywhere
    /// else is rejected before RestoreLocalMachineValue runs.
    /// </summary>
    private static void ValidateSnapshot(JsonObject snapshot)
    {
        if (!WasCaptured(snapshot) ||
            !string.Equals(snapshot["root"]?.GetValue<string>(), "HKLM", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["path"]?.GetValue<string>(), RegistryPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["name"]?.GetValue<string>(), ValueName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Резервная копия таймерного параметра содержит недопустимый путь реестра.");
    }

    /// <summary>
    /// Only attempts a restore for a captured snapshot. A failure is logged as a warning and
    /// swallowed, so the original error stays the one reported.
    /// </summary>
    private static void TryRollback(OptimizationContext context, JsonObject snapshot)
    {
        try
        {
            if (WasCaptured(snapshot)) context.Registry.RestoreLocalMachineValue(snapshot);
        }
        catch (Exception ex)
        {
            context.Log.Warning("Не удалось откатить таймерный параметр после ошибки", ex.Message);
        }
    }
}
