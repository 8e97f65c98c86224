using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// What the game settings step changed: the game's config file backup and the original per-game
/// GPU preference. Stored as JSON in the restore point.
/// </summary>
public sealed class GameOptimizationSnapshot
{
    public string GameId { get; set; } = "";
    public Source2ConfigResult? Config { get; set; }
    public string Executable { get; set; } = "";
    public JsonObject? GpuPreference { get; set; }
}

public sealed record GameOptimizationResult(bool Success, bool ChangedSystem, string Message, GameOptimizationSnapshot Snapshot);

/// <summary>
/// Per-game settings work for the catalog game the user selected: finds its executable and
/// settings file, writes the selected profile into that file (Unreal GameUserSettings.ini or the
/// Source 2 video config) and asks Windows for the high-performance GPU for the executable.
/// </summary>
public sealed partial class GameOptimizationService(LogService log, GameCatalogService catalog, RegistryService registry, Source2ConfigService source2)
{
    private const string GpuPreferencePath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private readonly Dictionary<string, string> _executables = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<GameCatalogEntry> Games => catalog.Entries;
    public GameCatalogEntry? SelectedGame { get; set; }

    public GameCatalogEntry? GetGame(string? gameId)
        => Games.FirstOrDefault(game => game.Id.Equals(gameId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The game's settings file, or null when the game has none or it cannot be located yet.</summary>
    public string? ResolveConfigPath(GameCatalogEntry game)
    {
        var template = game.ConfigPath;
        if (string.IsNullOrWhiteSpace(template)) return null;
        if (template.Contains("{steam}"))
        {
            if (SteamFolder() is not { } steam) return null;
            template = template.Replace("{steam}", steam);
        }
        if (template.Contains("{exe}"))
        {
            if (ResolveExecutablePath(game) is not { } exe) return null;
            template = template.Replace("{exe}", Path.GetDirectoryName(exe));
        }
        return ExpandWildcards(Environment.ExpandEnvironmentVariables(template));
    }

    /// <summary>
    /// Replaces each * folder with the matching folder whose remaining path leads to the most
    /// recently written file, e.g. the Steam account that played CS2 last. Null when none does.
    /// </summary>
    internal static string? ExpandWildcards(string path)
    {
        int star = path.IndexOf('*');
        if (star < 0) return Path.GetFullPath(path);
        int start = path.LastIndexOfAny(['\\', '/'], star) + 1;
        int end = path.IndexOfAny(['\\', '/'], star);
        if (end < 0 || start == 0) return null;
        try
        {
            return Directory.GetDirectories(path[..start], path[start..end])
                .Select(folder => ExpandWildcards(folder + path[end..]))
                .OfType<string>()
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// The installed executable: a running copy first, then the Steam libraries and Epic
    /// installs whose folder matches the catalog's folder hints.
    /// </summary>
    public string? ResolveExecutablePath(GameCatalogEntry game)
    {
        if (_executables.TryGetValue(game.Id, out var known) && File.Exists(known)) return known;
        var found = RunningExecutable(game) ?? InstalledExecutable(game);
        if (found is not null) _executables[game.Id] = found;
        return found;
    }

    private static string? RunningExecutable(GameCatalogEntry game)
    {
        foreach (var name in game.Executables)
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
                using (process)
                {
                    try { if (ProcessPath.Get(process) is { Length: > 0 } path && File.Exists(path)) return path; }
                    catch { /* The process exited or its path is protected. */ }
                }
        return null;
    }

    private string? InstalledExecutable(GameCatalogEntry game)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 6, IgnoreInaccessible = true };
        foreach (var root in InstallRoots())
        {
            if (!game.FolderHints.Any(hint => hint.Length > 0 && (root.TrimEnd('\\') + "\\").Contains(hint, StringComparison.OrdinalIgnoreCase))) continue;
            foreach (var name in game.Executables)
            {
                try
                {
                    if (Directory.EnumerateFiles(root, name, options).FirstOrDefault() is { } path) return Path.GetFullPath(path);
                }
                catch (Exception ex) { log.Warning(Lang.T("Папка игры не прочитана", "Game folder could not be read"), ex.Message); }
            }
        }
        return null;
    }

    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPath();

    private IEnumerable<string> InstallRoots()
    {
        var roots = new List<string>();
        if (SteamFolder() is { } steam)
        {
            var libraries = new List<string> { steam };
            try
            {
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    libraries.AddRange(LibraryPath().Matches(File.ReadAllText(vdf)).Select(match => match.Groups["path"].Value.Replace(@"\\", @"\")));
            }
            catch (Exception ex) { log.Warning(Lang.T("Библиотеки Steam не прочитаны", "Steam libraries could not be read"), ex.Message); }
            foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var common = Path.Combine(library, "steamapps", "common");
                try { if (Directory.Exists(common)) roots.AddRange(Directory.GetDirectories(common)); }
                catch { /* A library on a missing drive. */ }
            }
        }
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        try
        {
            if (Directory.Exists(manifests))
                foreach (var file in Directory.GetFiles(manifests, "*.item"))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(file));
                        if (document.RootElement.TryGetProperty("InstallLocation", out var location) && location.GetString() is { Length: > 0 } folder && Directory.Exists(folder))
                            roots.Add(folder);
                    }
                    catch { /* A broken manifest names no install. */ }
                }
        }
        catch (Exception ex) { log.Warning(Lang.T("Манифесты Epic не прочитаны", "Epic manifests could not be read"), ex.Message); }
        return roots;
    }

    private string? SteamFolder()
    {
        var path = registry.ReadCurrentUserString(@"Software\Valve\Steam", "SteamPath");
        try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path); }
        catch { return null; }
    }

    private static bool IsRunning(GameCatalogEntry game)
    {
        foreach (var name in game.Executables)
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
            foreach (var process in processes) process.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the profile into the selected game's settings file (kept in backupFolder first) and
    /// sets the high-performance GPU for its executable. No selected game changes nothing.
    /// </summary>
    public GameOptimizationResult ApplySelectedProfile(OptimizationProfile profile, string backupFolder)
    {
        var game = SelectedGame;
        var snapshot = new GameOptimizationSnapshot { GameId = game?.Id ?? "" };
        if (game is null) return new(true, false, Lang.T("Игра не выбрана.", "No game selected."), snapshot);
        var notes = new List<string>();
        bool success = true, changed = false;

        if (game.SupportsAutomaticConfig)
        {
            var path = ResolveConfigPath(game);
            if (path is null || !File.Exists(path))
            {
                success = false;
                notes.Add(Lang.T("файл настроек не найден — запустите игру один раз", "settings file not found — start the game once"));
            }
            else if (IsRunning(game))
            {
                // The game writes its settings back on exit and would undo the change.
                success = false;
                notes.Add(Lang.T("закройте игру, чтобы изменить её настройки", "close the game to change its settings"));
            }
            else
            {
                try
                {
                    var config = game.SettingsSection.Length > 0
                        ? ApplyUnreal(path, game.SettingsSection, profile, backupFolder)
                        : source2.Apply(path, Source2ConfigService.SettingsFor(game.Id, profile), backupFolder);
                    snapshot.Config = config;
                    changed |= config.Changed;
                    notes.Add(config.Message);
                }
                catch (Exception ex)
                {
                    success = false;
                    notes.Add(Lang.T("настройки игры не изменены: ", "game settings not changed: ") + ex.Message);
                    log.Error(Lang.T("Не удалось записать профиль в настройки игры; выполнен откат", "Could not write the profile to the game settings; rolled back"), ex);
                }
            }
        }

        var executable = ResolveExecutablePath(game);
        if (executable is null)
            notes.Add(Lang.T("исполняемый файл не найден, видеокарта не назначена", "executable not found, GPU not assigned"));
        else
        {
            var gpu = ApplyGpuPreference(executable, snapshot);
            success &= gpu is not null;
            changed |= gpu == true;
            notes.Add(gpu is null
                ? Lang.T("профиль видеокарты не изменён", "GPU preference not changed")
                : Lang.T("производительная видеокарта Windows", "Windows high-performance GPU"));
        }
        return new(success, changed, game.Name + ": " + string.Join(" · ", notes) + ".", snapshot);
    }

    private Source2ConfigResult ApplyUnreal(string path, string section, OptimizationProfile profile, string backupFolder)
    {
        var result = source2.Backup(path, backupFolder);
        var values = new (string Section, string Key, string Value)[]
        {
            (section, "bUseVSync", "False"),
            (section, "FrameRateLimit", profile.FrameRateLimit.ToString("0.000000", CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.ResolutionQuality", profile.ResolutionQuality.ToString("0.000000", CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.ViewDistanceQuality", profile.ViewDistanceQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.AntiAliasingQuality", profile.AntiAliasingQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.ShadowQuality", profile.ShadowQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.GlobalIlluminationQuality", profile.GlobalIlluminationQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.ReflectionQuality", profile.ReflectionQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.PostProcessQuality", profile.PostProcessQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.TextureQuality", profile.TextureQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.EffectsQuality", profile.EffectsQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.FoliageQuality", profile.FoliageQuality.ToString(CultureInfo.InvariantCulture)),
            ("ScalabilityGroups", "sg.ShadingQuality", profile.ShadingQuality.ToString(CultureInfo.InvariantCulture))
        };
        try
        {
            var ini = IniDocument.Load(path);
            var changes = new List<Source2Change>();
            foreach (var (iniSection, key, value) in values)
            {
                var from = ini.Get(iniSection, key) ?? "";
                if (from.Equals(value, StringComparison.OrdinalIgnoreCase)) continue;
                ini.Set(iniSection, key, value);
                changes.Add(new Source2Change(key, from, value, profile.Name));
            }
            result.Changes = changes;
            result.Message = changes.Count > 0
                ? Lang.T($"профиль {profile.Name} записан ({changes.Count} парам.)", $"profile {profile.Name} written ({changes.Count} settings)")
                : Lang.T("настройки игры уже соответствуют профилю", "the game's settings already match the profile");
            if (changes.Count == 0) return result;
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            result.Changed = true;
            ini.Save(path);
            log.Success(Lang.T("Профиль записан в настройки игры", "Profile written to the game settings"), path);
            return result;
        }
        catch
        {
            // A partly written file goes back to the backup before the error is reported.
            if (result.Changed) source2.Restore(result);
            throw;
        }
    }

    /// <summary>True when written, false when already set, null when it could not be set safely.</summary>
    private bool? ApplyGpuPreference(string executable, GameOptimizationSnapshot snapshot)
    {
        var original = registry.CaptureCurrentUserValue(GpuPreferencePath, executable);
        if (original["captured"]?.GetValue<bool>() != true) return null;
        var current = registry.ReadCurrentUserString(GpuPreferencePath, executable);
        if (current?.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase) == true) return false;
        try
        {
            var parts = (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase)).Append("GpuPreference=2");
            registry.SetCurrentUserString(GpuPreferencePath, executable, string.Join(';', parts) + ";");
            snapshot.Executable = executable;
            snapshot.GpuPreference = original;
            return true;
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Профиль видеокарты игры не записан", "The game's GPU preference was not written"), ex.Message);
            try { registry.RestoreCurrentUserValue(original); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Puts back the settings file and the GPU preference. The backup must belong to a catalog
    /// game and name that game's settings file and this exact registry value, so a restore
    /// point cannot point the restore anywhere else.
    /// </summary>
    public (bool Success, string Message) Restore(GameOptimizationSnapshot snapshot)
    {
        var game = GetGame(snapshot.GameId);
        if (game is null && (snapshot.Config is not null || snapshot.GpuPreference is not null))
            return (false, Lang.T("Игра из резервной копии не найдена в каталоге.", "The backup's game is not in the catalog."));
        var messages = new List<string>();
        bool success = true;
        if (snapshot.Config is { Changed: true } config)
        {
            if (!Path.GetFileName(config.Path).Equals(Path.GetFileName(game!.ConfigPath), StringComparison.OrdinalIgnoreCase))
                return (false, Lang.T("Резервная копия настроек игры не прошла проверку.", "The game settings backup failed validation."));
            if (IsRunning(game)) return (false, Lang.T("Закройте игру перед восстановлением её настроек.", "Close the game before restoring its settings."));
            var (restored, message) = source2.Restore(config);
            success &= restored;
            messages.Add(message);
        }
        if (snapshot.GpuPreference is { } gpu)
        {
            if (gpu["path"]?.GetValue<string>() != GpuPreferencePath || gpu["name"]?.GetValue<string>() is not { } name
                || !name.Equals(snapshot.Executable, StringComparison.OrdinalIgnoreCase)
                || !game!.Executables.Any(exe => exe.Equals(Path.GetFileName(name), StringComparison.OrdinalIgnoreCase)))
                return (false, Lang.T("Резервная копия профиля видеокарты не прошла проверку.", "The GPU preference backup failed validation."));
            registry.RestoreCurrentUserValue(gpu);
            messages.Add(Lang.T("Исходный профиль видеокарты игры восстановлен.", "The game's original GPU preference was restored."));
        }
        return (success, messages.Count == 0 ? Lang.T("Изменений для восстановления нет.", "Nothing to restore.") : string.Join(" ", messages));
    }
}
