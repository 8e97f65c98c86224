using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlveRex.Core;
using AlveRex.Views;

namespace AlveRex;

/// <summary>
/// The shell: the navigation column, the page host and the timers that keep the live parts of
/// AppServices polled while the program runs.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _sessionTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _latencyTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _promptTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _polling, _latencyPolling, _promptPolling, _closing;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        WindowsBranding.ApplyWindowIcon(this);
        _sessionTimer.Tick += async (_, _) => await PollAsync(() => App.Services.PollGameSessionAsync(), () => _polling, value => _polling = value);
        _latencyTimer.Tick += async (_, _) =>
        {
            // Live latency is measured only while a game is selected or a session runs.
            if (App.Services.State.GameSession.Active || App.Services.State.SelectedGameProcess is not null)
                await PollAsync(() => App.Services.RefreshLiveLatencyAsync(), () => _latencyPolling, value => _latencyPolling = value);
        };
        _promptTimer.Tick += async (_, _) => await PollAsync(App.Services.PollPromptOptimizationAsync, () => _promptPolling, value => _promptPolling = value);
        Loaded += (_, _) =>
        {
            App.Services.Localization.Apply(NavPanel);
            RefreshBackgroundMotion();
            if (App.IsSmokeTest) return;
            _sessionTimer.Start();
            _latencyTimer.Start();
            _promptTimer.Start();
        };
        App.Services.Localization.LanguageChanged += (_, _) => App.Services.Localization.Apply(NavPanel);
        Navigate("home");
    }

    /// <summary>Each screen is made once and kept, so it keeps its state between visits.</summary>
    public void Navigate(string key)
    {
        key = key switch { "latency" => "network", "telegram" => "access", _ => key };
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "basic" => new BasicView(),
                "gamecore" => new GameCoreView(),
                "session" => new SessionView(),
                "proof" => new ProofView(),
                "proopt" => new ProOptimizationView(),
                "extreme" => new ExtremeView(),
                "pro" => new ProHubView(),
                "inputlag" => new InputLagView(),
                "network" => new LatencyView(),
                "zapret" => new ZapretView(),
                "access" => new AccessView(),
                "stream" => new StreamView(),
                "stretch" => new StretchView(),
                "deepclean" => new DeepCleanView(),
                "tools" => new ToolsView(),
                "chronicle" => new ChronicleView(),
                "restore" => new RestoreView(),
                "settings" => new SettingsView(),
                _ => new DashboardView(),
            };
            if (page is DashboardView) key = "home";
            _pages[key] = page;
        }
        PageHost.Content = page;
    }

    /// <summary>The screen of a key, made if it wasn't yet (the smoke test opens every screen through this).</summary>
    public FrameworkElement PageFor(string key)
    {
        Navigate(key);
        return (FrameworkElement)PageHost.Content;
    }

    public static IReadOnlyList<string> PageKeys { get; } =
        ["home", "basic", "session", "gamecore", "extreme", "proof", "proopt", "pro", "inputlag", "network", "zapret", "access", "stream", "stretch", "deepclean", "tools", "chronicle", "restore", "settings"];

    /// <summary>
    /// The aurora behind the pages drifts along AuroraMotion's orbits; with calm background effects
    /// (or in the smoke test) it stands still.
    /// </summary>
    public void RefreshBackgroundMotion()
    {
        var calm = App.IsSmokeTest || App.Services.State.Settings.CalmBackgroundEffects;
        var spots = new[] { AuroraOne, AuroraTwo, AuroraThree };
        for (var index = 0; index < spots.Length; index++)
        {
            var spot = spots[index];
            var drift = AuroraMotion.Drifts[index];
            if (calm)
            {
                spot.RenderTransform = null;
                spot.BeginAnimation(OpacityProperty, null);
                continue;
            }
            var (x, y) = AuroraMotion.Orbit(drift, AuroraMotion.StartPhase(index));
            var move = new System.Windows.Media.TranslateTransform();
            spot.RenderTransform = move;
            move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Frames(x, drift.Seconds));
            move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Frames(y, drift.Seconds));
            spot.BeginAnimation(OpacityProperty, Frames(AuroraMotion.BreathCycle(drift.Breath), drift.BreathSeconds));
        }
    }

    private static DoubleAnimationUsingKeyFrames Frames(double[] values, double seconds)
    {
        var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(seconds) };
        for (var index = 0; index < values.Length; index++)
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(values[index], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds * index / (values.Length - 1)))));
        return animation;
    }

    private static async Task PollAsync(Func<Task> poll, Func<bool> busy, Action<bool> setBusy)
    {
        // A tick that comes while the previous poll still runs is skipped.
        if (busy()) return;
        setBusy(true);
        try { await poll(); }
        catch (Exception exception) { App.Services.Log.Warning("Poll failed", exception.Message); }
        finally { setBusy(false); }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key }) Navigate(key);
    }

    /// <summary>Describe a task in words, get a plan, apply it; the prompt timer polls what it starts.</summary>
    private void Prompt_Click(object sender, RoutedEventArgs e) => new PromptOptimizationWindow { Owner = this }.Show();

    /// <summary>
    /// Closing waits for Gamecore X to stand down (QuiesceGameCoreForShutdownAsync), then closes
    /// for real.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closing || !App.Services.GameCoreNeedsShutdown) return;
        e.Cancel = true;
        _closing = true;
        _sessionTimer.Stop();
        _latencyTimer.Stop();
        _promptTimer.Stop();
        try { await App.Services.QuiesceGameCoreForShutdownAsync(); }
        catch (Exception exception) { App.Services.Log.Error("Gamecore X shutdown", exception); }
        Close();
    }
}
