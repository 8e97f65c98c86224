/*
 * Builds every disk path the app uses, rooted at a folder named by an environment variable when
 * one is set, or else at a per-user folder under LocalApplicationData, plus a few fixed paths
 * outside that root. The get-only properties are computed once when the type initializes, so the
 * variable is read only once per process and changing it later has no effect. EnsureCreated should
 * run before anything writes under Root. It first copies data from older per-user folders when no
 * override is set, then creates the main subfolders. Migration only fills gaps and never replaces
 * a file that already exists.
 */
using System.Globalization;
using System.IO;

namespace AlveRex.Core;

public static class AppPaths
{
    public const string DataRootOverrideEnvironmentVariable = "MELBEVEL_DATA_ROOT";

    /// <summary>
    /// True whenever the variable holds non-whitespace text, including when that text could not be
    /// resolved and the temp fallback was used instead.
    /// </summary>
    public static bool IsUsingIsolatedDataRoot => DataRootOverride is not null;

    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Static initializers run in textual order, so these two fields must stay above Root; declared
    /// below it, they would still be unset when Root is computed.
    /// </summary>
    private static readonly string? DataRootOverride = ResolveDataRootOverride();

    /// <summary>
    /// Every get-only path below is derived from this value as it stood at type initialization.
    /// </summary>
    public static string Root { get; } = DataRootOverride ?? Path.Combine(LocalAppData, AppBrand.AssemblyName);
    /// <summary>
    /// The legacy roots ignore the override and always point under LocalAppData; they are read only
    /// as migration sources.
    /// </summary>
    public static string LegacyRoot { get; } = Path.Combine(LocalAppData, AppBrand.LegacyName);
    public static string ProLegacyRoot { get; } = Path.Combine(LocalAppData, AppBrand.ProLegacyAssemblyName);
    public static string Backups { get; } = Path.Combine(Root, "Backups");
    public static string ToolBackups { get; } = Path.Combine(Root, "ToolBackups");
    public static string InitialState { get; } = Path.Combine(Root, "InitialState");
    public static string InitialStateFile { get; } = Path.Combine(InitialState, "initial-state.json");
    /// <summary>
    /// Expression-bodied, so it is recomputed on each access; it sits outside Root, so an override
    /// does not redirect it.
    /// </summary>
    public static string FortniteConfig => Path.Combine(LocalAppData, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
    /// <summary>OBS Studio's settings folder: its WebSocket config and its logs.</summary>
    public static string ObsStudio => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
    /// <summary>Fortnite's own log of the current launch, outside Root like the config above.</summary>
    public static string FortniteLog => Path.Combine(LocalAppData, "FortniteGame", "Saved", "Logs", "FortniteGame.log");
    public static string Logs { get; } = Path.Combine(Root, "Logs");
    public static string Updates { get; } = Path.Combine(Root, "Updates");
    public static string ThemeArtCache { get; } = Path.Combine(Root, "ThemeArt");
    public static string SettingsFile { get; } = Path.Combine(Root, "settings.json");
    public static string SessionFile { get; } = Path.Combine(Root, "last-session.json");
    public static string ExtremeStateFile { get; } = Path.Combine(Root, "extreme-state.json");
    public static string ProStateFile { get; } = Path.Combine(Root, "pro-state.json");
    public static string LicenseFile { get; } = Path.Combine(Root, "license.json");
    public static string TrialFile { get; } = Path.Combine(Root, "trial.json");
    public static string ClockFile { get; } = Path.Combine(Root, "clock.json");
    public static string LicenseServerPublicKeyFile { get; } = Path.Combine(Root, "license-server-public-key.pem");
    public static string Proof { get; } = Path.Combine(Root, "Proof");
    public static string ProofRunsFile { get; } = Path.Combine(Proof, "proof-runs.json");
    public static string ProofNoiseFile { get; } = Path.Combine(Proof, "proof-noise.json");
    public static string ProofAutomationFile { get; } = Path.Combine(Proof, "proof-automation.json");
    public static string ProofTelemetryQueueFile { get; } = Path.Combine(Proof, "proof-telemetry-queue.json");
    /// <summary>The PresentMon build shipped beside the program, the frame source of every run.</summary>
    public static string PresentMonFile { get; } = Path.Combine(AppContext.BaseDirectory, "Tools", "PresentMon.exe");
    /// <summary>Saved evidence of Verified Profile experiments.</summary>
    public static string VerifiedProfileFile { get; } = Path.Combine(Proof, "verified-profiles.json");
    public static string Chronicle { get; } = Path.Combine(Root, "Chronicle");
    public static string SystemJournalFile { get; } = Path.Combine(Chronicle, "system-journal.json");
    public static string GameProfilesFile { get; } = Path.Combine(Root, "game-profiles.json");
    public static string GameFocusFile { get; } = Path.Combine(Root, "GameFocus", "gamefocus.json");
    public static string Boost { get; } = Path.Combine(Root, "Boost");
    public static string BoostJournalFile { get; } = Path.Combine(Boost, "boost-journal.json");
    public static string BoostHistoryFile { get; } = Path.Combine(Boost, "boost-history.json");
    public static string DiscordStreamingBackup { get; } = Path.Combine(Root, "Discord", "StreamingBackup");
    public static string Connectivity { get; } = Path.Combine(Root, "Connectivity");
    public static string ZapretComponent { get; } = Path.Combine(Connectivity, "Zapret");
    public static string ZapretDownloads { get; } = Path.Combine(Connectivity, "Downloads");
    public static string TelegramProxy { get; } = Path.Combine(Connectivity, "TelegramProxy");
    public static string TelegramProxyData { get; } = Path.Combine(TelegramProxy, "TgWsProxy_data");
    public static string Route { get; } = Path.Combine(Connectivity, "Route");
    public static string RouteConfigFile { get; } = Path.Combine(Route, "MelbeVelRoute.conf");
    public static string RouteJournalFile { get; } = Path.Combine(Route, "route-session.json");
    public static string RouteClientPrivateKeyFile { get; } = Path.Combine(Route, "MelbeVelRoute.client.key");
    public static string RouteClientPublicKeyFile { get; } = Path.Combine(Route, "MelbeVelRoute.client.pub");

    /// <summary>
    /// Only the folders listed here are created; ToolBackups, ThemeArtCache, Chronicle, GameFocus,
    /// the Discord backup and the Connectivity subfolders other than TelegramProxy and Route are
    /// left for their users to create.
    /// </summary>
    public static void EnsureCreated()
    {
        // With an override set, nothing is copied in, so an isolated root starts without any
        // legacy data.
        if (!IsUsingIsolatedDataRoot)
            TryMigratePreviousData();

        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(InitialState);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Updates);
        Directory.CreateDirectory(Proof);
        Directory.CreateDirectory(Boost);
        Directory.CreateDirectory(Connectivity);
        Directory.CreateDirectory(TelegramProxy);
        Directory.CreateDirectory(Route);
    }

