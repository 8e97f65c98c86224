using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Plugins.Fortnite;
using AlveRex.Services;

namespace AlveRex.Tests;

/// <summary>
/// Game detection and per-game settings: the shipped catalog, the watcher's choice of games to
/// offer, the graphics profiles, the Source 2 config edit, the frame cap verdict, the Fortnite log
/// phases and the mouse polling rate.
/// </summary>
public class GamesTests
{
    /// <summary>
    /// One catalog is loaded once and shared by every test in the class.
    /// </summary>
    private static readonly GameCatalogService Catalog = new(new LogService());

    [Fact]
    public void ShippedCatalogMatchesGamesByExecutableAndFolder()
    {
        Assert.True(Catalog.Entries.Count > 60);
        Assert.Equal(Catalog.Entries.Count, Catalog.Entries.Select(game => game.Id).Distinct().Count());
        Assert.Equal("cs2", Catalog.Match("cs2", "")?.Id);
        // Surrounding spaces and the ".exe" suffix are ignored when matching by executable name.
        Assert.Equal("fortnite", Catalog.Match(" FortniteClient-Win64-Shipping.exe ", "")?.Id);
        // An unknown executable is still matched by its install folder.
        Assert.Equal("dota2", Catalog.Match("unknown", @"D:\SteamLibrary\steamapps\common\dota 2 beta\game\bin\win64\other.exe")?.Id);
        Assert.Null(Catalog.Match("notepad", @"C:\Windows\notepad.exe"));
        // Unreal games with a settings section and the Source 2 games can be tuned; the rest get Windows settings only.
        Assert.All(["fortnite", "cs2", "dota2", "pubg"], id => Assert.True(Catalog.Entries.Single(game => game.Id == id).SupportsAutomaticConfig, id));
        Assert.False(Catalog.Entries.Single(game => game.Id == "cyberpunk2077").SupportsAutomaticConfig);
    }

    /// <summary>
    /// Requests are free Russian text; games named by slang or an inflected form must still
    /// resolve, and a game the catalog does not resolve gives null.
    /// </summary>
    [Theory]
    [InlineData("Высокий пинг в кс2", "cs2")]
    [InlineData("Убери фризы в фортнайт", "fortnite")]
    [InlineData("Стрим в OBS и Cyberpunk", "cyberpunk2077")]
    [InlineData("лагает дота", "dota2")]
    [InlineData("стрим и апекс", "apex")]
    [InlineData("пинг растет в апексе", "apex")]
    [InlineData("убери фризы в minecraft", null)]
    public void RequestsNameCatalogGamesByNameAndAlias(string request, string? gameId)
        => Assert.Equal(gameId, PromptOptimizationPlanner.Parse(request, Catalog.Entries, true).RequestedGameId);

    [Fact]
    public void SavedGameProfileIsFoundAgainAndAnUnreadFileIsNotOverwritten()
    {
        var game = new GameProcessCandidate { GameId = "cs2", ExecutablePath = @"C:\Games\cs2.exe", DisplayName = "CS2" };
        var profiles = new GameProfileService(new LogService());
        profiles.Save(game, new AppSettings());
        Assert.NotNull(profiles.Find(game));

        // Truncated JSON stands for a profile file that cannot be read.
        File.WriteAllText(AppPaths.GameProfilesFile, "[{\"Key\":");
        // Saving over an unreadable file throws rather than replacing it, so the saved profiles
        // are not lost.
        Assert.Throws<IOException>(() => new GameProfileService(new LogService()).Save(game, new AppSettings()));
        Assert.Equal("[{\"Key\":", File.ReadAllText(AppPaths.GameProfilesFile));
        File.Delete(AppPaths.GameProfilesFile);
    }

    [Fact]
    public void WatcherOffersOnlyNewCatalogGamesWithAWindowAndForgetsExitedOnes()
    {
        // By default a candidate is a known game with a visible window that is not minimized.
        GameProcessCandidate Game(int id, bool known = true, bool window = true, bool minimized = false)
            => new() { ProcessId = id, IsKnownGame = known, HasVisibleWindow = window, IsMinimized = minimized };
        // 2 is already handled; 99 belongs to a process that is gone.
        var handled = new HashSet<int> { 2, 99 };
        // Only 1 passes: 2 is handled, 3 unknown, 4 has no window, 5 is minimized.
        var offered = GameWatcherService.NewGames([Game(1), Game(2), Game(3, known: false), Game(4, window: false), Game(5, minimized: true)], handled);
        Assert.Equal([1], offered.Select(game => game.ProcessId));
        // 99 is forgotten because no candidate has it; 2 stays because it still runs; 1 is offered
        // but not marked handled.
        Assert.Equal([2], handled);
    }

