using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.Views;

namespace AlveRex;

public partial class App : Application
{
    /// <summary>The program's one hub of services; every screen reaches it through here.</summary>
    public static AppServices Services { get; private set; } = null!;

    /// <summary>
    /// A smoke test (--smoke-test) is a clean start that checks the binary: no automation, no
    /// network and no scans start in it.
    /// </summary>
    public static bool IsSmokeTest { get; private set; }

    public static IValueConverter BoolVisibility { get; } = new BooleanToVisibilityConverter();
    public static IValueConverter BoolVisibilityInverse { get; } = new InverseBoolToVisibilityConverter();

    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = StartupOptions.Parse(e.Args);
        IsSmokeTest = options.SmokeTest;
        // A smoke test never touches the user's data: it runs in a data root of its own.
        if (IsSmokeTest && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(AppPaths.DataRootOverrideEnvironmentVariable)))
            Environment.SetEnvironmentVariable(AppPaths.DataRootOverrideEnvironmentVariable, Path.Combine(Path.GetTempPath(), "AlveRex-smoke-" + Environment.ProcessId));
        if (options.WaitProcessId is { } waitPid) WaitForExit(waitPid);

        if (options.GameFocusTool)
        {
            // The GameFocus tool runs alone, without the service hub and its start-up recovery,
            // so it never touches the sessions of a main instance that is running.
            AppPaths.EnsureCreated();
            var log = new LogService();
            log.Initialize();
            var localization = new LocalizationService();
            localization.SetLanguage(new SettingsService(log).Load().Language);
            SwitchStrings(localization);
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new GameFocusToolWindow(log, localization).Show();
            return;
        }

        // Settings' "Run as administrator": a start without the rights hands over to an elevated copy
        // with its own arguments before anything else starts. The wait for an earlier instance is
        // done, so the copy waits for this one instead (RelaunchElevated adds that).
        var startLog = new LogService();
        var admin = new AdminService(startLog);
        if (!IsSmokeTest && !admin.IsAdministrator && new SettingsService(startLog).Load().RunAsAdministrator)
        {
            static bool IsWait(string arg) => arg.Equals("--wait-pid", StringComparison.OrdinalIgnoreCase);
            var arguments = e.Args.Where((arg, index) => !IsWait(arg) && (index == 0 || !IsWait(e.Args[index - 1])));
            if (admin.RelaunchElevated(string.Join(" ", arguments.Select(arg => arg.Contains(' ') ? $"\"{arg}\"" : arg))))
            {
                Shutdown();
                return;
            }
        }

        Services = new AppServices();
        Services.Initialize();
        SwitchStrings(Services.Localization);
        Services.Localization.LanguageChanged += (_, _) =>
        {
            SwitchStrings(Services.Localization);
            Services.ReloadLocalizedContent();
        };

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        if (options.OpenPage is { } page) main.Navigate(page);

        if (IsSmokeTest)
        {
            Shutdown(await RunSmokeTestAsync(main));
            return;
        }

        if (!Services.State.Settings.TutorialShown) new TutorialWindow { Owner = main }.Show();
        await RunStartupCommandsAsync(options);
        await CheckLicenseAsync(main);
        await Services.RunStartupAutomationAsync();
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(manual: false, main);
        RefreshUpdateMonitor();
    }

    /// <summary>
    /// Queued on the dispatcher, so a view can ask for shutdown from inside its own event handler
    /// and finish that handler first.
    /// </summary>
    public static void RequestApplicationShutdown(int exitCode = 0)
    {
        Current.Dispatcher.BeginInvoke(async () =>
        {
            // Application.Shutdown ignores a window's cancelled close, so Gamecore X stands down first.
            try { await Services.QuiesceGameCoreForShutdownAsync(); }
            catch (Exception exception) { Services.Log.Error("Gamecore X shutdown", exception); }
            Current.Shutdown(exitCode);
        });
    }

    /// <summary>Called after a key is activated on the plans page: the new tier reaches every screen.</summary>
    public void NotifyProActivated() => Services.RefreshAccessState();

    /// <summary>Starts or stops the automatic update check as the settings say.</summary>
    public void RefreshUpdateMonitor()
    {
        _updateTimer.Stop();
        if (IsSmokeTest || !Services.State.Settings.AutoCheckUpdates) return;
        _updateTimer.Start();
        _ = CheckForUpdatesAsync(manual: false, MainWindow);
    }

    /// <summary>Settings' "check now": true when a newer version was found and shown.</summary>
    public Task<bool> CheckForUpdatesNowAsync(Window? owner) => CheckForUpdatesAsync(manual: true, owner);

    private static async Task<bool> CheckForUpdatesAsync(bool manual, Window? owner)
    {
        var update = await Services.CheckForUpdatesAsync();
        // The automatic check stays quiet about a version the user chose to skip; it opens the
        // update window only when automatic downloads are on.
        if (update is null || !manual && (update.Version == Services.State.Settings.IgnoredUpdateVersion || !Services.State.Settings.AutoDownloadUpdates))
            return update is not null;
        new UpdateWindow(update) { Owner = owner }.ShowDialog();
        return true;
    }

    /// <summary>
    /// A stored licence is confirmed with the server at start; one the server no longer accepts is
    /// dropped and the activation window says why.
    /// </summary>
    private static async Task CheckLicenseAsync(Window owner)
    {
        if (!Services.License.IsActivated) return;
        var check = await Services.License.CheckCurrentLicenseOnlineAsync();
        if (check.State != LicenseOnlineState.Invalid) return;
        Services.RefreshAccessState();
        new ActivationWindow(check.Message) { Owner = owner }.ShowDialog();
        Services.RefreshAccessState();
    }

    /// <summary>What an elevated relaunch was asked to do (AdminService.RelaunchElevated callers).</summary>
    private static async Task RunStartupCommandsAsync(StartupOptions options)
    {
        var state = Services.State;
        try
        {
            // Nothing runs on top of an interrupted session's leftovers: recovery finishes first.
            await Services.StartupRecovery;
            if (options.RestoreInitial)
                state.StatusMessage = (await Services.ReturnToZeroPointAsync(CancellationToken.None)).Message;
            if (options.RestoreAllKnown)
                state.StatusMessage = (await Services.RestoreAllKnownMelbeVelChangesAsync()).Message;
            if (options.StartSessionProcessId is { } pid)
                state.StatusMessage = (await Services.StartGameSessionByPidAsync(pid)).Message;
            // The command line passes no Premium check the Extreme page has.
            if (options.StartExtremeProcessId is { } extremePid)
                state.StatusMessage = state.IsPremiumUnlocked
                    ? (await Services.StartExtremeSessionByPidAsync(extremePid)).Message
                    : Lang.T("Экстрим доступен в Premium.", "Extreme is a Premium feature.");
            if (options.StartDpiStrategy is { } strategy)
                state.StatusMessage = (await Services.StartDpiBypassAsync(strategy)).Message;
            if (options.StopDpi && state.DpiBypass.Active)
                state.StatusMessage = (await Services.ToggleDpiBypassAsync()).Message;
            if (options.StartRoute)
                state.StatusMessage = (await Services.RunRouteAsync(GameRouteMode.Relay)).Message;
            if (options.ApplyMaximum)
                state.StatusMessage = (await Services.ApplyMaximumSafeOptimizationAsync()).Message;
        }
        catch (Exception exception)
        {
            Services.Log.Error("Startup command failed", exception);
            state.StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Opens every screen, runs the program's own checks and prints each failure; the exit code
    /// is 0 only when none failed.
    /// </summary>
    private static async Task<int> RunSmokeTestAsync(MainWindow main)
    {
        var checks = new List<(string, Func<Task<IReadOnlyList<string>>>)>
        {
            ("screens", () => Task.FromResult(OpenEveryScreen(main))),
            ("LiveAdaptiveChecks", () => LiveAdaptiveChecks.RunAsync(Services.Log)),
            ("PromptOptimizationChecks", () => Task.FromResult(PromptOptimizationChecks.Run(Services.GameCatalog.Entries))),
            ("ThemeManager.Resources", () => Task.FromResult(ThemeManager.SelfCheckResources(Services.State.Settings.ThemeId))),
        };
        foreach (var (name, check) in SelfChecks)
            checks.Add((name, () => Task.FromResult(check())));
        var failures = await SmokeChecks.RunAsync(checks);
        AttachConsole(-1);
        foreach (var failure in failures) Console.Error.WriteLine(failure);
        Console.Out.WriteLine(failures.Count == 0 ? "smoke test passed" : $"smoke test: {failures.Count} failure(s)");
        return failures.Count == 0 ? 0 : 1;
    }

    private static readonly (string Name, Func<IReadOnlyList<string>> Check)[] SelfChecks =
    [
        ("ThemeManager", ThemeManager.SelfCheck), ("AuroraMotion", AuroraMotion.SelfCheck), ("BulkObservableCollection", BulkObservableCollection<int>.SelfCheck),
        ("CpuTopologyProbe", CpuTopologyProbe.SelfCheck), ("FrametimeGraph", Controls.FrametimeGraph.SelfCheck), ("StretchView", StretchView.SelfCheck),
        ("ProValueService", ProValueService.SelfCheck), ("FortniteConfigService", FortniteConfigService.SelfCheck), ("GameRouteService", GameRouteService.SelfCheck),
        ("GpuClockProbe", GpuClockProbe.SelfCheck), ("LicenseService", LicenseService.SelfCheck), ("GameDiscoveryService", GameDiscoveryService.SelfCheck),
        ("StreamHealthService", StreamHealthService.SelfCheck), ("EternalScoreService", EternalScoreService.SelfCheck), ("BackupService", BackupService.SelfCheck),
        ("MemoryPressureProbe", MemoryPressureProbe.SelfCheck), ("FrameCsvParser", FrameCsvParser.SelfCheck), ("ChronicleService", ChronicleService.SelfCheck),
        ("StreamPipelineRules", StreamPipelineRules.SelfCheck), ("GameFocusService", GameFocusService.SelfCheck), ("StreamBoostService", StreamBoostService.SelfCheck),
        ("StreamBoostService.CoreSplit", StreamBoostService.SelfCheckCoreSplit), ("AppServices.LobbyWait", AppServices.SelfCheckLobbyWait),
        ("StreamEncoderProbe", StreamEncoderProbe.SelfCheck), ("Source2GameStateService", Source2GameStateService.SelfCheck),
        ("StreamPipelineService", StreamPipelineService.SelfCheck), ("InputLagService", InputLagService.SelfCheck), ("DpiBypassService", DpiBypassService.SelfCheck),
    ];

    private static IReadOnlyList<string> OpenEveryScreen(MainWindow main)
    {
        var problems = new List<string>();
        foreach (var key in AlveRex.MainWindow.PageKeys)
        {
            try
            {
                main.PageFor(key).UpdateLayout();
            }
            catch (Exception exception)
            {
                problems.Add($"{key}: {exception.GetType().Name}: {exception.Message}");
            }
        }
        return problems;
    }

    /// <summary>The localized strings of the XAML follow the interface language.</summary>
    private void SwitchStrings(LocalizationService localization)
    {
        var dictionaries = Resources.MergedDictionaries;
        var language = localization.IsEnglish ? "en" : "ru";
        var current = dictionaries.FirstOrDefault(dictionary => dictionary.Source?.OriginalString.StartsWith("Resources/Strings.", StringComparison.Ordinal) == true);
        if (current?.Source?.OriginalString == $"Resources/Strings.{language}.xaml") return;
        if (current is not null) dictionaries.Remove(current);
        dictionaries.Add(new ResourceDictionary { Source = new Uri($"Resources/Strings.{language}.xaml", UriKind.Relative) });
    }

    /// <summary>The update installer starts the new version with the old one's id; it waits for that one to close.</summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.WaitForExit(TimeSpan.FromSeconds(30));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already gone, or not ours to wait on (elevated): go on.
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
