/*
 * Loads game entries once from a JSON file in the application's Data folder and maps running
 * processes to them. The constructor builds a case-insensitive lookup from each non-blank
 * executable name, reduced to a bare file name, to its entry; if two entries share a name, the
 * later one wins. Match tries that lookup first, then falls back to folder hints in catalog order.
 */
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class GameCatalogService
{
    private readonly IReadOnlyList<GameCatalogEntry> _entries;
    private readonly Dictionary<string, GameCatalogEntry> _byExecutable = new(StringComparer.OrdinalIgnoreCase);
    public GameCatalogService(LogService log)
    {
        _entries = LoadEntries(log);
        foreach (var entry in _entries)
            foreach (var executable in entry.Executables.Where(value => !string.IsNullOrWhiteSpace(value)))
                _byExecutable[NormalizeExecutable(executable)] = entry;
    }
    public IReadOnlyList<GameCatalogEntry> Entries => _entries;

    /// <summary>
    /// Engine names listed in the catalog that the recognition profile cannot place, in a
    /// stable sorted order. Useful for the "what should we support next?" question.
    /// </summary>
    public IReadOnlyList<string> EnginesWithoutProfile()
    {
        // Blank names and the generic PC label are skipped, and case variants collapse before
        // sorting.
        return [.. _entries
            .Select(entry => entry.Engine)
            .Where(engine => !string.IsNullOrWhiteSpace(engine)
                && !engine.Equals("PC", StringComparison.OrdinalIgnoreCase)
                && AlveRex.Optimization.GameEngineProfile.Resolve(engine).Threading
                    == AlveRex.Optimization.EngineThreading.Unknown)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(engine => engine, StringComparer.OrdinalIgnoreCase)];
    }

    public GameCatalogEntry? Match(string processName, string executablePath)
    {
        if (_byExecutable.TryGetValue(NormalizeExecutable(processName), out var exact)) return exact;
        foreach (var entry in _entries)
            if (entry.FolderHints.Any(hint => !string.IsNullOrWhiteSpace(hint) && executablePath.Contains(hint, StringComparison.OrdinalIgnoreCase)))
                return entry;
        return null;
    }
    private static IReadOnlyList<GameCatalogEntry> LoadEntries(LogService log)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "game-catalog.json");
        try
        {
            // A missing file, an unreadable file or invalid JSON only logs a warning and leaves
            // the catalog empty.
            if (!File.Exists(path)) { log.Warning("Каталог игр не найден", path); return Array.Empty<GameCatalogEntry>(); }
            var json = File.ReadAllText(path);
            // A JSON null literal yields an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<List<GameCatalogEntry>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch (Exception ex) { log.Warning("Каталог игр не загружен", ex.Message); return Array.Empty<GameCatalogEntry>(); }
    }
    /// <summary>
    /// For example, " C:\Games\Foo.exe " becomes "Foo", so a bare process name and a full path
    /// reach the same key.
    /// </summary>
    private static string NormalizeExecutable(string value) => Path.GetFileNameWithoutExtension(value.Trim());
}
