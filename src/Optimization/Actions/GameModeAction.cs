/*
 * Turns on the per-user AutoGameModeEnabled DWORD and can restore what was there before.
 * ApplyAsync captures the value, skips if it cannot be read or is already DWORD 1, then writes 1
 * and reads it back to confirm; any failure restores the capture. RestoreAsync and the failure
 * path both pass the snapshot through ValidateSnapshot first, so only this one HKCU value can be
 * rewritten from it.
 */
using AlveRex.Optimization;
using System.IO;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class GameModeAction : IOptimizationAction
{
    private const string RegistryPath = @"Software\Microsoft\GameBar";
    private const string ValueName = "AutoGameModeEnabled";

    public string Id => "windows-game-mode";
    public string DisplayName => "Игровой режим Windows";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = context.Registry.CaptureCurrentUserValue(RegistryPath, ValueName);
        // An unreadable original leaves nothing to restore, so the action stops without writing.
        if (snapshot["captured"]?.GetValue<bool>() != true)
            return Task.FromResult(new ActionApplyResult(false, false,
                "Состояние Game Mode прочитать не удалось; изменение пропущено.", snapshot));

        // Only an existing DWORD equal to 1 counts as enabled; a missing value, a 0, or a value of
        // another kind leads to a write.
        var wasEnabled = snapshot["exists"]?.GetValue<bool>() == true &&
                          string.Equals(snapshot["kind"]?.GetValue<string>(), "DWord", StringComparison.OrdinalIgnoreCase) &&
                          snapshot["value"]?.GetValue<int>() == 1;
        if (wasEnabled)
            return Task.FromResult(new ActionApplyResult(true, false, "Game Mode уже включён.", snapshot));

        try
        {
            context.Registry.SetCurrentUserDword(RegistryPath, ValueName, 1);
            // The read-back turns a write that did not stick into an exception, which sends
            // control to the restore in the catch block.
            if (context.Registry.ReadCurrentUserDword(RegistryPath, ValueName) != 1)
                throw new InvalidOperationException("Windows не подтвердила включение Game Mode.");

            context.Log.Success("Game Mode включён");
            return Task.FromResult(new ActionApplyResult(true, true,
                "Игровой режим Windows включён.", snapshot));
        }
        catch (Exception ex)
        {
            // TryRestore swallows its own failure and only logs a warning, so the original
            // ex.Message stays the reported error.
            TryRestore(context, snapshot);
            return Task.FromResult(new ActionApplyResult(false, false,
                ex.Message, snapshot));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            ValidateSnapshot(snapshot);
            context.Registry.RestoreCurrentUserValue(snapshot);
            return Task.FromResult(new ActionRestoreResult(true, "Исходное состояние Game Mode восстановлено."));
        }
        catch (Exception ex)
        {
            context.Log.Error("Не удалось восстановить Game Mode", ex);
            return Task.FromResult(new ActionRestoreResult(false, ex.Message));
        }
    }

    /// <summary>
    /// Rejects any snapshot that was not captured, or that names a root, key or value other than
    /// HKCU and the constants above. All comparisons are case-insensitive.
    /// </summary>
    private static void ValidateSnapshot(JsonObject snapshot)
    {
        if (snapshot["captured"]?.GetValue<bool>() != true ||
            !string.Equals(snapshot["root"]?.GetValue<string>(), "HKCU", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["path"]?.GetValue<string>(), RegistryPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["name"]?.GetValue<string>(), ValueName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Резервная копия Game Mode содержит недопустимый параметр.");
    }

    private static void TryRestore(OptimizationContext context, JsonObject snapshot)
    {
        try
        {
            ValidateSnapshot(snapshot);
            context.Registry.RestoreCurrentUserValue(snapshot);
        }
        catch (Exception ex)
        {
            context.Log.Warning("Не удалось откатить Game Mode после ошибки", ex.Message);
        }
    }
}
