/*
 * Finds reclaimable disk space and sends the items the caller passes to the Recycle Bin. ScanAsync
 * runs Scan on a worker thread. Scan reads whether Windows keeps file access times and reads the
 * installed-program list from the three registry Uninstall keys. It then walks the personal
 * folders for large files not used since a cutoff, and checks each first-level folder under the
 * program roots against Claimed. Finally it adds every installed program as an item of its own.
 * The resulting DeepCleanItem list is bound for ticking. RemoveAsync skips program items, which
 * only CanUninstall and their UninstallCommand cover. Walk and registry errors are collected into
 * the report instead of thrown.
 */
using System.IO;
using System.Text.RegularExpressions;
using AlveRex.Core;
using Microsoft.Win32;

using Registry = Microsoft.Win32.Registry;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace AlveRex.Services;

/// <summary>
/// Kind decides what an item allows: Program items can only be uninstalled, while every other kind
/// can be deleted.
/// </summary>
public enum DeepCleanKind { Folder, File, Leftover, Program }

/// <summary>
/// Найденный элемент глубокой очистки.
/// </summary>
public sealed class DeepCleanItem : ObservableObject
{
    private bool _selected;

    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string Location { get; init; } = "";
    public long Bytes { get; init; }
    /// <summary>
    /// DateTimeOffset.MinValue stands for an unknown date, for example a program whose InstallDate
    /// could not be parsed.
    /// </summary>
    public DateTimeOffset LastUsedUtc { get; init; }
    public DeepCleanKind Kind { get; init; }
    /// <summary>Группа для сводки.</summary>
    public string Group { get; init; } = "";
    /// <summary>Короткое пояснение к элементу.</summary>
    public string Note { get; init; } = "";
    /// <summary>Команда стандартного удаления программы.</summary>
    public string UninstallCommand { get; init; } = "";

    public bool Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// A size of zero or less shows a dash, as for programs without an EstimatedSize value.
    /// </summary>
    public string SizeText => Bytes <= 0 ? "—" : DeepCleanService.FormatBytes(Bytes);

    /// <summary>Возраст в виде «3 г. назад»; если дата не известна — «дата неизвестна».</summary>
    public string AgeText
    {
        get
        {
            // Any value within a year of MinValue counts as unknown, which covers the MinValue
            // that Scan stores.
            if (LastUsedUtc <= DateTimeOffset.MinValue.AddYears(1)) return Lang.T("дата неизвестна", "date unknown");

            // Dates in the future are clamped to zero days rather than shown as negative.
            var days = (int)(DateTimeOffset.UtcNow - LastUsedUtc).TotalDays;
            if (days < 0) days = 0;

            // Whole-year, whole-month and day counts use integer division. For example, 800 days
            // gives "2 yr ago", 400 days "over a year ago", 90 days "3 mo ago" and 45 days "45 d
            // ago".
            if (days >= 365 * 2) return Lang.T($"{days / 365} г. назад", $"{days / 365} yr ago");
            if (days >= 365) return Lang.T("больше года назад", "over a year ago");
            if (days >= 60) return Lang.T($"{days / 30} мес. назад", $"{days / 30} mo ago");
            return Lang.T($"{days} дн. назад", $"{days} d ago");
        }
    }

    /// <summary>
    /// Leftover items read as folder, programs as program, and every other kind as file.
    /// </summary>
    public string KindText => Kind switch
    {
        DeepCleanKind.Leftover => Lang.T("папка", "folder"),
        DeepCleanKind.Program => Lang.T("программа", "program"),
        _ => Lang.T("файл", "file")
    };

    /// <summary>
    /// A program can be offered for uninstall only when its registry entry gave an uninstall
    /// command. Programs are never deleted as files, which CanDelete and RemoveAsync both enforce.
    /// </summary>
    public bool CanUninstall => Kind == DeepCleanKind.Program && !string.IsNullOrWhiteSpace(UninstallCommand);
    public bool CanDelete => Kind != DeepCleanKind.Program;
}

/// <summary>
/// Параметры поиска: пороги возраста и размера и виды элементов, которые включаются в результат.
/// </summary>
public sealed record DeepCleanScanOptions(
    int MinimumAgeDays = 180,
    long MinimumBytes = 20L * 1024 * 1024,
    long MinimumLeftoverBytes = 5L * 1024 * 1024,
    bool IncludeFiles = true,
    bool IncludeLeftovers = true,
    bool IncludePrograms = true);

