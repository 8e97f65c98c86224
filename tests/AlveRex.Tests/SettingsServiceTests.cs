using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsComeBackAndABrokenFileGivesTheDefaults()
    {
        // Save writes to the shared AppPaths.SettingsFile, so the round-trip below checks data
        // that went through disk.
        var service = new SettingsService(new LogService());
        var saved = new AppSettings { ThemeId = "arctic-cyan", GameRouteMode = GameRouteMode.Relay, SelectedOptimizationActionIds = ["windows-game-mode"] };
        service.Save(saved);

        var loaded = service.Load();
        Assert.Equal("arctic-cyan", loaded.ThemeId);
        Assert.Equal(GameRouteMode.Relay, loaded.GameRouteMode);
        Assert.Equal(["windows-game-mode"], loaded.SelectedOptimizationActionIds);

        // A truncated JSON document must not throw. Load falls back to a fresh AppSettings, which
        // has Direct routing.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"ThemeId\": ");
        var defaults = service.Load();
        Assert.Equal(new AppSettings().ThemeId, defaults.ThemeId);
        Assert.Equal(GameRouteMode.Direct, defaults.GameRouteMode);
    }
}
