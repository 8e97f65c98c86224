/*
 * Turns on the Windows windowed-game optimization in the user's DirectX preferences and strips the
 * DISABLEDXMAXIMIZEDWINDOWEDMODE layer from the selected game's executable. ApplyAsync captures
 * both current-user registry values into a backup object before writing, and writes only values
 * that actually differ. If an exception occurs, it puts the captured values back. RestoreAsync
 * checks each captured part of that backup against the expected root, key and value name, then
 * restores it. The first captured layer value for each executable is also kept in a separate
 * originals file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

/// <summary>
/// Включает оптимизацию оконных/безрамочных игр DirectX и снимает устаревший флаг
/// DISABLEDXMAXIMIZEDWINDOWEDMODE для исполняемого файла игры. Режим отображения,
/// выбранный в параметрах самой игры, не меняется.
/// </summary>
public sealed class GameCompatibilityAction : IOptimizationAction
{
    /// <summary>
    /// Under this key the full executable path is the value name, and the value data is handled as
    /// a space-separated list of flags.
    /// </summary>
    const string CompatibilityLayersPath = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    const string DisabledFullscreenOptimizationFlag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    const string DirectXPreferencesPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    const string DirectXGlobalSettingsName = "DirectXUserGlobalSettings";
    const string WindowedOptimizationName = "SwapEffectUpgradeEnable";

    public string Id => "game-compatibility-profile";

    public string DisplayName => "Оконный и полноэкранный режим";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var games = context.GetRequiredService<GameOptimizationService>();
        var game = games.SelectedGame;
        // With no game selected, the action reports success with no change and an empty backup, so
        // a later restore finds nothing and reports that there is nothing to restore.
        if (game is null)
            return Task.FromResult(new ActionApplyResult(
                true, false, "Игра не выбрана.", new JsonObject()));

        // A null path becomes an empty string; the layers value is then never captured and stays
        // null in the backup.
        var executable = games.ResolveExecutablePath(game) ?? "";
        var directx = context.Registry.CaptureCurrentUserValue(
            DirectXPreferencesPath, DirectXGlobalSettingsName);
        JsonObject? layers = null;
        if (!string.IsNullOrWhiteSpace(executable) && File.Exists(executable))
        {
            layers = context.Registry.CaptureCurrentUserValue(
                CompatibilityLayersPath, executable);
        }

        var backup = new JsonObject
        {
            ["gameId"] = game.Id,
            ["executable"] = executable,
            ["directX"] = directx,
            ["layers"] = layers
        };

        bool changed = false;
        var notes = new List<string>();
        try
        {
            // The DirectX value is always captured, but it is written only on Windows build 22621
            // or later; older builds just get a note.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
            {
                // Writing is refused when the current DirectX value could not be captured, since
                // the backup would then hold nothing valid to restore.
                if (directx["captured"]?.GetValue<bool>() != true)
                    return Task.FromResult(new ActionApplyResult(
                        false, false,
                        "Не удалось безопасно прочитать настройки DirectX пользователя.", backup));

                var currentDx = context.Registry.ReadCurrentUserString(
                    DirectXPreferencesPath, DirectXGlobalSettingsName);
                // Example: "Foo=2; SwapEffectUpgradeEnable=0" merges to
                // "Foo=2;SwapEffectUpgradeEnable=1;", which differs, so it is written. On a second
                // run the merge reproduces the same string, so nothing is written.
                var desiredDx = MergeSemicolonSetting(
                    currentDx, WindowedOptimizationName, "1");
                currentDx ??= "";
                if (!string.Equals(currentDx, desiredDx, StringComparison.OrdinalIgnoreCase))
                {
                    context.Registry.SetCurrentUserString(
                        DirectXPreferencesPath, DirectXGlobalSettingsName, desiredDx);
                    changed = true;
                }
                notes.Add("оптимизация оконных/безрамочных игр Windows включена");
            }
            else
            {
                notes.Add("режим окна игры сохранён");
            }

            if (layers is not null &&
                (layers["captured"]?.GetValue<bool>() ?? false))
            {
                RegisterInitialPreference(
                    executable, CompatibilityLayersPath, layers, context.Log);
                var currentLayers = context.Registry.ReadCurrentUserString(
                    CompatibilityLayersPath, executable);
                // Example: "~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE" becomes "~ RUNASADMIN"
                // and is written back. If only "~" would remain, an empty string is written. A
                // value without the flag compares equal and is left alone.
                var desiredLayers = RemoveLayerFlag(
                    currentLayers, DisabledFullscreenOptimizationFlag);
                currentLayers ??= "";
                if (!string.Equals(currentLayers, desiredLayers, StringComparison.OrdinalIgnoreCase))
                {
                    context.Registry.SetCurrentUserString(
                        CompatibilityLayersPath, executable, desiredLayers);
                    changed = true;
                    notes.Add("устаревший fullscreen override снят");
                }
            }

            return Task.FromResult(new ActionApplyResult(
                true, changed,
                game.Name + ": " + string.Join(" · ", notes) +
                ". Режим Fullscreen/Windowed самой игры не меняется.",
                backup));
        }
        catch (Exception ex)
        {
            // Only captured values are put back, and errors during this rollback are swallowed so
            // the caller receives the original exception message along with the backup.
            try
            {
                if (directx["captured"]?.GetValue<bool>() ?? false) context.Registry.RestoreCurrentUserValue(directx);
                if (layers is not null &&
                    (layers["captured"]?.GetValue<bool>() ?? false))
                {
                    context.Registry.RestoreCurrentUserValue(layers);
                }
            }
            catch { }

            return Task.FromResult(new ActionApplyResult(false, false, ex.Message, backup));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context,
        JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        int restored = 0;
        // Parts are restored one at a time, and a part that fails validation throws
        // InvalidDataException. Because of this, an invalid layers part still leaves the DirectX
        // part already restored.
        if (snapshot["directX"] is JsonObject directx)
        {
            ValidateSnapshot(directx, DirectXPreferencesPath, DirectXGlobalSettingsName);
            context.Registry.RestoreCurrentUserValue(directx);
            restored++;
        }

        var executable = snapshot["executable"]?.GetValue<string>() ?? "";
        if (snapshot["layers"] is JsonObject layers && !string.IsNullOrWhiteSpace(executable))
        {
            ValidateSnapshot(layers, CompatibilityLayersPath, executable);
            context.Registry.RestoreCurrentUserValue(layers);
            restored++;
        }

        return Task.FromResult(new ActionRestoreResult(
            true,
            restored > 0
                ? "Исходные настройки оконного/полноэкранного режима восстановлены."
                : "Изменений для восстановления нет."));
    }

    /// <summary>
    /// The snapshot must be marked captured and must name HKCU, the expected key and the expected
    /// value name, all compared case-insensitively. A null snapshot or a missing field fails.
    /// </summary>
    private static void ValidateSnapshot(JsonObject? snapshot, string path, string name)
    {
        if (snapshot?["captured"]?.GetValue<bool>() != true ||
            !string.Equals(snapshot["root"]?.GetValue<string>(), "HKCU", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["path"]?.GetValue<string>(), path, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Резервная копия графического параметра не прошла проверку.");
        }
    }

    private static string MergeSemicolonSetting(string? current, string name, string value)
    {
        var parts = (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !item.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            .ToList();
        parts.Add(name + "=" + value);
        return string.Join(';', parts) + ";";
    }

    /// <summary>
    /// Tokens equal to the flag are dropped case-insensitively and the rest are rejoined with
    /// single spaces. A lone remaining "~" collapses to an empty string.
    /// </summary>
    private static string RemoveLayerFlag(string? current, string flag)
    {
        var parts = (current ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !part.Equals(flag, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return parts.Count == 1 && parts[0] == "~" ? "" : string.Join(' ', parts);
    }

    static void RegisterInitialPreference(string executable, string registryPath, JsonObject snapshot, Services.LogService log)
    {
        try
        {
            // Entries are keyed by executable and registry path, and an existing entry makes the
            // method return without writing, so only the first captured value is kept. Any failure
            // is only logged as a warning.
            Directory.CreateDirectory(Core.AppPaths.InitialState);
            var file = Path.Combine(Core.AppPaths.InitialState, "game-compatibility-originals.json");
            var existing = File.Exists(file)
                ? JsonSerializer.Deserialize<List<Models.InitialRegistryPreferenceSnapshot>>(File.ReadAllText(file)) ?? new()
                : new List<Models.InitialRegistryPreferenceSnapshot>();
            if (existing.Any(item => item.Executable.Equals(executable, StringComparison.OrdinalIgnoreCase) &&
                item.RegistryPath.Equals(registryPath, StringComparison.OrdinalIgnoreCase)))
                return;
            // The snapshot is already a child of the backup object, and a JsonNode can have only
            // one parent, so it is copied by reserializing it.
            existing.Add(new Models.InitialRegistryPreferenceSnapshot
            {
                Executable = executable,
                RegistryPath = registryPath,
                Registry = JsonNode.Parse(snapshot.ToJsonString())?.AsObject() ?? new JsonObject()
            });
            File.WriteAllText(file, JsonSerializer.Serialize(existing, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось добавить графический профиль в точку ноль", ex.Message);
        }
    }
}