/// <summary>
/// Scan fills this report. TotalBytes counts only deletable items, so program sizes are left out.
/// Error joins at most three distinct messages, and Completed can be true even when errors
/// occurred.
/// </summary>
public sealed class DeepCleanReport
{
    public string Drive { get; set; } = "";
    public long DriveFreeBytes { get; set; }
    public long DriveTotalBytes { get; set; }
    public long TotalBytes { get; set; }
    public int InspectedFiles { get; set; }
    public bool Completed { get; set; }
    public string Error { get; set; } = "";
    public IReadOnlyList<DeepCleanItem> Items { get; set; } = [];
    /// <summary>Работает ли учёт времени последнего доступа к файлам.</summary>
    public bool LastAccessLive { get; set; }
    public string LastAccessNote { get; set; } = "";
}

/// <summary>
/// PlannedBytes sums every deletable item passed in, while FreedBytes sums only those confirmed
/// gone, so the two differ by the sizes of failed items.
/// </summary>
public sealed class DeepCleanRemoveResult
{
    public int Removed { get; set; }
    public int Failed { get; set; }
    public long FreedBytes { get; set; }
    public long PlannedBytes { get; set; }
    public string Message { get; set; } = "";
    public IReadOnlyList<string> Problems { get; set; } = [];
}

/// <summary>
/// Deep Clean: large files in the personal folders that nobody has opened for a long time, folders
/// in the program folders that no installed program or known game claims, and the installed
/// programs with their own uninstallers. It only finds; files and folders leave only when the user
/// ticks them, and then go to the Recycle Bin.
/// </summary>
public sealed class DeepCleanService
{
    /// <summary>
    /// Claimed compares these names against a folder's own name, ignoring case. Together with names
    /// starting with "Microsoft" or "Windows", they mark folders that are never offered as
    /// leftovers.
    /// </summary>
    private static readonly string[] SystemFolderNames =
    [
        "Common Files", "Internet Explorer", "Package Cache", "Packages", "Temp", "Programs", "dotnet", "Reference Assemblies",
        "MSBuild", "Uninstall Information", "Application Data", "ConnectedDevicesPlatform", "D3DSCache", "CrashDumps", "Comms",
        "PeerDistRepub", "Publishers", "ssh", "USOPrivate", "USOShared", "SoftwareDistribution", "regid.1991-06.com.microsoft"
    ];

    /// <summary>
    /// FileGroup picks the first group whose list holds the extension, ignoring case. An extension
    /// in no group falls under "Other files".
    /// </summary>
    private static readonly (string[] Extensions, string Ru, string En)[] FileGroups =
    [
        ([".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m2ts", ".ts"], "Видео", "Videos"),
        ([".zip", ".rar", ".7z", ".tar", ".gz", ".xz", ".bz2", ".zst"], "Архивы", "Archives"),
        ([".exe", ".msi", ".iso", ".img", ".vhd", ".vhdx"], "Установщики и образы", "Installers and images"),
        ([".mp3", ".flac", ".wav", ".aac", ".ogg", ".m4a"], "Музыка", "Music"),
        ([".jpg", ".jpeg", ".png", ".psd", ".raw", ".cr2", ".nef", ".tif", ".tiff", ".heic"], "Изображения", "Pictures"),
        ([".pdf", ".doc", ".docx", ".ppt", ".pptx", ".xls", ".xlsx"], "Документы", "Documents")
    ];

    private readonly LogService _log;
    private readonly GameCatalogService _games;

    public DeepCleanService(LogService log, GameCatalogService games)
    {
        _log = log;
        _games = games;
    }

