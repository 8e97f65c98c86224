using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// One game of Data/game-catalog.json: how it is recognised (executable names, install folder
/// hints) and what the session needs to know about it. SearchText holds extra search words such as
/// abbreviations and local names. ConfigPath locates the game's own settings file (environment
/// variables, {steam} for the Steam folder, {exe} for the executable's folder, * for the most
/// recently written matching folder); SettingsSection names the Unreal GameUserSettings section.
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
    public string ConfigPath { get; init; } = "";
    public string SettingsSection { get; init; } = "";
    /// <summary>The game's own settings file can be tuned: an Unreal section or a Source 2 video config.</summary>
    public bool SupportsAutomaticConfig => ConfigPath.Length > 0
        && (SettingsSection.Length > 0 || Engine.Contains("Source 2", StringComparison.OrdinalIgnoreCase));
    public string OptimizationSupportText => SupportsAutomaticConfig
        ? Lang.T("Настройки игры и Windows", "Game and Windows settings")
        : Lang.T("Только настройки Windows и видеокарты", "Windows and graphics settings only");
}
