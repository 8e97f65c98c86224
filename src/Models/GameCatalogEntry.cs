namespace AlveRex.Models;

/// <summary>
/// One game of Data/game-catalog.json: how it is recognised (executable names, install folder
/// hints) and what the session needs to know about it. SearchText holds extra search words such as
/// abbreviations and local names.
/// </summary>
public sealed class GameCatalogEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Engine { get; init; } = "";
    public string AntiCheat { get; init; } = "—";
    public string OptimizationClass { get; init; } = "balanced";
    public IReadOnlyList<string> Executables { get; init; } = [];
    public IReadOnlyList<string> FolderHints { get; init; } = [];
    public string SearchText { get; init; } = "";
}