    /// <summary>Personal folders searched for old large files.</summary>
    public IReadOnlyList<string> FileRoots { get; init; } = Folders(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));

    /// <summary>Folders whose subfolders may be left over from removed programs.</summary>
    public IReadOnlyList<string> ProgramRoots { get; init; } = Folders(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    public static string FormatBytes(long bytes) => Models.CleanupAnalysis.FormatBytes(bytes);

    /// <summary>
    /// An uninstall command split into program and arguments: a quoted program, an unquoted path up
    /// to ".exe" (spaces included), or else the first word.
    /// </summary>
    public static (string File, string Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            return close < 0 ? (command.Trim('"'), "") : (command[1..close], command[(close + 1)..].Trim());
        }
        var exe = Regex.Match(command, @"^.+?\.exe(?=\s|$)", RegexOptions.IgnoreCase);
        if (exe.Success) return (exe.Value, command[exe.Length..].Trim());
        // Without an ".exe" the first space or tab splits the string. For example, "rundll32
        // setup.dll,Remove" splits into "rundll32" and the rest.
        var space = command.IndexOfAny([' ', '\t']);
        return space < 0 ? (command, "") : (command[..space], command[(space + 1)..].Trim());
    }

    /// <summary>
    /// The token passed to Task.Run only stops the work from starting. Once running, Scan checks
    /// the token itself.
    /// </summary>
    public Task<DeepCleanReport> ScanAsync(DeepCleanScanOptions options, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Scan(options, progress, cancellationToken), cancellationToken);

    /// <summary>Sends the ticked files and folders to the Recycle Bin; programs are never deleted as files.</summary>
    public Task<DeepCleanRemoveResult> RemoveAsync(IReadOnlyList<DeepCleanItem> items, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        int removed = 0, failed = 0;
        long freed = 0;
        var problems = new List<string>();
        // Roots are trimmed of their trailing separator, so they compare equal to the trimmed item
        // path below.
        var roots = FileRoots.Concat(ProgramRoots).Select(Path.TrimEndingDirectorySeparator).ToArray();
        // Program items are filtered out here, so they count as neither removed nor failed.
        foreach (var item in items.Where(item => item.CanDelete))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Resolving to a full path lets the root and drive check below see through
                // relative or ".." forms.
                var path = Path.GetFullPath(item.Path);
                // A searched root or a drive itself is never removed, whatever the list says.
                if (Path.GetPathRoot(path) == path || roots.Contains(Path.TrimEndingDirectorySeparator(path), StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Lang.T("это корневая папка поиска", "this is a searched root folder"));
                // Files are checked before folders. A path that is neither is counted as a
                // failure, not skipped.
                if (File.Exists(path))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                else if (Directory.Exists(path))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                else throw new FileNotFoundException(Lang.T("этого пути больше нет", "the path no longer exists"));
                // A cancelled or failed removal returns quietly; the item is then still there.
                if (File.Exists(path) || Directory.Exists(path))
                    throw new IOException(Lang.T("не перемещено в корзину", "was not moved to the Recycle Bin"));
                // Freed bytes use the size recorded at scan time and are not measured again.
                removed++;
                freed += item.Bytes;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                problems.Add($"{item.Path}: {ex.Message}");
            }
        }
        // For example, three ticked 100 MB files with one failure give a planned 300 MB against a
        // freed 200 MB.
        var planned = items.Where(item => item.CanDelete).Sum(item => item.Bytes);
        _log.Info("Deep Clean: отправлено в корзину", $"{removed} · {FormatBytes(freed)} · ошибок {failed}");
        return new DeepCleanRemoveResult
        {
            Removed = removed, Failed = failed, FreedBytes = freed, PlannedBytes = planned, Problems = problems,
            Message = failed == 0
                ? Lang.T($"В корзину отправлено: {removed} · {FormatBytes(freed)}", $"Sent to the Recycle Bin: {removed} · {FormatBytes(freed)}")
                : Lang.T($"В корзину отправлено: {removed} · {FormatBytes(freed)}; не удалось: {failed}", $"Sent to the Recycle Bin: {removed} · {FormatBytes(freed)}; failed: {failed}")
        };
    }, cancellationToken);

    private DeepCleanReport Scan(DeepCleanScanOptions options, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var report = new DeepCleanReport();
        var items = new List<DeepCleanItem>();
        var errors = new List<string>();
        // Anything used after this moment is skipped. With the default of 180 days, a file last
        // used 90 days ago is not listed.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-options.MinimumAgeDays);
        (report.LastAccessLive, report.LastAccessNote) = ReadLastAccessState();
        try
        {
            // The scanned drive is the one holding the Windows folder. The root of AppPaths.Root
            // is used only when that folder's root is empty.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) is { Length: > 0 } root ? root : Path.GetPathRoot(AppPaths.Root)!);
            report.Drive = drive.Name;
            report.DriveFreeBytes = drive.AvailableFreeSpace;
            report.DriveTotalBytes = drive.TotalSize;
        }
        catch (Exception ex) { errors.Add(ex.Message); }

        // The program list is read once and shared by the leftover phase and the program phase. It
        // is null when no Uninstall key could be read, which turns both phases off.
        var programs = options.IncludePrograms || options.IncludeLeftovers ? ReadInstalledPrograms(errors) : null;
        if (options.IncludeFiles)
        {
            foreach (var root in FileRoots.Where(Directory.Exists))
            {
                foreach (var file in Enumerate(root, errors))
                {
                    // Progress and cancellation are handled only every 500th file, so the file
                    // walk reacts to cancellation at that pace.
                    if (++report.InspectedFiles % 500 == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        progress?.Report(Lang.T($"Просмотрено файлов: {report.InspectedFiles} · {file.DirectoryName}", $"Files inspected: {report.InspectedFiles} · {file.DirectoryName}"));
                    }
                    // Size is tested before age, so small files never have their timestamps read.
                    if (file.Length < options.MinimumBytes) continue;
                    var used = LastUsed(file, report.LastAccessLive);
                    if (used >= cutoff) continue;
                    items.Add(new DeepCleanItem
                    {
                        Path = file.FullName, Name = file.Name, Location = file.DirectoryName ?? "", Bytes = file.Length,
                        LastUsedUtc = used, Kind = DeepCleanKind.File, Group = FileGroup(file.Extension)
                    });
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Without the list of installed programs every folder would look orphaned, so leftovers
        // are only looked for when that list was read.
        if (options.IncludeLeftovers && programs is not null)
        {
            foreach (var root in ProgramRoots.Where(Directory.Exists))
            {
                progress?.Report(Lang.T("Проверяю папки программ: " + root, "Checking program folders: " + root));
                // Only the first level of subfolders under each program root is judged. Deeper
                // folders count toward their parent's size.
                foreach (var folder in SafeDirectories(root, errors))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (Claimed(folder, programs)) continue;
                    long bytes = 0;
                    // The folder's own write time is the starting point, so a folder with no
                    // readable files still gets an age. Any newer file time then replaces it.
                    var used = folder.LastWriteTimeUtc > DateTime.MinValue ? new DateTimeOffset(folder.LastWriteTimeUtc) : DateTimeOffset.MinValue;
                    foreach (var file in Enumerate(folder.FullName, errors))
                    {
                        report.InspectedFiles++;
                        bytes += file.Length;
                        var fileUsed = LastUsed(file, report.LastAccessLive);
                        if (fileUsed > used) used = fileUsed;
                    }
                    // A leftover must reach MinimumLeftoverBytes (default 5 MB) and have nothing
                    // inside used since the cutoff.
                    if (bytes < options.MinimumLeftoverBytes || used >= cutoff) continue;
                    items.Add(new DeepCleanItem
                    {
                        Path = folder.FullName, Name = folder.Name, Location = root, Bytes = bytes, LastUsedUtc = used, Kind = DeepCleanKind.Leftover,
                        Group = Lang.T("Папки удалённых программ", "Folders of removed programs"),
                        Note = Lang.T("Ни одна установленная программа не ссылается на эту папку.", "No installed program refers to this folder.")
                    });
                }
            }
        }

        if (options.IncludePrograms && programs is not null)
            items.AddRange(programs.Select(program => new DeepCleanItem
            {
                Path = program.Location, Name = program.Name, Location = program.Publisher, Bytes = program.Bytes,
                LastUsedUtc = program.Installed, Kind = DeepCleanKind.Program, Group = Lang.T("Установленные программы", "Installed programs"),
                Note = program.Version, UninstallCommand = program.Uninstall
            }));

        // Ordering by the boolean puts files and leftovers first and programs last, each part
        // sorted by size with the largest first.
        report.Items = items.OrderBy(item => item.Kind == DeepCleanKind.Program).ThenByDescending(item => item.Bytes).ToArray();
        report.TotalBytes = items.Where(item => item.CanDelete).Sum(item => item.Bytes);
        // The scan counts as incomplete only when errors occurred and it found nothing and
        // inspected no file.
        report.Completed = errors.Count == 0 || items.Count > 0 || report.InspectedFiles > 0;
        report.Error = string.Join("; ", errors.Distinct().Take(3));
        _log.Info("Deep Clean: разбор завершён", $"файлов {report.InspectedFiles}, найдено {items.Count}, {FormatBytes(report.TotalBytes)}");
        return report;
    }

    /// <summary>The files under a root; an error while walking ends that root and is reported, not thrown.</summary>
    private static IEnumerable<FileInfo> Enumerate(string root, List<string> errors)
    {
        // As an iterator, this body runs only when the caller starts enumerating. Errors are added
        // to the list during the caller's loop, not at the call.
        IEnumerator<FileInfo> files;
        try
        {
            // Hidden and system files are skipped, and reparse points are neither listed nor
            // followed, so linked folders are not walked twice.
            files = new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
            }).GetEnumerator();
        }
        catch (Exception ex) { errors.Add(ex.Message); yield break; }
        using (files)
        {
            while (true)
            {
                // C# does not allow yield return inside a try that has a catch, so only MoveNext
                // is guarded. An IO or access error there ends this root's walk and is recorded.
                try { if (!files.MoveNext()) yield break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { errors.Add(ex.Message); yield break; }
                yield return files.Current;
            }
        }
    }

    private static IEnumerable<DirectoryInfo> SafeDirectories(string root, List<string> errors)
    {
        try
        {
            // The result is an array, built at once, so errors are caught here. Hidden folders are
            // kept, unlike in Enumerate; only system folders and reparse points are skipped.
            return new DirectoryInfo(root).GetDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint });
        }
        catch (Exception ex) { errors.Add(ex.Message); return []; }
    }

    /// <summary>The later of the last write and, where Windows keeps it, the last access.</summary>
    private static DateTimeOffset LastUsed(FileInfo file, bool lastAccessLive)
    {
        var write = file.LastWriteTimeUtc;
        // When access times are not kept, MinValue makes the write time always win.
        var access = lastAccessLive ? file.LastAccessTimeUtc : DateTime.MinValue;
        // Both times are already UTC, so marking the kind as UTC gives an offset of zero.
        return new DateTimeOffset(DateTime.SpecifyKind(write > access ? write : access, DateTimeKind.Utc));
    }

    private static string FileGroup(string extension)
    {
        foreach (var (extensions, ru, en) in FileGroups)
            if (extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return Lang.T(ru, en);
        return Lang.T("Прочие файлы", "Other files");
    }

    /// <summary>A folder belongs to Windows, to this program, to a known game or to an installed program.</summary>
    private bool Claimed(DirectoryInfo folder, IReadOnlyList<InstalledProgram> programs)
    {
        var name = folder.Name;
        // This name test is the cheapest, so it runs before any path or program comparison.
        if (name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)
            || SystemFolderNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            return true;
        var full = Path.TrimEndingDirectorySeparator(folder.FullName) + Path.DirectorySeparatorChar;
        // A folder that holds, or is, any of this program's own folders or its base directory is
        // always claimed.
        if (new[] { AppPaths.Root, AppPaths.LegacyRoot, AppPaths.ProLegacyRoot, AppContext.BaseDirectory }
            .Any(own => (Path.TrimEndingDirectorySeparator(own) + Path.DirectorySeparatorChar).StartsWith(full, StringComparison.OrdinalIgnoreCase)))
            return true;
        var key = Key(name);
        // A name with no letters or digits cannot be matched, and such a folder is kept.
        if (key.Length == 0) return true;
        // Game names and non-empty folder hints match only when their keys are fully equal.
        if (_games.Entries.Any(game => Key(game.Name) == key || game.FolderHints.Any(hint => hint.Length > 0 && Key(hint) == key)))
            return true;
        // Install paths match in both directions: a program path is this folder or lies inside it,
        // or this folder lies inside a program path.
        return programs.Any(program =>
            program.Paths.Any(path => (path + Path.DirectorySeparatorChar).StartsWith(full, StringComparison.OrdinalIgnoreCase) || full.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            || key.Length >= 4 && (program.NameKey.Contains(key) || program.PublisherKey.Length >= 4 && (key.Contains(program.PublisherKey) || program.PublisherKey.Contains(key))));
    }

    /// <summary>
    /// The key keeps only letters and digits in lower case. For example, "Foo-Bar 2" becomes
    /// "foobar2".
    /// </summary>
    private static string Key(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>Entries of the three Uninstall keys (machine, 32-bit machine, user); null when none could be read.</summary>
    private static IReadOnlyList<InstalledProgram>? ReadInstalledPrograms(List<string> errors)
    {
        const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        var result = new Dictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);
        // The flag is set once any Uninstall key opens, even one with no usable entries. Without
        // it the method returns null rather than an empty list.
        var read = false;
        try
        {
            foreach (var (hive, path) in new[] { (Registry.LocalMachine, uninstall), (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"), (Registry.CurrentUser, uninstall) })
            {
                using var root = hive.OpenSubKey(path);
                if (root is null) continue;
                read = true;
                foreach (var id in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(id);
                    var name = key?.GetValue("DisplayName") as string;
                    var command = key?.GetValue("UninstallString") as string;
                    if (key is null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(command)
                        || key.GetValue("SystemComponent") is int and 1 || key.GetValue("ParentKeyName") is not null) continue;
                    var location = (key.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                    // The uninstaller's folder and the icon's folder (the text before any comma)
                    // serve as extra install paths for Claimed.
                    var uninstaller = Path.GetDirectoryName(SplitCommand(command).File) ?? "";
                    var icon = Path.GetDirectoryName((key.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim('"')) ?? "";
                    // InstallDate must be exactly yyyyMMdd. Anything else leaves MinValue, which
                    // AgeText shows as an unknown date.
                    var installed = DateTimeOffset.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd", null, System.Globalization.DateTimeStyles.AssumeUniversal, out var date) ? date : DateTimeOffset.MinValue;
                    var publisher = key.GetValue("Publisher") as string ?? "";
                    // TryAdd keeps the first entry per display name, ignoring case, so the 64-bit
                    // machine key wins over the 32-bit key, which wins over the user key.
                    // EstimatedSize is multiplied by 1024, reading it as kilobytes.
                    result.TryAdd(name, new InstalledProgram(name.Trim(), publisher, key.GetValue("DisplayVersion") as string ?? "",
                        location.Length > 0 ? location : uninstaller, command, key.GetValue("EstimatedSize") is int size ? size * 1024L : 0, installed,
                        new[] { location, uninstaller, icon }.Where(value => value.Length > 3 && !value.Contains("system32", StringComparison.OrdinalIgnoreCase))
                            .Select(Path.TrimEndingDirectorySeparator).ToArray(),
                        Key(name), Key(publisher)));
                }
            }
        }
        catch (Exception ex) { errors.Add(Lang.T("Список программ не прочитан: ", "The program list could not be read: ") + ex.Message); return null; }
        // Any exception above discards every entry already read and returns null, which also turns
        // off the leftover search.
        return read ? result.Values.OrderByDescending(program => program.Bytes).ToArray() : null;
    }

    /// <summary>NtfsDisableLastAccessUpdate: the low bit set means Windows does not keep access times.</summary>
    private static (bool Live, string Note) ReadLastAccessState()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
            // Only an integer with the low bit clear counts as live: 0 or 2 is live, while 1, 3, a
            // missing value or another type is not.
            if (key?.GetValue("NtfsDisableLastAccessUpdate") is int value && (value & 1) == 0) return (true, "");
        }
        catch
        {
            // Not Windows or no access: the access time cannot be trusted.
        }
        return (false, Lang.T("Windows не обновляет время последнего открытия файлов, поэтому возраст считается по последнему изменению: файл, который только читали, может выглядеть старым.",
            "Windows does not update the last-opened time of files, so age is counted from the last change: a file that was only read may look old."));
    }

    private static IReadOnlyList<string> Folders(params string[] folders)
        => folders.Where(folder => !string.IsNullOrWhiteSpace(folder)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private sealed record InstalledProgram(string Name, string Publisher, string Version, string Location, string Uninstall, long Bytes,
        DateTimeOffset Installed, string[] Paths, string NameKey, string PublisherKey);
}