    [Fact]
    public void ProfilesFitTheMachineAndMatchThePolicies()
    {
        var fallback = new FortniteProfileCatalog(new LogService()).Load();
        // Without hardware the profiles keep this order and 1920x1080, with competitive
        // recommended.
        Assert.Equal(["maximum-fps", "competitive", "competitive-vrr", "balanced", "quality"], fallback.Select(profile => profile.Id));
        Assert.All(fallback, profile => Assert.Equal(profile.Id, ProfilePolicyService.Resolve(profile).ProfileId));
        Assert.Equal("competitive", Assert.Single(fallback, profile => profile.Recommended).Id);
        Assert.All(fallback, profile => Assert.Equal((1920, 1080), (profile.ResolutionWidth, profile.ResolutionHeight)));

        // A weak GPU with 4 GB VRAM on a 1440p 165 Hz screen.
        var weak = new HardwareProfile { ScreenWidth = 2560, ScreenHeight = 1440, RefreshRate = 165, GpuVramGb = 4, GpuScore = 30 };
        var fitted = new FortniteProfileCatalog(new LogService()).Load(weak).ToDictionary(profile => profile.Id);
        Assert.Equal((2560, 1440), (fitted["quality"].ResolutionWidth, fitted["quality"].ResolutionHeight));
        // competitive-vrr caps 3 below refresh (165 → 162), balanced at refresh and quality at
        // 120.
        Assert.Equal(162, fitted["competitive-vrr"].FrameRateLimit);
        Assert.Equal(165, fitted["balanced"].FrameRateLimit);
        Assert.Equal(120, fitted["quality"].FrameRateLimit);
        // On this GPU textures stay at 1 or below and the recommendation moves from competitive to
        // maximum-fps.
        Assert.All(fitted.Values, profile => Assert.True(profile.TextureQuality <= 1));
        Assert.True(fitted["maximum-fps"].Recommended);
        Assert.False(fitted["competitive"].Recommended);
    }

    [Fact]
    public void Source2ConfigKeepsLayoutNeverRaisesQualityAndAddsMissingKeys()
    {
        // Tabs and CRLF line ends must come through the merge unchanged.
        const string text = "\"video.cfg\"\r\n{\r\n\t\"setting.mat_vsync\"\t\t\"1\"\r\n\t\"setting.videocfg_shadow_quality\"\t\t\"0\"\r\n\t\"setting.videocfg_texture_detail\"\t\t\"2\"\r\n}\r\n";
        var (merged, changes) = Source2ConfigService.Merge(text,
        [
            new("setting.mat_vsync", "0", "vsync"),
            new("setting.videocfg_shadow_quality", "2", "quality", true),
            new("setting.videocfg_texture_detail", "1", "quality", true),
            new("setting.r_low_latency", "1", "latency")
        ]);
        // Shadow quality stays "0": a quality change (fourth argument true) may lower a value but
        // never raise it; the missing key is added before the closing brace.
        Assert.Equal("\"video.cfg\"\r\n{\r\n\t\"setting.mat_vsync\"\t\t\"0\"\r\n\t\"setting.videocfg_shadow_quality\"\t\t\"0\"\r\n\t\"setting.videocfg_texture_detail\"\t\t\"1\"\r\n\t\"setting.r_low_latency\"\t\t\"1\"\r\n}\r\n", merged);
        // Unchanged keys are not reported, and changes keep their input order.
        Assert.Equal(["setting.mat_vsync", "setting.videocfg_texture_detail", "setting.r_low_latency"], changes.Select(change => change.Key));
        Assert.Equal("2", changes[1].From);
    }

