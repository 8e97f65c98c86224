/*
 * Finds aged files in a fixed set of temporary, crash-dump, error-report, cache and log folders,
 * totals them by category, and on request deletes them while writing a JSON record of what was
 * removed. Analysis and deletion both pull from one lazy enumeration, which builds the root list,
 * skips duplicate roots and anything inside the application's own folder, and yields only files
 * older than their root's minimum age and without a protected extension. Before deleting, each
 * file's size and write time are checked again against the values the enumeration just read.
 * Cleanup requires an operation folder inside the application's backup directory.
 */
using System.IO;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class SafeCleanupService
{
    /// <summary>
    /// Matching ignores case, so ".EXE" is protected too; Path.GetExtension returns only the last
    /// extension, so "setup.exe.tmp" yields ".tmp" and is not protected.
    /// </summary>
    private static readonly HashSet<string> ProtectedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msp", ".msix", ".appx", ".appxbundle", ".dll", ".sys", ".drv", ".ocx", ".com",
        ".bat", ".cmd", ".ps1", ".reg", ".iso", ".vhd", ".vhdx"
    };

    /// <summary>
    /// Once this many files have been counted or deleted, the loop stops and adds one to the skip
    /// count rather than counting everything left.
    /// </summary>
    private const int MaxFilesPerRun = 50_000;
    private LogService _log;

    public SafeCleanupService(LogService log)
    {
        _log = log;
    }

    public Task<CleanupAnalysis> AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        // The scan runs on a thread-pool thread; a token already cancelled makes the task
        // cancelled without starting it.
        return Task.Run(() => AnalyzeCore(cancellationToken), cancellationToken);
    }

    public Task<CleanupApplyResult> CleanupAsync(string backupFolder, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => CleanupCore(backupFolder, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// On an unexpected error this returns the totals gathered so far plus the error message, while
    /// cancellation still reaches the caller.
    /// </summary>
    private CleanupAnalysis AnalyzeCore(CancellationToken cancellationToken)
    {
        long totalBytes = 0;
        int count = 0;
        int skipped = 0;
        Dictionary<string, (long Bytes, int Count)> byCategory = new(StringComparer.Ordinal);
        try
        {
            foreach (CleanupCandidate candidate in EnumerateCandidates(cancellationToken))
            {
                if (count >= MaxFilesPerRun)
                {
                    skipped++;
                    break;
                }
                count++;
                // The checked add saturates at long.MaxValue instead of wrapping to a negative
                // total.
                try { totalBytes = checked(totalBytes + candidate.Length); }
                catch (OverflowException) { totalBytes = long.MaxValue; }
                // A category seen for the first time gets (0, 0), so its first 100-byte file
                // stores (100, 1).
                var current = byCategory.GetValueOrDefault(candidate.Category);
                byCategory[candidate.Category] = (current.Bytes + candidate.Length, current.Count + 1);
            }
            return new CleanupAnalysis
            {
                TotalBytes = totalBytes,
                FileCount = count,
                SkippedCount = skipped,
                Completed = true,
                Categories = Summarize(byCategory)
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown here so the general catch below cannot turn cancellation into a partial
            // result.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось полностью проверить временные файлы", ex.Message);
            return new CleanupAnalysis
            {
                TotalBytes = totalBytes,
                FileCount = count,
                SkippedCount = skipped,
                Completed = true,
                Categories = Summarize(byCategory),
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Empty categories are dropped and the rest sorted by size, so {A: 100 bytes, B: 500 bytes}
    /// comes out as B then A.
    /// </summary>
    private static IReadOnlyList<CleanupCategoryTotal> Summarize(Dictionary<string, (long Bytes, int Count)> byCategory)
    {
        return byCategory
            .Where(item => item.Value.Count > 0)
            .OrderByDescending(item => item.Value.Bytes)
            .Select(item => new CleanupCategoryTotal(item.Key, item.Value.Bytes, item.Value.Count))
            .ToArray();
    }

    private CleanupApplyResult CleanupCore(string backupFolder, CancellationToken cancellationToken)
    {
        // A relative or blank path is refused before any file is touched.
        if (string.IsNullOrWhiteSpace(backupFolder) || !Path.IsPathFullyQualified(backupFolder))
        {
            throw new InvalidDataException("Для очистки не создана безопасная папка операции.");
        }
        string resolvedBackup = NormalizeDirectory(AppPaths.Backups);
        // Both sides end in a separator after normalizing, so "…\Backups2\op" does not pass as
        // being under "…\Backups\".
        if (!NormalizeDirectory(backupFolder).StartsWith(resolvedBackup, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Папка операции находится вне каталога резервных копий приложения.");
        }
        string cleanupFolder = Path.Combine(backupFolder, "cleanup");
        // The manifest folder exists before deletion starts, so the later write has somewhere to
        // go.
        Directory.CreateDirectory(cleanupFolder);
        List<CleanupDeletedEntry> deleted = new();
        int skipped = 0;
        long deletedBytes = 0;
        foreach (CleanupCandidate candidate in EnumerateCandidates(cancellationToken))
        {
            // Checked before each file; a cancelled run exits here and writes no manifest for
            // files already deleted.
            cancellationToken.ThrowIfCancellationRequested();
            if (deleted.Count >= MaxFilesPerRun)
            {
                skipped++;
                break;
            }
            try
            {
                var info = new FileInfo(candidate.Path);
                // The file is inspected again right before deletion, since it may have vanished or
                // become a link or system file since enumeration.
                if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Attributes.HasFlag(FileAttributes.System))
                {
                    skipped++;
                    continue;
                }
                var writeTime = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                // Any difference from the enumeration's size or write time counts as a skip, so a
                // file rewritten in between is left alone.
                if (info.Length != candidate.Length || writeTime != candidate.LastWriteUtc)
                {
                    skipped++;
                    continue;
                }
                // The manifest records path, size, write time and category only; the file's
                // contents are not copied anywhere.
                File.Delete(candidate.Path);
                deleted.Add(new CleanupDeletedEntry(candidate.Path, candidate.Length, candidate.LastWriteUtc, candidate.Category));
                try { deletedBytes = checked(deletedBytes + candidate.Length); }
                catch (OverflowException) { deletedBytes = long.MaxValue; }
            }
            catch
            {
                // A locked or otherwise undeletable file is counted as skipped and the loop
                // carries on.
                skipped++;
            }
        }
        var manifest = new CleanupOperationManifest { DeletedBytes = deletedBytes, DeletedFileCount = deleted.Count, SkippedFileCount = skipped, Files = deleted };
        string manifestPath = Path.Combine(cleanupFolder, "deleted-files.json");
        // Written after the loop, so the manifest lists exactly the files this run deleted.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        string detail = deleted.Count == 0
            ? "Подходящих временных файлов не найдено."
            : $"Освобождено {CleanupAnalysis.FormatBytes(deletedBytes)} · удалено {deleted.Count} файлов.";
        if (skipped > 0)
        {
            detail += $" Пропущено: {skipped}.";
        }
        _log.Success("Безопасная очистка завершена", detail);
        return new CleanupApplyResult(true, deletedBytes, deleted.Count, skipped, manifestPath, detail);
    }

    /// <summary>
    /// A lazy iterator: roots and files are read only as the caller pulls candidates, and "now" is
    /// taken once so every age is measured from the same instant.
    /// </summary>
    private IEnumerable<CleanupCandidate> EnumerateCandidates(CancellationToken cancellationToken)
    {
        IReadOnlyList<CleanupRoot> roots = BuildRoots();
        HashSet<string> seenRoots = new(StringComparer.OrdinalIgnoreCase);
        string protectedRoot = NormalizeDirectory(AppPaths.Root);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (CleanupRoot root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(root.Path) || !Directory.Exists(root.Path))
            {
                continue;
            }
            string rootPath;
            try { rootPath = NormalizeDirectory(root.Path); }
            catch { continue; }
            // The temp path and LocalAppData\Temp can resolve to the same folder; the second Add
            // returns false so it is scanned once, and roots inside the application folder are
            // never scanned.
            if (!seenRoots.Add(rootPath) || IsUnderRoot(rootPath, protectedRoot))
            {
                continue;
            }
            // Inaccessible subfolders are skipped instead of throwing, and reparse points are not
            // followed, so the walk stays within the real folder tree.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System
            };
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(rootPath, "*", options); }
            catch { continue; }
            foreach (string file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CleanupCandidate? candidate = null;
                try
                {
                    string fullPath = Path.GetFullPath(file);
                    // The resolved path must still lie under the root and outside the application
                    // folder.
                    if (!IsUnderRoot(fullPath, rootPath) || IsUnderRoot(fullPath, protectedRoot))
                    {
                        continue;
                    }
                    if (ProtectedExtensions.Contains(Path.GetExtension(fullPath)))
                    {
                        continue;
                    }
                    var info = new FileInfo(fullPath);
                    if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Attributes.HasFlag(FileAttributes.System))
                    {
                        continue;
                    }
                    DateTimeOffset writeTime = new(info.LastWriteTimeUtc, TimeSpan.Zero);
                    // With a 3-day minimum, a file written 2 days ago is skipped and one written 4
                    // days ago becomes a candidate.
                    if (now - writeTime < root.MinimumAge)
                    {
                        continue;
                    }
                    candidate = new CleanupCandidate(fullPath, info.Length, writeTime, root.Category);
                }
                catch
                {
                    // Один недоступный файл не прерывает остальной анализ.
                }
                // The yield sits outside the try because C# allows no yield return inside a try
                // block that has a catch clause.
                if (candidate is not null)
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Each root pairs a folder with the minimum file age and the category label used in the
    /// totals; folders that do not exist are dropped later during enumeration.
    /// </summary>
    private static IReadOnlyList<CleanupRoot> BuildRoots()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var roots = new List<CleanupRoot>
        {
            new(Path.GetTempPath(), TimeSpan.FromDays(3), Lang.T("Временные файлы пользователя", "User temporary files")),
            new(Path.Combine(localAppData, "Temp"), TimeSpan.FromDays(3), Lang.T("Временные файлы пользователя", "User temporary files")),
            new(Path.Combine(localAppData, "CrashDumps"), TimeSpan.FromDays(7), Lang.T("Дампы сбоев", "Crash dumps")),
            new(Path.Combine(windows, "Temp"), TimeSpan.FromDays(14), Lang.T("Временные файлы Windows", "Windows temporary files")),
            new(Path.Combine(localAppData, "Microsoft", "Windows", "WER"), TimeSpan.FromDays(7), Lang.T("Отчёты об ошибках Windows", "Windows error reports")),
            new(Path.Combine(localAppData, "Microsoft", "Windows", "INetCache"), TimeSpan.FromDays(14), Lang.T("Кэш веб-содержимого Windows", "Windows web content cache")),
            new(Path.Combine(localAppData, "Steam", "logs"), TimeSpan.FromDays(7), Lang.T("Журналы Steam", "Steam logs"))
        };
        // Per-application log folders are appended after the fixed roots.
        roots.AddRange(FindGameLogFolders(localAppData));
        return roots;
    }

    /// <summary>
    /// Every direct subfolder of local app data containing Saved\Logs becomes a root named after
    /// that subfolder; if listing fails partway, the folders already found are still returned.
    /// </summary>
    private static IEnumerable<CleanupRoot> FindGameLogFolders(string localAppData)
    {
        List<CleanupRoot> result = new();
        try
        {
            foreach (string directory in Directory.EnumerateDirectories(localAppData))
            {
                string logs = Path.Combine(directory, "Saved", "Logs");
                if (Directory.Exists(logs))
                {
                    string name = Path.GetFileName(directory);
                    result.Add(new CleanupRoot(logs, TimeSpan.FromDays(7), Lang.T("Журналы игры · " + name, "Game logs · " + name)));
                }
            }
        }
        catch
        {
        }
        return result;
    }

    private static string NormalizeDirectory(string path)
    {
        // "C:\Data" and "C:\Data\" both become "C:\Data\", which keeps prefix checks on whole
        // folder names.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    private static bool IsUnderRoot(string path, string normalizedRoot)
    {
        // The root must already be normalized with a trailing separator, or a sibling folder
        // sharing its prefix would match.
        return Path.GetFullPath(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A folder to scan, how old its files must be, and the label they are totalled under.
    /// </summary>
    private sealed record CleanupRoot(string Path, TimeSpan MinimumAge, string Category);
    /// <summary>
    /// A snapshot taken during enumeration; deletion compares Length and LastWriteUtc against the
    /// file on disk.
    /// </summary>
    private sealed record CleanupCandidate(string Path, long Length, DateTimeOffset LastWriteUtc, string Category);
}
