/*
 * Finds running processes that look like games and turns each into a GameProcessCandidate with a
 * confidence score. A catalog service built in the constructor supplies known executables and
 * folder hints. A process with no catalog match must have a visible window, sit in a known store
 * folder and hold at least 320 MB. Name lists filter out shell, launcher, overlay and anti-cheat
 * helper processes, and Win32 window calls supply the foreground and minimised state that drives
 * ranking. The background scan keeps one candidate per game id and returns at most 20, while
 * TryCreateCandidate relaxes the evidence rules for a process picked by id.
 */
using System.Diagnostics;
using System.IO;
using AlveRex.Core;
using AlveRex.Models;
using System.Runtime.InteropServices;

namespace AlveRex.Services;

public sealed class GameDiscoveryService
{
    /// <summary>
    /// Backslashes on both sides make a fragment match only whole folder names. Matching ignores
    /// case, and a match is worth 170 points in CalculateConfidence.
    /// </summary>
    private static readonly string[] GamePathHints =
    [
        @"\steamapps\common\", @"\epic games\", @"\riot games\", @"\xboxgames\",
        @"\gog galaxy\games\", @"\ubisoft game launcher\games\", @"\ea games\",
        @"\battle.net\", @"\rockstar games\", @"\wargaming.net\", @"\battlestate games\",
        @"\hoyoverse\"
    ];

