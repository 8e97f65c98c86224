/*
 * Marks the game's executable for the high-performance GPU in the per-user DirectX preferences.
 * Each value there is named by the full executable path and holds a semicolon-separated settings
 * string. ApplyAsync gets the path from GpuOptimizationService, checks it and captures the
 * existing value. It then writes a merged string that replaces only the GpuPreference entry and
 * reads it back, restoring the capture on failure. RestoreAsync rechecks the saved path and key
 * before writing the captured value back. The snapshot pairs the executable path with the registry
 * capture so both can be checked on restore.
 */
using AlveRex.Optimization;
using AlveRex.Services;
using System.IO;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class GpuPreferenceAction : IOptimizationAction
{
    private const string ExecutableName = "FortniteClient-Win64-Shipping.exe";

    public string Id => "fortnite-gpu-preference";
    public string DisplayName => "Высокопроизводительный GPU";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var gpu = context.GetRequiredService<GpuOptimizationService>();
        var executable = gpu.GetFortniteExecutable();
        // The path must be non-blank, fully qualified, end in the expected file name and exist on
        // disk; otherwise nothing is read or written.
        if (string.IsNullOrWhiteSpace(executable) || !IsValidFortniteExecutable(executable) || !File.Exists(executable))
            return Task.FromResult(new ActionApplyResult(false, false,
                "Исполняемый файл Fortnite не найден; профиль GPU не изменён.", new JsonObject()));

        const string gpuPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
        // The registry value name is the executable path itself, so the capture is tied to this
        // exact path.
        var registrySnapshot = context.Registry.CaptureCurrentUserValue(gpuPath, executable);
        if (registrySnapshot["captured"]?.GetValue<bool>() != true)
            return Task.FromResult(new ActionApplyResult(false, false,
                "Исходный профиль GPU прочитать не удалось; изменение пропущено.", new JsonObject()));

        var current = context.Registry.ReadCurrentUserString(gpuPath, executable);
        var snapshot = new JsonObject
        {
            ["executable"] = executable,
            ["registry"] = registrySnapshot
        };
        // Any existing string containing GpuPreference=2, in any letter case, counts as already
        // done and is left as is.
        if (current?.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase) == true)
            return Task.FromResult(new ActionApplyResult(true, false, "Для Fortnite уже выбран высокопроизводительный GPU.", snapshot));

        try
        {
            // The existing string is read separately from the capture so that its other settings
            // can be kept in the merged value.
            var updated = MergeHighPerformancePreference(current);
            context.Registry.SetCurrentUserString(gpuPath, executable, updated);
            if (context.Registry.ReadCurrentUserString(gpuPath, executable)?.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase) != true)
                throw new InvalidOperationException("Windows не подтвердила высокопроизводительный профиль GPU.");
            return Task.FromResult(new ActionApplyResult(true, true, "Fortnite назначен высокопроизводительный GPU Windows.", snapshot));
        }
        catch (Exception ex)
        {
            // Restores the raw capture, not the merged string. A rollback failure is only logged,
            // so ex.Message stays the reported error.
            try { context.Registry.RestoreCurrentUserValue(registrySnapshot); }
            catch (Exception rollbackEx) { context.Log.Warning("Не удалось откатить профиль GPU после ошибки", rollbackEx.Message); }
            return Task.FromResult(new ActionApplyResult(false, false, ex.Message, snapshot));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation failures in RestoreAsync throw out of the method instead of returning a
        // failed ActionRestoreResult.
        var executable = snapshot["executable"]?.GetValue<string>() ?? throw new InvalidDataException("В резервной копии отсутствует путь Fortnite.");
        if (!IsValidFortniteExecutable(executable)) throw new InvalidDataException("Резервная копия содержит недопустимый путь Fortnite.");

        if (snapshot["registry"] is not JsonObject registry) throw new InvalidDataException("В резервной копии отсутствует профиль GPU.");
        var path = registry["path"]?.GetValue<string>();
        var name = registry["name"]?.GetValue<string>();
        // The saved key must equal GpuOptimizationService.UserGpuPreferencesPath and the saved
        // value name must equal the saved executable path, so the restore cannot target another
        // key or value.
        if (!string.Equals(path, GpuOptimizationService.UserGpuPreferencesPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(name, executable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Резервная копия профиля GPU не прошла проверку.");

        context.Registry.RestoreCurrentUserValue(registry);
        return Task.FromResult(new ActionRestoreResult(true, "Исходный профиль GPU Fortnite восстановлен."));
    }

    /// <summary>
    /// Keeps every other setting in its order and replaces all GpuPreference entries with a single
    /// GpuPreference=2. For example, "SwapEffectUpgradeEnable=1; GpuPreference=1;" becomes
    /// "SwapEffectUpgradeEnable=1;GpuPreference=2;", and a null or empty string becomes
    /// "GpuPreference=2;".
    /// </summary>
    private static string MergeHighPerformancePreference(string? current)
    {
        var preferences = (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
            .ToList();
        preferences.Add("GpuPreference=2");
        return string.Join(';', preferences) + ";";
    }

    private static bool IsValidFortniteExecutable(string path)
    {
        // Any exception from the path checks is treated as an invalid path instead of escaping to
        // the caller.
        try
        {
            return Path.IsPathFullyQualified(path) &&
                   string.Equals(Path.GetFileName(path), ExecutableName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