    /// <summary>
    /// Resolves the data root override to a full path. A value that cannot be resolved falls back to a
    /// private per-process temp directory.
    /// </summary>
    private static string? ResolveDataRootOverride()
    {
        var value = Environment.GetEnvironmentVariable(DataRootOverrideEnvironmentVariable);
        // Unset, empty or whitespace-only values mean no override.
        if (string.IsNullOrWhiteSpace(value)) return null;

        try
        {
            // The value is trimmed first; a relative value such as " data " resolves against the
            // current working directory.
            return Path.GetFullPath(value.Trim());
        }
        catch
        {
            // Reached when GetFullPath rejects the value. Each process gets its own folder keyed
            // by process id, formatted with the invariant culture so the digits never depend on
            // locale.
            return Path.Combine(Path.GetTempPath(), "AlveRex-Smoke", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void TryMigratePreviousData()
    {
        // Order matters: because copies never overwrite, a file taken from ProLegacyRoot first
        // wins over a same-named file in LegacyRoot. Only the first source contributes
        // license.json.
        TryMigrateFromRoot(ProLegacyRoot, includeLicense: true);
        TryMigrateFromRoot(LegacyRoot, includeLicense: false);
    }

    private static void TryMigrateFromRoot(string sourceRoot, bool includeLicense)
    {
        // Skips a missing source, and a source equal to Root under a case-insensitive comparison,
        // which would mean copying a folder onto itself.
        if (!Directory.Exists(sourceRoot) || string.Equals(sourceRoot, Root, StringComparison.OrdinalIgnoreCase))
            return;

        // An exception partway through keeps the files already copied and skips the rest of this
        // source, but the caller still tries the next source.
        try
        {
            Directory.CreateDirectory(Root);
            CopyFileIfPresent(Path.Combine(sourceRoot, "settings.json"), SettingsFile);
            CopyFileIfPresent(Path.Combine(sourceRoot, "last-session.json"), SessionFile);
            CopyFileIfPresent(Path.Combine(sourceRoot, "pro-state.json"), ProStateFile);
            CopyFileIfPresent(Path.Combine(sourceRoot, "extreme-state.json"), ExtremeStateFile);
            if (includeLicense) CopyFileIfPresent(Path.Combine(sourceRoot, "license.json"), LicenseFile);
            CopyDirectoryIfPresent(Path.Combine(sourceRoot, "Backups"), Backups);
            CopyDirectoryIfPresent(Path.Combine(sourceRoot, "InitialState"), InitialState);
            CopyDirectoryIfPresent(Path.Combine(sourceRoot, "Logs"), Logs);
        }
        catch
        {
            // Миграция настроек не должна мешать запуску и не перетирается при повторном запуске.
        }
    }

    private static void CopyFileIfPresent(string source, string destination)
    {
        // Does nothing when the source is missing, and keeps the current file whenever the
        // destination already exists.
        if (!File.Exists(source) || File.Exists(destination))
            return;

        // Every destination passed here lies inside Root, so it always has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
    }

    private static void CopyDirectoryIfPresent(string source, string destination)
    {
        if (!Directory.Exists(source))
            return;

        Directory.CreateDirectory(destination);
        // Walks all nested files and mirrors each relative path, so source\sub\a.json lands at
        // destination\sub\a.json; empty subfolders are not recreated.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing targets are left alone, so the folders are merged file by file rather than
            // replaced.
            if (!File.Exists(target)) File.Copy(file, target, overwrite: false);
        }
    }
}
