/*
 * Runs the temporary-file cleanup as an optimization action and keeps a record of it that the
 * restore step checks but cannot undo. ApplyAsync hands the context's backup folder to
 * SafeCleanupService, which writes a manifest of deleted files there. The action then stores that
 * manifest's path relative to the folder, together with the deleted size and count, as the
 * snapshot. RestoreAsync restores no files. It only confirms that the stored manifest path stays
 * inside the backup folder and that the file exists, then reports success.
 */
using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class SafeCleanupAction : IOptimizationAction
{
    public string Id => "safe-cleanup";
    public string DisplayName => "Очистка временных файлов";

    public async Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        var cleanup = context.GetRequiredService<SafeCleanupService>();
        var result = await cleanup.CleanupAsync(context.BackupFolder, cancellationToken);
        // The path is stored relative so that RestoreAsync can resolve it against the backup
        // folder and reject any value that points outside it.
        var relativeManifest = Path.GetRelativePath(context.BackupFolder, result.ManifestPath);

        // The action counts as changed only when at least one file was deleted, so an empty
        // cleanup reports success without a change.
        return new ActionApplyResult(
            result.Success,
            result.DeletedFileCount > 0,
            result.Message,
            new JsonObject
            {
                ["schemaVersion"] = 1,
                ["manifest"] = relativeManifest,
                ["deletedBytes"] = result.DeletedBytes,
                ["deletedFileCount"] = result.DeletedFileCount,
                // Удалённые временные файлы не восстанавливаются.
                ["restorable"] = false
            });
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var manifest = snapshot["manifest"]?.GetValue<string>()
            ?? throw new InvalidDataException("В резервной копии отсутствует журнал очистки.");

        // Absolute paths and any ".." segment are rejected before the path is combined. For
        // example, "..\\other\\log.json" fails here even if the resolved file would exist.
        if (Path.IsPathRooted(manifest) || manifest.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(".."))
        {
            throw new InvalidDataException("Журнал очистки содержит недопустимый путь.");
        }

        // The trailing separator matters for the prefix test below: "C:\\Backup2\\x" does not
        // start with "C:\\Backup\\", although it does start with "C:\\Backup".
        var backupRoot = NormalizeDirectory(context.BackupFolder);
        var manifestPath = Path.GetFullPath(Path.Combine(context.BackupFolder, manifest));
        // This is the second guard: after full resolution, the manifest must still lie under the
        // backup root (compared ignoring case) and must exist as a file.
        if (!manifestPath.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(manifestPath))
        {
            throw new InvalidDataException("Журнал очистки не найден или находится вне резервной копии.");
        }

        // Success here only confirms that the manifest is present. Nothing on disk is restored.
        return Task.FromResult(new ActionRestoreResult(
            true,
            "Очистка не изменяла системные параметры. Удалённые временные файлы не восстанавливаются; список сохранён в резервной копии."));
    }

    /// <summary>
    /// Gives exactly one trailing separator whatever the input has: "C:\\Backup" and
    /// "C:\\Backup\\\\" both become "C:\\Backup\\".
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
    }
}
