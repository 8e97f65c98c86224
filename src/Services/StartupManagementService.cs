/*
 * Finds programs that start at sign-in and large running processes, and disables or restores
 * registry Run entries while keeping a recovery journal. StartupAnalyzer reads the per-user and
 * machine Run keys and both Startup folders, flags entries that match known heavy or overlay
 * tokens, and lists the processes that use the most memory. StartupManagementService takes those
 * StartupItem records and captures the registry value as a JSON snapshot. It adds the snapshot to
 * a journal file before deleting the value, and on restore writes the snapshot back and drops it
 * from the journal. Service operations run under one static lock plus an exclusive lock file, and
 * they turn expected failures into a false result with LastError set.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;
using Microsoft.Win32;

namespace AlveRex.Services;

public sealed class StartupAnalyzer(LogService log)
{
    /// <summary>
    /// Matched as case-insensitive substrings of the entry name plus its command, so "Steam" also
    /// flags an entry named "SteamService".
    /// </summary>
    private static readonly string[] KnownHeavyTokens = ["Adobe", "Creative Cloud", "Teams", "Discord", "OneDrive", "Steam", "EpicGamesLauncher", "Battle.net", "Spotify", "Overwolf", "Razer", "Corsair", "Logitech", "NVIDIA App"];
    /// <summary>
    /// Overlay tokens are checked only against process names, never against command lines.
    /// </summary>
    private static readonly string[] KnownOverlayTokens = ["Discord", "Overwolf", "NVIDIA Share", "GameBar", "Xbox", "Steam", "Medal", "OBS"];

    public Task<IReadOnlyList<StartupItem>> AnalyzeStartupAsync() => Task.Run<IReadOnlyList<StartupItem>>(() =>
    {
        var items = new List<StartupItem>();
        ReadRegistry(items, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU Run");
        ReadRegistry(items, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKLM Run");
        ReadStartupFolder(items, Environment.SpecialFolder.Startup, "Startup текущего пользователя");
        ReadStartupFolder(items, Environment.SpecialFolder.CommonStartup, "Startup всех пользователей");
        // Sorting descending on the flag puts heavy candidates first, then orders by name.
        return items.OrderByDescending(item => item.IsHeavyCandidate).ThenBy(item => item.Name).ToList();
    });

    public Task<IReadOnlyList<BackgroundProcessItem>> AnalyzeProcessesAsync() => Task.Run<IReadOnlyList<BackgroundProcessItem>>(() =>
    {
        var list = new List<BackgroundProcessItem>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Working set converted to MiB: 125829120 bytes gives exactly 120 and is kept,
                // while anything below it and this process itself are skipped.
                var memory = process.WorkingSet64 / 1024d / 1024d;
                if (memory < 120 || process.Id == Environment.ProcessId)
                {
                    continue;
                }

                var name = process.ProcessName;
                list.Add(new BackgroundProcessItem(name, Math.Round(memory, 1), process.Id, KnownOverlayTokens.Any(token => name.Contains(token, StringComparison.OrdinalIgnoreCase))));
            }
            catch
            {
                // Процесс мог завершиться или быть защищён. Это не ошибка диагностики.
            }
            finally
            {
                // Runs for skipped and failed processes too, because continue and exceptions
                // inside the try still reach finally.
                process.Dispose();
            }
        }

        // Only the twelve largest of the processes that pass the filter are returned.
        return list.OrderByDescending(item => item.MemoryMb).Take(12).ToList();
    });

    private void ReadRegistry(List<StartupItem> items, RegistryKey root, string path, string source)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            if (key is null)
            {
                return;
            }

            foreach (var name in key.GetValueNames())
            {
                // Environment names stay unexpanded, so the command keeps the text as stored.
                // Disable later requires this command to equal the captured value exactly.
                var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
                // The heavy check covers both the value name and its command line.
                items.Add(new StartupItem(name, value, source, IsHeavy(name + " " + value)));
            }
        }
        catch (Exception ex)
        {
            // A key that cannot be opened or read is logged, and the remaining sources are still
            // collected.
            log.Warning("Не удалось прочитать " + source, ex.Message);
        }
    }

    private static void ReadStartupFolder(List<StartupItem> items, Environment.SpecialFolder folder, string source)
    {
        try
        {
            var path = Environment.GetFolderPath(folder);
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(path))
            {
                // Folder entries get a folder label as Source, which StartupManagementService.Root
                // rejects, so only registry items can be disabled.
                items.Add(new StartupItem(Path.GetFileNameWithoutExtension(file), file, source, IsHeavy(file)));
            }
        }
        catch
        {
            // Папка может быть недоступна без повышения прав.
        }
    }

    private static bool IsHeavy(string value) => KnownHeavyTokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Disables and restores Run registry values and keeps a JSON journal of the captured values so a
/// removed entry can be written back.
/// </summary>
public sealed class StartupManagementService
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Static so that all instances in this process serialize, while the .lock file in Execute also
    /// blocks other processes.
    /// </summary>
    private static readonly object Gate = new();
    private readonly LogService _log;
    private readonly RegistryService _registry;
    private readonly string _journal;
    private readonly string _path;
    private readonly bool _test;
    /// <summary>
    /// Holds the message of the last declined operation and is cleared at the start of every
    /// Execute.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>
    /// The default instance targets the real Run key and allows HKLM entries.
    /// </summary>
    public StartupManagementService(LogService log) : this(log, Path.Combine(AppPaths.Root, "startup-disabled.json"), RunPath, false) { }
    /// <summary>
    /// Test instances can only use HKCU, because Root and ValidateSnapshot both reject HKLM when
    /// _test is set.
    /// </summary>
    internal StartupManagementService(LogService log, string journalPath, string testRegistryPath) : this(log, journalPath, testRegistryPath, true) { }
    private StartupManagementService(LogService log, string journalPath, string path, bool test)
    {
        // The test constructor only accepts a single-level HKCU key under the MelbeVelTest-
        // prefix, e.g. "Software\MelbeVelTest-1"; a deeper path or ".." is rejected.
        if (test && (!path.StartsWith(@"Software\MelbeVelTest-", StringComparison.Ordinal) || path.Contains("..") || path.Count(c => c == '\\') != 1)) throw new ArgumentException("Only an isolated HKCU MelbeVelTest key is allowed.");
        (_log, _registry, _journal, _path, _test) = (log, new RegistryService(log), Path.GetFullPath(journalPath), path, test);
    }

    public IReadOnlyList<StartupItem> ListDisabled()
    {
        var result = new List<StartupItem>();
        // Each snapshot becomes an item whose Source is root plus " Run", the form that Root
        // accepts, so listed items can go straight to Restore. If the journal is invalid, the
        // result stays empty and LastError is set.
        Execute(() => result = ReadJournal().Select(s => new StartupItem(Text(s, "name"), Text(s, "value"), Text(s, "root") + " Run", false)).ToList());
        return result;
    }

    public bool Disable(StartupItem item) => Execute(() =>
    {
        var root = Root(item.Source);
        ValidateName(item.Name);
        // Case-insensitive substring test, so any name containing one of these strings is refused.
        if (new[] { "SecurityHealth", "Windows Defender", "ctfmon", "RtkAudUService" }.Any(n => item.Name.Contains(n, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Protected startup component.");
        var journal = ReadJournal();
        // A fresh capture must still exist and hold exactly the command the caller saw, which
        // guards against acting on a stale list.
        var snapshot = Capture(root, item.Name);
        if (!Exists(snapshot)) throw new InvalidOperationException("Startup entry is no longer present. Refresh the list.");
        ValidateSnapshot(snapshot);
        if (!string.Equals(Text(snapshot, "value"), item.Command, StringComparison.Ordinal)) throw new InvalidOperationException("Startup command changed. Refresh the list.");
        var recorded = journal.SingleOrDefault(s => Same(s, root, item.Name));
        // Disabling again with the same kind and value reuses the existing snapshot, while a
        // different stored value is never overwritten.
        if (recorded is not null && !EqualValue(recorded, snapshot)) throw new InvalidOperationException("An older recovery snapshot already exists.");
        // The journal is written before deletion, so an interruption after this point still leaves
        // a recoverable snapshot.
        if (recorded is null) { journal.Add(snapshot); WriteJournal(journal); }
        // A second capture catches a change between writing the journal and deleting the value.
        if (!EqualValue(snapshot, Capture(root, item.Name))) throw new InvalidOperationException("Startup command changed before removal.");
        if (root == "HKCU") _registry.DeleteCurrentUserValue(_path, item.Name); else _registry.DeleteLocalMachineValue(_path, item.Name);
        // If the value survives deletion the snapshot stays in the journal, and a later Disable
        // finds an equal record and tries again.
        if (Exists(Capture(root, item.Name))) throw new IOException("Startup value could not be removed; recovery snapshot retained.");
    });

    public bool Restore(StartupItem item) => Restore(item.Name, item.Source);
    /// <summary>
    /// If there is no snapshot, nothing happens and the result is still true.
    /// </summary>
    public bool Restore(string name, string source) => Execute(() =>
    {
        ValidateName(name);
        var root = Root(source);
        var journal = ReadJournal();
        var snapshot = journal.SingleOrDefault(s => Same(s, root, name));
        if (snapshot is null) return;
        var existing = Capture(root, name);
        // An existing value equal to the snapshot counts as already restored, so only the journal
        // entry is removed.
        if (Exists(existing) && !EqualValue(snapshot, existing)) throw new InvalidOperationException("A new startup value exists. It will not be overwritten.");
        if (!Exists(existing)) { if (root == "HKCU") _registry.RestoreCurrentUserValue(snapshot); else _registry.RestoreLocalMachineValue(snapshot); }
        // The journal entry is dropped only after a re-read confirms the registry matches the
        // snapshot.
        if (!EqualValue(snapshot, Capture(root, name))) throw new IOException("Startup value restoration was not confirmed.");
        journal.Remove(snapshot);
        WriteJournal(journal);
    });

    public (int Restored, int Failed) RestoreAll()
    {
        var items = ListDisabled();
        // A journal that cannot be read is reported as zero restored and one failure.
        if (LastError.Length > 0) return (0, 1);
        var ok = 0; var failed = 0;
        // Each Restore runs its own Execute, so one failure does not stop the rest.
        foreach (var item in items) if (Restore(item)) ok++; else failed++;
        return (ok, failed);
    }

    /// <summary>
    /// Wraps every operation: it clears LastError, holds the static lock and the lock file, and
    /// maps the listed exception kinds to false plus a warning log. Other exceptions propagate.
    /// </summary>
    private bool Execute(Action action)
    {
        lock (Gate)
        {
            LastError = "";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
                // The lock file is opened with no sharing and held until the action finishes.
                using var _ = new FileStream(_journal + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                action();
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or FormatException or JsonException or System.Security.SecurityException)
            {
                LastError = ex.Message;
                _log.Warning("Startup operation declined", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// "HKCU Run" maps to HKCU and "HKLM Run" to HKLM outside test mode. Every other source,
    /// including the Startup folder labels, throws.
    /// </summary>
    private string Root(string source) => source switch { "HKCU Run" => "HKCU", "HKLM Run" when !_test => "HKLM", _ => throw new InvalidOperationException("Only registry Run entries are editable.") };
    private JsonObject Capture(string root, string name)
    {
        var snapshot = root == "HKCU" ? _registry.CaptureCurrentUserValue(_path, name) : _registry.CaptureLocalMachineValue(_path, name);
        // A capture that did not succeed becomes an IOException rather than being treated as
        // absent.
        if (snapshot["captured"]?.GetValue<bool>() != true) throw new IOException("Registry value could not be captured.");
        return snapshot;
    }
    private static bool Exists(JsonObject s) => s["exists"]?.GetValue<bool>() == true;
    /// <summary>
    /// A missing or null key throws InvalidDataException, which Execute reports as a declined
    /// operation.
    /// </summary>
    private static string Text(JsonObject s, string key) => s[key]?.GetValue<string>() ?? throw new InvalidDataException("Incomplete startup snapshot.");
    private static void ValidateName(string name)
    {
        // Checked before any registry access for both caller input and journal entries.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 16383 || name.Any(char.IsControl) || name.Contains('\\') || name.Contains('/'))
        {
            throw new InvalidDataException("Invalid startup value name.");
        }
    }

    /// <summary>
    /// Applied to fresh captures and to every journal entry. Path must equal _path, so snapshots of
    /// another key are rejected, and only String and ExpandString kinds pass.
    /// </summary>
    private void ValidateSnapshot(JsonObject s)
    {
        var rootValue = Text(s, "root");
        if (rootValue is not ("HKCU" or "HKLM") || (rootValue == "HKLM" && _test)) throw new InvalidDataException("Invalid startup root.");
        if (Text(s, "path") != _path || s["captured"]?.GetValue<bool>() != true || !Exists(s)) throw new InvalidDataException("Invalid startup snapshot path or state.");
        ValidateName(Text(s, "name"));
        if (Text(s, "kind") is not ("String" or "ExpandString")) throw new InvalidDataException("Unsupported startup value kind.");
        // Only proves that the value key is present and is text.
        _ = Text(s, "value");
    }

    /// <summary>
    /// A missing file means an empty journal. Otherwise the file must be
    /// {"version":1,"entries":[...]}, and any bad entry or a duplicate root and name fails the
    /// whole read.
    /// </summary>
    private List<JsonObject> ReadJournal()
    {
        if (!File.Exists(_journal))
        {
            return [];
        }

        var root = JsonNode.Parse(File.ReadAllText(_journal)) as JsonObject ?? throw new InvalidDataException("Invalid startup journal.");
        if (root["version"]?.GetValue<int>() != 1 || root["entries"] is not JsonArray entries)
        {
            throw new InvalidDataException("Unsupported startup journal.");
        }

        var snapshots = new List<JsonObject>();
        foreach (var node in entries)
        {
            var snapshot = node as JsonObject ?? throw new InvalidDataException("Invalid startup journal entry.");
            ValidateSnapshot(snapshot);
            if (snapshots.Any(existing => Same(existing, Text(snapshot, "root"), Text(snapshot, "name")))) throw new InvalidDataException("Duplicate recovery snapshot.");
            snapshots.Add(snapshot);
        }
        return snapshots;
    }

    private void WriteJournal(List<JsonObject> entries)
    {
        // Cloning is needed because a JsonNode can belong to only one parent, and these entries
        // still belong to the array parsed by ReadJournal.
        var root = new JsonObject { ["version"] = 1, ["entries"] = new JsonArray([.. entries.Select(s => (JsonNode)s.DeepClone())]) };
        // The random suffix keeps concurrent or leftover temporary files from colliding.
        var temporary = _journal + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(root.ToJsonString());
                stream.Write(bytes);
                // Flushing to disk before the move keeps a half-written file from replacing the
                // journal.
                stream.Flush(true);
            }
            File.Move(temporary, _journal, true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Root must match exactly, and the name comparison ignores case as registry value names do.
    /// </summary>
    private static bool Same(JsonObject s, string root, string name) => Text(s, "root") == root && string.Equals(Text(s, "name"), name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Equal only when both values exist and their kind and text match ordinally.
    /// </summary>
    private static bool EqualValue(JsonObject a, JsonObject b) => Exists(a) && Exists(b) && Text(a, "kind") == Text(b, "kind") && Text(a, "value") == Text(b, "value");
}