    [Fact]
    public void ConfigWildcardPicksTheFolderWhoseFileWasWrittenLast()
    {
        var root = Path.Combine(Path.GetTempPath(), "alverex-wildcard-" + Guid.NewGuid().ToString("N"));
        // 111 wrote its file 5 days ago, 222 one day ago, and 333 has no file (age -1).
        foreach (var (user, age) in new[] { ("111", 5), ("222", 1), ("333", -1) })
        {
            Directory.CreateDirectory(Path.Combine(root, user, "730"));
            if (age < 0) continue;
            var file = Path.Combine(root, user, "730", "cs2_video.txt");
            File.WriteAllText(file, "x");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-age));
        }
        // The newest file wins and a folder without the file is skipped; no match at all gives
        // null.
        Assert.Equal(Path.Combine(root, "222", "730", "cs2_video.txt"), GameOptimizationService.ExpandWildcards(root + "/*/730/cs2_video.txt"));
        Assert.Null(GameOptimizationService.ExpandWildcards(root + "/*/570/video.txt"));
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A steady rate next to a cap counts as capped: vsync at 144, the game's 120 limit, the 165
    /// refresh; 100 has no cap nearby and a cv of 40 is too unsteady.
    /// </summary>
    [Theory]
    [InlineData(143.5, 3, 144, 0, true, FrameCapKind.VSync, 144)]
    [InlineData(119, 4, 144, 120, true, FrameCapKind.GameLimit, 120)]
    [InlineData(165, 2, 165, 0, false, FrameCapKind.Refresh, 165)]
    [InlineData(100, 3, 144, 0, true, FrameCapKind.None, 0)]
    [InlineData(143, 40, 144, 0, true, FrameCapKind.None, 0)]
    public void FrameRateSittingSteadilyOnACapIsCapped(double fps, double cv, int refresh, double limit, bool vSync, FrameCapKind kind, int cap)
        => Assert.Equal(new FrameCapVerdict(kind, cap), FrameCapProbe.Judge(fps, cv, refresh, limit, vSync));

    [Fact]
    public void UnrealLimitsAreReadFromTheGamesSection()
    {
        var file = Path.GetTempFileName();
        // FrameRateLimit appears in two sections and only the named one is read; a missing section
        // gives (0, false).
        File.WriteAllText(file, "[/Script/FortniteGame.FortGameUserSettings]\nFrameRateLimit=144.000000\nbUseVSync=True\n[Other]\nFrameRateLimit=60\n");
        Assert.Equal((144d, true), FrameCapProbe.ReadUnrealLimits(file, "/Script/FortniteGame.FortGameUserSettings"));
        Assert.Equal((0d, false), FrameCapProbe.ReadUnrealLimits(file, "/Script/Missing"));
        File.Delete(file);
    }

    [Fact]
    public void FortniteLogTellsLobbyWarmUpAndLiveMatch()
    {
        var phase = new FortniteMatchStateService.Phase();
        // Null means no phase is known yet, which differs from false.
        Assert.Null(phase.Match);
        phase.Read("[2025.01.01-10.00.00:000][  0]LogInit: Build: ++Fortnite+Release-33.11-CL-12345678");
        // The Frontend map is the lobby, so Match turns false.
        phase.Read("LogLoad: Took 1.2 seconds to LoadMap(/Game/Maps/Frontend)");
        Assert.False(phase.Match);
        // A match map starts a match that is not live until InProgress; the map is lower-cased and
        // the release is the major build number.
        phase.Read("LogLoad: LoadMap: /Game/Athena/Helios/Maps/Helios_Terrain?game=athena");
        Assert.True(phase.Match);
        Assert.False(phase.Live);
        Assert.Equal(("helios_terrain", "33"), (phase.Map, phase.Release));
        phase.Read("LogGameState: Match State Changed from WaitingToStart to InProgress");
        Assert.True(phase.Live);
        // Leaving InProgress for the post-match clears both flags.
        phase.Read("LogGameState: Match State Changed from InProgress to WaitingPostMatch");
        Assert.Equal((false, false), (phase.Match, phase.Live));
    }

    [Fact]
    public void MousePollingRateIsTheMedianReportGap()
    {
        // 1 ms reports with one pause and a few late ones: the pause is dropped, the median holds.
        var arrivals = Enumerable.Range(0, 200).Select(i => i * 1.0).Concat(Enumerable.Range(0, 100).Select(i => 500 + i * 1.0)).Append(603.0).ToArray();
        // 200 gaps of 1 ms, one 301 ms pause and one 4 ms gap: the outliers do not move the 1 ms
        // median, giving 1000 Hz.
        var result = MousePollingProbe.FromArrivals(arrivals);
        Assert.Equal((true, 1000), (result.Measured, result.Hz));
        // Twenty reports 8 ms apart give no measured rate.
        Assert.False(MousePollingProbe.FromArrivals(Enumerable.Range(0, 20).Select(i => i * 8.0).ToArray()).Measured);
    }
}
