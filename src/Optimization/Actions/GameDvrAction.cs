/*
 * Turns off two per-user Game DVR registry values and can put both back later. ApplyAsync records
 * both values into one JSON snapshot. It makes no change if either value could not be read or both
 * are already DWORD 0; otherwise it writes 0 to each and rolls both back if a write throws.
 * RestoreAsync checks that each saved entry still names the exact HKCU key and value this action
 * writes before passing it to the registry helper. The snapshot's two property names tie
 * ApplyAsync, RestoreAsync and TryRollback together.
 */
using AlveRex.Optimization;
using System.IO;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class GameDvrAction : IOptimizationAction
{
    private const string StorePath = @"System\GameConfigStore";
    private const string DvrPath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";

    public string Id => "disable-background-capture";
    public string DisplayName => "Фоновая запись игровых клипов";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        // Both values are captured before anything is written, so the snapshot holds the state
        // from before this action. It is attached to every result, including skips and failures.
        var snapshot = new JsonObject
        {
            ["gameDvrEnabled"] = context.Registry.CaptureCurrentUserValue(StorePath, "GameDVR_Enabled"),
            ["appCaptureEnabled"] = context.Registry.CaptureCurrentUserValue(DvrPath, "AppCaptureEnabled")
        };

        // Without a readable original for both values there would be nothing to restore, so the
        // action returns failure with no change rather than writing blindly.
        if (!WasCaptured(snapshot["gameDvrEnabled"] as JsonObject) || !WasCaptured(snapshot["appCaptureEnabled"] as JsonObject))
            return Task.FromResult(new ActionApplyResult(false, false,
                "Исходные значения Game DVR прочитать не удалось; действие пропущено для сохранения гарантированного отката.",
                snapshot));

        // Only an existing DWORD of 0 counts as off; a missing value or one of another kind falls
        // through to the writes. For example, GameDVR_Enabled=0 with AppCaptureEnabled absent
        // still writes both values.
        if (IsDisabled(snapshot["gameDvrEnabled"] as JsonObject) && IsDisabled(snapshot["appCaptureEnabled"] as JsonObject))
            return Task.FromResult(new ActionApplyResult(true, false, "Фоновая запись уже отключена; системные настройки не изменялись.", snapshot));

        try
        {
            context.Registry.SetCurrentUserDword(StorePath, "GameDVR_Enabled", 0);
            context.Registry.SetCurrentUserDword(DvrPath, "AppCaptureEnabled", 0);
            context.Log.Success("Фоновая запись игровых клипов отключена");
            return Task.FromResult(new ActionApplyResult(true, true, "Фоновая запись отключена. Xbox Game Bar для ручного запуска не удаляется.", snapshot));
        }
        catch (Exception ex)
        {
            // Rollback runs before the error is logged, undoing any write that did succeed, such
            // as the first value when the second write throws.
            TryRollback(context, snapshot);
            context.Log.Error("Не удалось изменить фоновую запись; выполнен откат", ex);
            return Task.FromResult(new ActionApplyResult(false, true, ex.Message, snapshot));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        try
        {
            var store = snapshot["gameDvrEnabled"] as JsonObject ?? throw new InvalidDataException("Резервная копия Game DVR неполна.");
            var dvr = snapshot["appCaptureEnabled"] as JsonObject ?? throw new InvalidDataException("Резервная копия Game DVR неполна.");
            // Each entry must be a captured HKCU value at the exact key and name this action
            // writes; anything else throws before either value is restored.
            ValidateSnapshot(store, StorePath, "GameDVR_Enabled");
            ValidateSnapshot(dvr, DvrPath, "AppCaptureEnabled");
            // The two restores run in sequence with nothing undone between them, so if the second
            // throws, the first stays restored and the method still reports failure.
            context.Registry.RestoreCurrentUserValue(store);
            context.Registry.RestoreCurrentUserValue(dvr);
            context.Log.Success("Настройки фоновой записи восстановлены");
            return Task.FromResult(new ActionRestoreResult(true, "Исходные настройки записи восстановлены."));
        }
        catch (Exception ex)
        {
            context.Log.Error("Не удалось восстановить фоновую запись", ex);
            return Task.FromResult(new ActionRestoreResult(false, ex.Message));
        }
    }

    private static void ValidateSnapshot(JsonObject snapshot, string expectedPath, string expectedName)
    {
        var root = snapshot["root"]?.GetValue<string>();
        var path = snapshot["path"]?.GetValue<string>();
        var name = snapshot["name"]?.GetValue<string>();
        if (snapshot["captured"]?.GetValue<bool>() != true ||
            !string.Equals(root, "HKCU", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Резервная копия Game DVR содержит недопустимый параметр реестра.");
    }

    private static bool WasCaptured(JsonObject? snapshot) => snapshot?["captured"]?.GetValue<bool>() == true;

    /// <summary>
    /// Used by ApplyAsync's skip check. A null entry, a failed capture, a missing value, a
    /// non-DWORD kind, or any value other than 0 all give false.
    /// </summary>
    private static bool IsDisabled(JsonObject? snapshot)
        => WasCaptured(snapshot) &&
           snapshot?["exists"]?.GetValue<bool>() == true &&
           string.Equals(snapshot?["kind"]?.GetValue<string>(), "DWord", StringComparison.OrdinalIgnoreCase) &&
           snapshot?["value"]?.GetValue<int>() == 0;

    private static void TryRollback(OptimizationContext context, JsonObject snapshot)
    {
        try
        {
            // Values are restored in the reverse of the order they were written. Both calls share
            // one try, so if the first throws, the second is skipped and only a warning is logged.
            if (snapshot["appCaptureEnabled"] is JsonObject dvr) context.Registry.RestoreCurrentUserValue(dvr);
            if (snapshot["gameDvrEnabled"] is JsonObject store) context.Registry.RestoreCurrentUserValue(store);
        }
        catch (Exception ex)
        {
            context.Log.Warning("Не удалось полностью откатить частичное изменение Game DVR", ex.Message);
        }
    }
}