    /// <summary>
    /// Compared against Process.ProcessName, which has no ".exe" extension, so entries are bare
    /// names; this application's own names are included.
    /// </summary>
    private static readonly HashSet<string> ExcludedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        // Windows shell and session.
        "explorer", "dwm", "sihost", "searchhost", "startmenuexperiencehost",
        "textinputhost", "applicationframehost", "runtimebroker",
        // Task management, console and build/runtime hosts.
        "taskmgr", "cmd", "conhost", "powershell", "pwsh", "alverex", "alverexpro",
        // Browsers and launchers.
        "discord", "chrome", "msedge", "firefox", "opera", "brave", "steam", "steamwebhelper",
        "epicgameslauncher", "epicwebhelper", "battle.net", "agent", "riotclientservices",
        "riotclientux", "riotclientuxrender", "eadesktop", "eabackgroundservice",
        "upc", "ubisoftconnect", "rockstarservice", "rockstar-games-launcher", "socialclubhelper",
        // Cloud sync and desktop customization.
        "onedrive", "googledrivefs", "dropbox", "wallpaper32", "wallpaper64", "wallpaper_engine",
        // Helpers that must never be mistaken for a game process when fullscreen.
        "eosoverlayrenderer-win64-shipping", "eosoverlayrenderer-win32-shipping",
        "epiconlineservices", "crashreportclient", "crashpad_handler",
        "easyanticheat", "easyanticheat_eos", "beservice", "beservice_x64", "vgc", "vgtray",
        // Gaming services, Game Bar and embedded browser hosts.
        "gamingservices", "gamingservicesnet", "unrealcefsubprocess",
        "cefsharp.browsersubprocess", "webviewhost", "gamebar", "gamebarftserver", "gamebarpresencewriter"
    };

    // Name fragments of launchers, overlays, updaters and other helper processes.
    private static readonly string[] HelperFragments =
    [
        "overlay", "launcher", "updater", "crashreport", "anticheat",
        "webhelper", "cefsubprocess", "online services", "bootstrapper", "patcher",
        "telemetry", "reporter"
    ];

    // Anti-cheat wrappers are suffixed onto the real game process name. Matching a catalog
    // executable with one of these suffixes must produce the helper, not the game.
    private static readonly string[] AntiCheatShimSuffixes =
    [
        "_eac", "_eac_eos", "_eos", "_be", "_battleye", "-eac", "-shipping_eac"
    ];

    private readonly LogService _log;
    private readonly GameCatalogService _catalog;
    /// <summary>
    /// Built lazily on the first AnyCatalogProcessRunning call and reused afterwards; it holds bare
    /// executable names.
    /// </summary>
    private HashSet<string>? _catalogProcessNames;

    /// <summary>
    /// Returns the window the user is working in, or zero when there is none.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Writes the owning process id of a window; the returned thread id is not used here.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Reports whether a window is minimised.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);
    /// <summary>
    /// The catalog is read from disk here, once per discovery service.
    /// </summary>
    public GameDiscoveryService(LogService log) { _log = log; _catalog = new GameCatalogService(log); }

    /// <summary>
    /// Cheap process-list check, no executable paths, no window queries.
    /// Lets the application skip a full candidate scan while no game is running.
    /// </summary>
    public bool AnyCatalogProcessRunning()
    {
        // Extensions are stripped so that the names compare directly with ProcessName.
        _catalogProcessNames ??= new HashSet<string>(_catalog.Entries
            .SelectMany(entry => entry.Executables)
            .Select(executable => Path.GetFileNameWithoutExtension(executable))
            .Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.OrdinalIgnoreCase);

        // An empty catalog cannot rule anything out, so the method answers true and the caller
        // goes on to the full scan.
        if (_catalogProcessNames.Count == 0) return true;

        foreach (var process in Process.GetProcesses())
        {
            // Every Process object returned by GetProcesses is disposed, including the one left by
            // an early return.
            using var _ = process;
            try
            {
                // Reading ProcessName can throw once the process has exited, and such processes
                // are skipped.
                if (_catalogProcessNames.Contains(process.ProcessName)) return true;
            }
            catch { /* Process gone before we could read its name. */ }
        }

        return false;
    }

    /// <summary>
    /// Runs on the thread pool. The token is checked once per process outside the try block, so
    /// cancellation is not swallowed and ends the returned task.
    /// </summary>
    public Task<IReadOnlyList<GameProcessCandidate>> FindRunningCandidatesAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var selfProcessId = Environment.ProcessId;
        // Read once before the loop, so every process is compared with the same foreground window;
        // zero means none was found.
        var foregroundProcessId = ForegroundProcessId();
        var candidates = new List<GameProcessCandidate>();
        foreach (var process in Process.GetProcesses())
        {
            using var _ = process;
            cancellationToken.ThrowIfCancellationRequested();
            // Skips this application and ids 0 to 4, which Windows uses for the idle and system
            // processes.
            if (process.Id == selfProcessId || process.Id <= 4) continue;
            try
            {
                // Match a Steam/Epic/catalog game by name alone. The executable path is queried
                // separately, because Windows withholds the path of an elevated game from a
                // non-elevated process. Never hide such a game merely because its path is protected.
                if (IsExcludedProcess(process.ProcessName)) continue;
                // The path may be null. Matching by process name comes first, so an unreadable
                // path still matches by name, with an empty string left for the folder-hint
                // fallback.
                var path = ProcessPath.Get(process);
                var catalogMatch = _catalog.Match(process.ProcessName, path ?? string.Empty);
                // A path counts only if it is absolute and the file exists; otherwise the process
                // survives only through a catalog match.
                var hasPath = !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && File.Exists(path);
                if (!hasPath && catalogMatch is null) continue;
                // Never treat the operating system's own binaries as an optimizable game.
                if (hasPath && LooksLikeWindowsComponent(path!)) continue;

                var workingSet = process.WorkingSet64;
                var mainWindow = process.MainWindowHandle;
                var visible = mainWindow != nint.Zero;
                var isForeground = visible && process.Id == foregroundProcessId;
                var isMinimized = IsMinimizedWindow(mainWindow);
                var inGameLocation = hasPath && IsGameLocation(path!);

                // Without a catalog match, require evidence of an actual game: a visible window
                // in a game-like folder and meaningful resident memory.
                if (catalogMatch is null && (!visible || !inGameLocation || workingSet < 320L * 1024 * 1024))
                {
                    // For example, an unlisted 250 MB windowed process under \steamapps\common\ is
                    // dropped here. The same process at 400 MB passes and scores 120 + 170 + 40 =
                    // 330 before the foreground and minimised adjustments.
                    continue;
                }
                var confidence = CalculateConfidence(catalogMatch, visible, inGameLocation, workingSet, isForeground, isMinimized);

                // Without a catalog match, hasPath is already known to be true here, so path! is
                // only read when a real path exists.
                var displayName = catalogMatch?.Name ?? TryGetDisplayName(path!, process.ProcessName);
                // The process name was already checked by IsExcludedProcess, but a product name or
                // executable file name can still reveal a launcher or overlay.
                if (LooksLikeHelper(displayName) || LooksLikeHelper(process.ProcessName)
                    || hasPath && LooksLikeHelper(Path.GetFileNameWithoutExtension(path!)))
                {
                    continue;
                }

                // An unlisted process reaches the 500-point likely-game line only with the
                // foreground bonus, since window, folder and memory together give at most 120 +
                // 170 + 110 = 400. Unlisted processes take their id from their folder, so
                // executables sharing a folder merge below.
                var candidate = new GameProcessCandidate
                {
                    ProcessId = process.Id,
                    ProcessName = process.ProcessName,
                    ExecutablePath = hasPath ? path! : string.Empty,
                    DisplayName = displayName,
                    PlatformHint = catalogMatch?.Platform ?? DetectPlatform(path ?? string.Empty),
                    GameId = catalogMatch?.Id ?? BuildUnknownGameId(path ?? string.Empty),
                    AntiCheat = catalogMatch?.AntiCheat ?? "—",
                    OptimizationClass = catalogMatch?.OptimizationClass ?? "balanced",
                    Engine = catalogMatch?.Engine ?? "",
                    WorkingSetBytes = workingSet,
                    IsLikelyGame = catalogMatch is not null || confidence >= 500,
                    IsKnownGame = catalogMatch is not null,
                    HasVisibleWindow = visible,
                    IsForeground = isForeground,
                    IsMinimized = isMinimized,
                    ConfidenceScore = confidence,
                    MatchReason = catalogMatch is null
                        ? "Активное полноэкранное приложение"
                        : (hasPath ? "Каталог игр" : "Каталог игр · путь защищён")
                };
                candidates.Add(candidate);
            }
            catch { /* The process can disappear between enumeration, security checks and path reads. */ }
        }
        // Processes that share a game id, ignoring case, collapse to the foreground,
        // non-minimised, highest-scoring one. The survivors are ordered with foreground first,
        // then non-minimised, then known games ahead of unlisted ones, then by score and memory,
        // and capped at 20.
        var normalized = candidates
            .GroupBy(item => item.GameId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(item => item.IsForeground)
                .ThenBy(item => item.IsMinimized)
                .ThenByDescending(item => item.ConfidenceScore)
                .ThenByDescending(item => item.HasVisibleWindow)
                .ThenByDescending(item => item.WorkingSetBytes)
                .First())
            .OrderByDescending(item => item.IsForeground)
            .ThenBy(item => item.IsMinimized)
            .ThenByDescending(item => item.IsKnownGame)
            .ThenByDescending(item => item.ConfidenceScore)
            .ThenByDescending(item => item.WorkingSetBytes)
            .Take(20)
            .ToList();
        return (IReadOnlyList<GameProcessCandidate>)normalized;
    }, cancellationToken);

    /// <summary>
    /// Builds a candidate for a process the user picked explicitly. Unlike background
    /// discovery it does not require a visible window, a game folder or a memory threshold.
    /// </summary>
    public GameProcessCandidate? TryCreateCandidate(int processId)
    {
        try
        {
            // GetProcessById throws for an exited or unknown id; that and any other failure are
            // logged and return null.
            using var process = Process.GetProcessById(processId);
            var path = ProcessPath.Get(process);
            // Exclusion still applies to an explicit pick, so shell, launcher and helper processes
            // are refused.
            if (IsExcludedProcess(process.ProcessName)) return null;
            // Unlike the background scan, this check does not require an absolute path and does
            // not reject files under the Windows folder.
            var hasPath = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            var catalogMatch = _catalog.Match(process.ProcessName, path ?? string.Empty);
            if (!hasPath && catalogMatch is null) return null;
            var mainWindow = process.MainWindowHandle;
            var visible = mainWindow != nint.Zero;
            var gameLocation = hasPath && IsGameLocation(path!);
            var workingSet = process.WorkingSet64;
            var isForeground = visible && process.Id == ForegroundProcessId();
            var isMinimized = IsMinimizedWindow(mainWindow);
            var confidence = CalculateConfidence(catalogMatch, visible, gameLocation, workingSet, isForeground, isMinimized);
            // IsLikelyGame uses the same 500-point rule as the background scan; only the reason
            // text for unlisted processes differs.
            return new GameProcessCandidate
            {
                ProcessId = process.Id,
                ProcessName = process.ProcessName,
                ExecutablePath = hasPath ? path! : string.Empty,
                DisplayName = catalogMatch?.Name ?? TryGetDisplayName(path ?? string.Empty, process.ProcessName),
                PlatformHint = catalogMatch?.Platform ?? DetectPlatform(path ?? string.Empty),
                GameId = catalogMatch?.Id ?? BuildUnknownGameId(path ?? string.Empty),
                AntiCheat = catalogMatch?.AntiCheat ?? "—",
                OptimizationClass = catalogMatch?.OptimizationClass ?? "balanced",
                Engine = catalogMatch?.Engine ?? "",
                WorkingSetBytes = workingSet,
                IsLikelyGame = catalogMatch is not null || confidence >= 500,
                IsKnownGame = catalogMatch is not null,
                HasVisibleWindow = visible,
                ConfidenceScore = confidence,
                MatchReason = catalogMatch is null
                    ? "Выбранный процесс"
                    // A catalog match stays a known game even when its executable path is protected.
                    : (hasPath ? "Каталог игр" : "Каталог игр · путь защищён"),
                IsForeground = isForeground,
                IsMinimized = isMinimized
            };
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось открыть выбранный игровой процесс", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Worked example: a catalog game with a visible foreground window in a store folder using 1 GB
    /// scores 900 + 120 + 170 + 80 + 700 = 1970. The same game minimised instead of foreground
    /// scores 900 + 120 + 170 + 80 − 600 = 590.
    /// </summary>
    internal static int CalculateConfidence(
        GameCatalogEntry? entry,
        bool visible,
        bool gameLocation,
        long workingSet,
        bool foreground = false,
        bool minimized = false)
    {
        // The 900 base alone is above the 500 likely-game line.
        var score = entry is null ? 0 : 900;
        if (visible) score += 120;
        if (gameLocation) score += 170;
        // The memory tiers are exclusive, so only the highest tier reached (2 GiB, 900 MiB or 320
        // MiB) adds points.
        if (workingSet >= 2048L * 1024 * 1024) score += 110;
        else if (workingSet >= 900L * 1024 * 1024) score += 80;
        else if (workingSet >= 320L * 1024 * 1024) score += 40;
        // A visible foreground window must outrank a larger background title, and a
        // minimised window must fall behind.
        if (foreground) score += 700;
        if (minimized) score -= 600;
        return score;
    }

    /// <summary>
    /// Returns 0 when there is no foreground window or the call fails. In the scan, 0 never equals
    /// a candidate id because ids up to 4 are skipped.
    /// </summary>
    private static int ForegroundProcessId()
    {
        try
        {
            var window = GetForegroundWindow();
            if (window == nint.Zero) return 0;
            GetWindowThreadProcessId(window, out var processId);
            return (int)processId;
        }
        catch { return 0; }
    }

    private static bool IsMinimizedWindow(nint window)
    {
        // A zero handle means there is no main window, and it counts as not minimised.
        try { return window != nint.Zero && IsIconic(window); }
        catch { return false; }
    }

    /// <summary>
    /// A process is excluded on an exact list match, on any helper fragment or on any shim suffix.
    /// </summary>
    private static bool IsExcludedProcess(string processName) =>
        ExcludedProcesses.Contains(processName) || LooksLikeHelper(processName);

    /// <summary>
    /// Fragments match anywhere in the value and suffixes only at its end, both ignoring case. For
    /// example, "SomeGame_BE" ends with "_be" and counts as a helper, while
    /// "VALORANT-Win64-Shipping" matches neither list.
    /// </summary>
    private static bool LooksLikeHelper(string value) =>
        HelperFragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase))
        || AntiCheatShimSuffixes.Any(suffix => value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pure, side-effect free checks over the detection heuristics.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        // Returns one message per failed expectation; an empty list means every sample name was
        // classified as expected.
        var errors = new List<string>();
        // Each of these anti-cheat wrapper names must be caught by a suffix.
        foreach (var name in new[] { "FortniteClient-Win64-Shipping_EAC_EOS", "FortniteClient-Win64-Shipping_EAC", "SomeGame_BE", "SomeGame_BattlEye" })
        {
            if (!LooksLikeHelper(name)) errors.Add("оболочка анти-чита принята за игру: " + name);
        }
        // None of these real game names may hit a fragment or suffix.
        foreach (var name in new[] { "FortniteClient-Win64-Shipping", "cs2", "dota2", "RobloxPlayerBeta", "VALORANT-Win64-Shipping" })
        {
            if (LooksLikeHelper(name)) errors.Add("игра принята за вспомогательный процесс: " + name);
        }

        return errors;
    }

    private static bool IsGameLocation(string path) =>
        GamePathHints.Any(hint => path.Contains(hint, StringComparison.OrdinalIgnoreCase));

    private static bool LooksLikeWindowsComponent(string path)
    {
        // Any path starting with the Windows directory counts as an OS binary, and the check is
        // skipped if that folder cannot be resolved.
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return !string.IsNullOrWhiteSpace(windowsDirectory)
            && path.StartsWith(windowsDirectory, StringComparison.OrdinalIgnoreCase);
    }

    private static string DetectPlatform(string path)
    {
        // Checks run in order and the first fragment found decides. The GOG, Ubisoft and Rockstar
        // fragments are open-ended, so longer folder names also match, and anything else reports
        // PC.
        if (path.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)) return "Steam";
        if (path.Contains(@"\epic games\", StringComparison.OrdinalIgnoreCase)) return "Epic Games";
        if (path.Contains(@"\riot games\", StringComparison.OrdinalIgnoreCase)) return "Riot Games";
        if (path.Contains(@"\xboxgames\", StringComparison.OrdinalIgnoreCase)) return "Xbox";
        if (path.Contains(@"\gog", StringComparison.OrdinalIgnoreCase)) return "GOG";
        if (path.Contains(@"\ubisoft", StringComparison.OrdinalIgnoreCase)) return "Ubisoft";
        if (path.Contains(@"\battle.net\", StringComparison.OrdinalIgnoreCase)) return "Battle.net";
        if (path.Contains(@"\ea games\", StringComparison.OrdinalIgnoreCase)) return "EA";
        if (path.Contains(@"\rockstar", StringComparison.OrdinalIgnoreCase)) return "Rockstar";
        return "PC";
    }

    private static string TryGetDisplayName(string path, string fallback)
    {
        try
        {
            // A blank product name, or one longer than 72 characters, falls back to the process
            // name; so does a file whose version information cannot be read.
            var productName = FileVersionInfo.GetVersionInfo(path).ProductName;
            if (!string.IsNullOrWhiteSpace(productName) && productName.Length <= 72)
                return productName.Trim();
        }
        catch { /* Version resources are optional for candidate discovery. */ }
        return fallback;
    }
    /// <summary>
    /// Upper-casing gives one id per folder regardless of case; for example, C:\Games\Foo\foo.exe
    /// becomes custom:C:\GAMES\FOO.
    /// </summary>
    private static string BuildUnknownGameId(string path) => "custom:" + (Path.GetDirectoryName(path) ?? path).ToUpperInvariant();
}
