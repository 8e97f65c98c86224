/*
 * Drives the dashboard screen: it fills the greeting, tier, findings, frametime cardiogram, Smart
 * Core, advice and news panels from the shared application state, and rebuilds all of them through
 * RefreshVisualState after load, scans, optimization runs and automation changes. Buttons either
 * call application services and then refresh, or ask the owning MainWindow to navigate by a string
 * key. The cardiogram prefers this launch's proof runs, falls back to a journal that is loaded
 * lazily and cached in a field, and redraws only when the run ids or the language change. The
 * tools strip sizes its cards to the viewport and scrolls with a per-frame eased animation on
 * CompositionTarget.Rendering, whose start, target and running flag live in shared fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Services;

namespace AlveRex.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Guards the one-time community refresh in UserControl_Loaded. Loaded can fire again when the
    /// control is re-attached, so the visual refresh runs every time but the network call runs
    /// once.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Target of the news button. Empty means no link: the button is hidden and News_Click does
    /// nothing.
    /// </summary>
    private string _newsUrl = "";
    /// <summary>
    /// Horizontal distance of one card plus its gap. 200 is used until UpdateToolCardWidths has
    /// measured the viewport.
    /// </summary>
    private double _toolCardStep = 200;
    /// <summary>
    /// Offset where the current eased scroll began. It is reset on each scroll request, so an
    /// animation in flight continues from wherever it currently is.
    /// </summary>
    private double _scrollStart;
    /// <summary>
    /// Destination offset, clamped to [0, ScrollableWidth]. Clicks during an animation add to this
    /// value rather than to the current offset.
    /// </summary>
    private double _scrollTarget;
    /// <summary>
    /// UTC time of the last ScrollToolsBy call. SmoothScroll_Rendering measures animation progress
    /// from it.
    /// </summary>
    private DateTime _scrollStarted;
    /// <summary>
    /// True while SmoothScroll_Rendering is subscribed to CompositionTarget.Rendering; it prevents
    /// a second subscription.
    /// </summary>
    private bool _scrollAnimating;
    /// <summary>
    /// Score seen at the last refresh after a completed scan. It is null until then, so the very
    /// first score shown plays no particle burst.
    /// </summary>
    private int? _lastScore;
    /// <summary>
    /// Run ids and language last drawn on the cardiogram. Empty forces the next draw.
    /// </summary>
    private string _cardiogramKey = "";

    /// <summary>The one place a player's runs live, loaded once per window open rather than once per
    /// frame of the cardiogram.</summary>
    private IReadOnlyList<ProofRun>? _proofJournal;

    public DashboardView()
    {
        InitializeComponent();
        // Markup bindings resolve against the shared state object, so every instance of this view
        // reads the same state.
        DataContext = App.Services.State;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Refresh and localization run on every Load, so a dashboard shown again picks up changes
        // made on other screens.
        RefreshVisualState();
        App.Services.Localization.Apply(this);
        UpdateToolCardWidths();
        if (_loaded || App.IsSmokeTest) return;
        _loaded = true;
        // Community data is fetched once per control and skipped in smoke tests. The screen is
        // refreshed again afterwards because the user count and the news come from that data.
        await App.Services.RefreshCommunityAsync();
        RefreshVisualState();
        App.Services.Localization.Apply(this);
    }

    /// <summary>
    /// Rebuilds every text, colour and visibility on the dashboard from the current state. It is
    /// public so other code can ask for a repaint after changing state.
    /// </summary>
    public void RefreshVisualState()
    {
        var state = App.Services.State;
        bool english = App.Services.Localization.IsEnglish;

        GreetingText.Text = english ? $"Welcome, {Environment.UserName}!" : $"Привет, {Environment.UserName}!";
        VersionText.Text = english ? $"Version {AppBrand.Version}" : $"Версия {AppBrand.Version}";
        TierBadgeText.Text = state.AccessTierText;
        RefreshFindings(state, english);
        RefreshCardiogram(english);
        // A count of zero or less shows a dash instead of "0 users".
        UsersText.Text = state.Community.ActivatedUsers > 0
            ? english ? $"{state.Community.ActivatedUsers:N0} users" : $"{state.Community.ActivatedUsers:N0} польз."
            : "—";
        // Before any scan the gauge animates to 0 rather than to a stale total.
        OptimizationOutline.AnimateTo(state.ScanCompleted ? state.EternalScore.Total : 0);
        // Plays a burst only when the score rose since the previous completed refresh. For
        // example, 70 then 78 plays it; 78 then 78, or 78 then 75, does not. _lastScore is updated
        // only after this comparison.
        if (state.ScanCompleted && _lastScore is { } before && state.EternalScore.Total > before)
        {
            ScoreParticles.PlayBurst();
        }
        if (state.ScanCompleted)
        {
            _lastScore = state.EternalScore.Total;
        }
        ProStatusText.Text = state.AccessTier switch
        {
            AccessTier.Plus => english ? "Plus active" : "Plus активно",
            AccessTier.Premium => english ? "Premium active" : "Premium активно",
            _ => english ? "Free" : "Бесплатно"
        };
        // Free users see a call to choose a plan; paid tiers see their tier name.
        ProButton.Content = state.AccessTier == AccessTier.Free
            ? english ? "Choose plan" : "Выбрать тариф"
            : state.AccessTierText;
        HeroTitle.Text = english ? "Smart optimization" : "Умная оптимизация";
        HeroButtonText.Text = english ? "Smart optimization" : "Умная оптимизация";
        HeroMaximumButtonText.Text = english ? "MAXIMUM" : "МАКСИМУМ";
        HeroMaximumButton.ToolTip = english
            ? "Applies every suitable safe action. Game actions start with the game session."
            : "Применяет все подходящие безопасные действия. Игровые настройки включатся при запуске игры.";
        // Three-way choice: the Premium text first, then the Plus text, then the free text.
        HeroSubtitle.Text = state.IsPremiumUnlocked
            ? english
                ? "Smart Core prepares a plan for this PC. Proof Engine checks changes when a comparable in-game capture is available."
                : "Smart Core готовит план под этот ПК. Proof Engine проверяет изменения, когда доступен сопоставимый игровой замер."
            : state.HasPlusAccess
                ? english
                    ? "Plus unlocks manual game profiles and input latency tools."
                    : "Plus открывает ручные игровые профили и инструменты задержки ввода."
                : english
            ? "Smart Core picks what fits this PC. Plus unlocks manual game settings; Premium adds automation and Deep Tuning."
            : "Smart Core подбирает то, что подходит этому ПК. Plus открывает ручные игровые настройки, Premium — автоматику и Deep Tuning.";
        // Automation is usable only with Premium. Otherwise the buy button appears and the badge
        // is dimmed to 0.55.
        AutomationToggle.IsEnabled = state.IsPremiumUnlocked;
        AutomationBuyButton.Visibility = state.IsPremiumUnlocked ? Visibility.Collapsed : Visibility.Visible;
        AutomationProBadge.Opacity = state.IsPremiumUnlocked ? 1 : 0.55;
        state.RefreshAutomationState();
        RefreshSmartCore(english);

        // Lookup order: the community item with this version as its id, then the first built-in fallback item,
        // then any community item. If all are empty the previous news stays on screen.
        var newsItem = state.Community.News.FirstOrDefault(item =>
                           string.Equals(item.Id, AppBrand.Version, StringComparison.OrdinalIgnoreCase))
                       ?? CommunityOverview.Fallback.News.FirstOrDefault()
                       ?? state.Community.News.FirstOrDefault();
        if (newsItem is not null)
        {
            NewsMetaText.Text = $"{newsItem.Date} · {newsItem.Tag}";
            NewsTitleText.Text = newsItem.GetTitle(english);
            NewsBodyText.Text = newsItem.GetBody(english);
            // A null Url is stored as empty, so the visibility test below and News_Click agree on
            // "no link".
            _newsUrl = newsItem.Url ?? "";
            NewsButton.Visibility = string.IsNullOrWhiteSpace(_newsUrl) ? Visibility.Collapsed : Visibility.Visible;
        }

        // The advisor runs even before a scan, because its accent colour tints the focus text in
        // both cases.
        var profileAdvice = App.Services.ProfileAdvisor.Recommend(state.Hardware, state.CurrentMetrics);
        AdviceFocusText.Text = state.ScanCompleted
            ? $"{profileAdvice.FocusText} · {profileAdvice.PresetText}"
            : english ? "Awaiting analysis" : "Ожидает анализа";
        AdviceFocusText.Foreground = (Brush)new BrushConverter().ConvertFromString(profileAdvice.AccentHex)!;
        AdviceTitleText.Text = state.ScanCompleted ? profileAdvice.Title : "";
        // Before a scan the tip comes from BuildTip and the action list is cleared. After a scan
        // the advisor's reason, actions and button appear.
        TipText.Text = state.ScanCompleted ? profileAdvice.Reason : BuildTip(english);
        AdviceActions.ItemsSource = state.ScanCompleted ? profileAdvice.Actions : null;
        AdviceButton.Visibility = state.ScanCompleted ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing when the view is hosted outside a MainWindow.
    /// </summary>
    private void Cardiogram_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.Navigate("proof");
    }

    // The cardiogram shows the player's MOST RECENT genuine runs — from the current window, or the
    // persisted journal when this launch's baseline was interrupted (an emergency Off, a crash), so the
    // very run that was cut short is the one a returning player sees recovering.
    private (ProofRun? before, ProofRun? after) CardiogramRuns()
    {
        var state = App.Services.State;

        // This launch's adjacent drawable pair first — nothing this window measured participates in the
        // journal lookup below, so "never dilute a measurement that began here" holds structurally.
        if (state.ProofBaseline?.Trace is { HasData: true } || state.ProofAfter?.Trace is { HasData: true })
        {
            // Clearing the cache means the next fallback reloads the journal, so runs saved during
            // this window are included.
            _proofJournal = null;
            // Both are returned even if only one has a trace; RefreshCardiogram draws whichever
            // has data.
            return (state.ProofBaseline, state.ProofAfter);
        }

        // Otherwise: the player's most recent ADJACENT drawable pair. Not the two newest distinct traced
        // runs — in front of a latest, metric-only run that would mix an older before with a different
        // method's after.
        _proofJournal ??= App.Services.ProofStorage.Load();
        // Pair selection is delegated to the storage service. Either element can be null, and then
        // that series is simply not drawn.
        return ProofStorageService.LatestDrawablePair(_proofJournal);
    }

    private void RefreshCardiogram(bool english)
    {
        var (before, after) = CardiogramRuns();
        var series = new List<FrametimeSeries>();
        // Fallback stroke colour, used when the theme has no Color.Stroke resource of type Color.
        Color beforeColor = System.Windows.Media.Color.FromRgb(165, 141, 255);
        if (TryFindResource("Color.Stroke") is Color swatch) beforeColor = swatch;
        // The after-series colour is the comparison verdict's accent. Noise is looked up by the
        // after run's executable, then the before run's, then an empty name. Compare is called
        // even when one or both runs are null.
        Color afterColor = (Color)ColorConverter.ConvertFromString(
            ProofEngineService.Compare(before, after, App.Services.ProofStorage.NoiseFor(after?.GameExecutable ?? before?.GameExecutable ?? "", App.Services.ProofMethodologyForSettings())).VerdictAccentHex);

        // Only traces that have data become series, added in before-then-after order.
        if (before?.Trace is { HasData: true } oldTrace)
            series.Add(new FrametimeSeries(english ? "Before" : "До", oldTrace.TypicalMs, oldTrace.WorstMs, oldTrace.SpikeThresholdMs, beforeColor));
        if (after?.Trace is { HasData: true } newTrace)
            series.Add(new FrametimeSeries(english ? "After" : "После", newTrace.TypicalMs, newTrace.WorstMs, newTrace.SpikeThresholdMs, afterColor));

        // With nothing drawable the card is hidden and the key is cleared, so data that arrives
        // later is drawn.
        if (series.Count == 0)
        {
            CardiogramCard.Visibility = Visibility.Collapsed;
            Cardiogram.Series = null;
            _cardiogramKey = "";
            return;
        }

        // A running game's frametime trace gains a sample every second. Only redraw when what the player
        // can see changes — the set of runs, the language.
        string key = $"{before?.Id}|{after?.Id}|{english}";
        if (key == _cardiogramKey) return;
        _cardiogramKey = key;

        CardiogramCard.Visibility = Visibility.Visible;
        CardiogramTitle.Text = english ? "PC cardiogram" : "Кардиограмма ПК";
        CardiogramLinkText.Text = english ? "Break it down" : "Разобрать";
        // Both ECGs share one window, so the comparison is between the same moments of each run.
        Cardiogram.Seconds = Math.Max(before?.Trace?.TotalSeconds ?? 0, after?.Trace?.TotalSeconds ?? 0);
        Cardiogram.Series = series;

        // The caption describes the after run when present. before! holds because a non-empty
        // series list means at least one run exists.
        var playable = after ?? before!;
        string game = string.IsNullOrWhiteSpace(playable.GameName) ? "—" : playable.GameName;
        // Two series mean both runs had traces, so both are non-null for the spike counts.
        CardiogramText.Text = series.Count == 2
            ? english
                ? $"{game}, {playable.TakenText}. Two runs on one scale; stutters {before!.Metrics.SpikeCount} → {after!.Metrics.SpikeCount}."
                : $"{game}, {playable.TakenText}. Два замера на одной шкале, фризов {before!.Metrics.SpikeCount} → {after!.Metrics.SpikeCount}."
            : english
                ? $"{game}, {playable.TakenText}. One run so far — {playable.Metrics.SpikeCount} stutters over {playable.Metrics.MeasuredSeconds:0} s."
                : $"{game}, {playable.TakenText}. Пока один замер: {playable.Metrics.SpikeCount} фризов за {playable.Metrics.MeasuredSeconds:0} с.";
    }

    /// <summary>
    /// Fills the bottleneck, plan and verdict parts of the Smart Core card; it is called from
    /// RefreshVisualState.
    /// </summary>
    private void RefreshSmartCore(bool english)
    {
        var state = App.Services.State;
        SmartDetailsText.Text = english ? "Details" : "Подробнее";
        var report = state.Bottleneck;
        BottleneckDot.Background = (Brush)new BrushConverter().ConvertFromString(report.AccentHex)!;
        BottleneckTitleText.Text = report.Title;
        BottleneckSourceText.Text = report.SourceText;
        BottleneckExplanationText.Text = report.Explanation;
        // Before the first scan there is no plan yet: say what will happen instead of describing an
        // optimization that has not happened, and hide the now-useless detail view.
        if (!state.HasSmartPlan)
        {
            SmartIncludedText.Text = english
                ? "Run the scan and Smart Core will build a plan for this PC."
                : "Запустите анализ — Smart Core подберёт план под этот ПК.";
            SmartSkippedText.Text = "";
            SmartProvenText.Text = "";
            SmartDetailsButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SmartIncludedText.Text = state.SmartHeadlineText;
            SmartSkippedText.Text = state.SmartSkippedText;
            SmartProvenText.Text = state.SmartProvenText;
            SmartDetailsButton.Visibility = Visibility.Visible;
        }

        // Proof on the Home screen: the player earns the result exactly where it was promised, without
        // having to navigate anywhere first. The readout stays whatever it was — this is an addition, and
        // a player who has not tested yet sees no extra card at all.
        var verdict = state.SmartVerdict;
        // An Unknown (unmeasured) verdict hides the panel and skips the frame-rate line entirely.
        if (verdict.Verdict == ProofVerdict.Unknown)
        {
            SmartVerdictPanel.Visibility = Visibility.Collapsed;
            return;
        }
        SmartVerdictPanel.Visibility = Visibility.Visible;
        SmartVerdictTitle.Text = verdict.Title;
        SmartVerdictTitle.Foreground = (Brush)new BrushConverter().ConvertFromString(verdict.AccentHex)!;
        // The newest comparison's headline frame rates, so the player sees the number and not just a label.
        // Only when both runs carry a measurement; a metric-only comparison keeps the headline alone.
        var cmpBefore = state.ProofComparison.Baseline?.Metrics;
        var cmpAfter = state.ProofComparison.After?.Metrics;
        string fpsLine = cmpBefore != null && cmpAfter != null
            ? english
                ? $"{cmpBefore.AverageFps:0.0} → {cmpAfter.AverageFps:0.0} FPS · 1% Low {cmpBefore.OnePercentLowFps:0.0} → {cmpAfter.OnePercentLowFps:0.0}"
                : $"{cmpBefore.AverageFps:0.0} → {cmpAfter.AverageFps:0.0} FPS · 1% Low {cmpBefore.OnePercentLowFps:0.0} → {cmpAfter.OnePercentLowFps:0.0}"
            : "";
        // When present, the frame-rate line sits on its own line above the verdict summary.
        SmartVerdictSummary.Text = string.IsNullOrEmpty(fpsLine) ? verdict.Summary : $"{fpsLine}\n{verdict.Summary}";
    }

    private void RefreshFindings(AppState state, bool english)
    {
        FindingsTitle.Text = english ? "Found on your PC" : "Нашли на вашем компьютере";
        MeasureMouseText.Text = english ? "CHECK THE MOUSE" : "ПРОВЕРИТЬ МЫШЬ";
        // Findings combine the score, the current headroom probe and the cached mouse result; the
        // list is rebuilt on every refresh.
        var findings = FindingsService.Collect(state.EternalScore, HeadroomProbe.Current, _mouse);
        FindingsList.ItemsSource = findings;
        // The whole block steps back when there is nothing to say about the machine AND the mouse is not
        // yet measured — an absent section beats an empty header announcing nothing.
        FindingsCard.Visibility = findings.Count > 0 || !_mouse.Measured ? Visibility.Visible : Visibility.Collapsed;
        // Three notes: findings exist; nothing found with the mouse already measured; or nothing
        // found yet with the mouse unmeasured, which invites the check.
        FindingsNote.Text = findings.Count > 0
            ? english
                ? "Each line rests on a value read from this machine, not on a guess from its model name."
                : "Каждая строка держится на прочитанном с этой машины значении, а не на догадке по названию железа."
            : _mouse.Measured
                ? english
                    ? "Nothing found: memory, power plan and mouse are all in order on this machine."
                    : "Ничего не нашли: память, схема питания и мышь на этой машине в порядке."
                : english
                    ? "Check the mouse — it takes four seconds and needs no game. Polling rate is the one part of input delay people usually do not know about."
                    : "Проверьте мышь — это четыре секунды и не нужна игра. Частота опроса — то звено задержки, о котором обычно не знают.";
        // The measure button shows only until a successful measurement is cached.
        MeasureMouseButton.Visibility = _mouse.Measured ? Visibility.Collapsed : Visibility.Visible;
    }

    // Cached between opens: a mouse does not change its own polling rate, and re-measuring on every
    // visit would make the dashboard wait four seconds for an answer it already has.
    private static MousePollingResult _mouse = MousePollingResult.NotMeasured;
    /// <summary>
    /// Probe duration. The on-screen texts promise four seconds, so they must change together with
    /// this value.
    /// </summary>
    private static readonly TimeSpan MouseMeasureTime = TimeSpan.FromSeconds(4);

    private async void MeasureMouse_Click(object sender, RoutedEventArgs e)
    {
        bool english = App.Services.Localization.IsEnglish;
        // The window handle is passed to the probe, or zero when the view is not in a window.
        nint ownWindow = Window.GetWindow(this) is { } window
            ? new WindowInteropHelper(window).Handle
            : nint.Zero;

        // Disabling the button prevents overlapping measurements. The finally block re-enables it
        // even if the probe throws; the exception still leaves the handler.
        MeasureMouseButton.IsEnabled = false;
        FindingsNote.Text = english
            ? "Move the mouse over this window — small circles are enough."
            : "Водите мышью по этому окну — достаточно небольших кругов.";
        try
        {
            // The cached value is overwritten even by an unsuccessful result.
            _mouse = await MousePollingProbe.MeasureAsync(ownWindow, MouseMeasureTime);
        }
        finally
        {
            MeasureMouseButton.IsEnabled = true;
        }

        // On failure the note asks the player to retry and the findings are not rebuilt; the
        // button stays visible because Measured is false.
        if (!_mouse.Measured)
        {
            FindingsNote.Text = english
                ? "Not enough reports arrived. Press again and keep the mouse moving over this window the whole time."
                : "Сообщений пришло слишком мало. Нажмите ещё раз и не останавливайте мышь всё это время.";
            return;
        }

        // Re-render with the measurement: the mouse card either appears or steps back into the trail.
        RefreshFindings(App.Services.State, english);
    }

    private void SmartDetails_Click(object sender, RoutedEventArgs e)
    {
        // Modal: the dashboard is blocked until the details window closes.
        new SmartCoreDetailsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Advice_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.Navigate("proopt");
    }

    /// <summary>
    /// Checks run in order and the first match wins: no scan, then 220 or more background
    /// processes, then jitter above 12 ms or queue delay above 20 ms. For example, 230 processes
    /// with 15 ms jitter gives the background-process tip.
    /// </summary>
    private string BuildTip(bool english)
    {
        var state = App.Services.State;
        if (!state.ScanCompleted)
        {
            return english
                ? "Run a quick scan to get a short recommendation for this PC."
                : "Запустите быструю проверку — MelbeVel даст короткую рекомендацию именно для этого ПК.";
        }
        if (state.CurrentMetrics.BackgroundProcessCount >= 220)
        {
            return english
                ? "Many background processes are active. Game Focus can reduce their impact without closing your apps."
                : "Запущено много фоновых процессов. Game Focus может снизить их влияние, не закрывая ваши программы.";
        }
        if (state.LiveLatency.Available && (state.LiveLatency.JitterMs > 12 || state.LiveLatency.QueueDelayMs > 20))
        {
            return english
                ? "Network jitter is elevated. Open Network Lab before changing Windows network settings."
                : "Есть заметные скачки сети. Сначала откройте Network Lab, а уже потом меняйте сетевые параметры Windows.";
        }
        return english
            ? "The PC looks stable. Use the free baseline first; choose Plus for manual game settings or Premium for deeper controls."
            : "Система выглядит стабильно. Начните с бесплатной основы; Plus даёт ручные игровые настройки, Premium — более глубокое управление.";
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // After the scan, access state is re-announced before the repaint so tier-dependent
        // bindings update too.
        await App.Services.ScanAsync();
        App.Services.State.NotifyAccessState();
        RefreshVisualState();
    }

    private async void OptimizeNow_Click(object sender, RoutedEventArgs e)
    {
        // Plus access gets the smart optimization and others get the free set. Any failures are
        // reported in a warning box after the repaint.
        var result = App.Services.State.HasPlusAccess
            ? await App.Services.ApplySmartOptimizationAsync()
            : await App.Services.ApplyFreeOptimizationAsync();
        App.Services.State.NotifyAccessState();
        RefreshVisualState();
        if (result.FailedCount > 0)
        {
            MessageBox.Show(result.Message, "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void MaximumOptimize_Click(object sender, RoutedEventArgs e)
    {
        // Without Plus the player is sent to the plan page instead.
        if (!App.Services.State.HasPlusAccess)
        {
            (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
            return;
        }
        if (!App.Services.Admin.IsAdministrator)
        {
            // Without admin rights the app relaunches elevated with a flag and shuts down only if
            // the relaunch reported success; otherwise nothing further happens here.
            if (App.Services.Admin.RelaunchElevated("--apply-maximum")) App.RequestApplicationShutdown();
            return;
        }

        var result = await App.Services.ApplyMaximumSafeOptimizationAsync();
        App.Services.State.NotifyAccessState();
        RefreshVisualState();
        if (result.FailedCount > 0) MessageBox.Show(result.Message, "melbevel's optimizer",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void FullAutomation_Click(object sender, RoutedEventArgs e)
    {
        var state = App.Services.State;
        // The value already stored in settings is taken as the requested state.
        bool newValue = state.Settings.FullAutomation;
        // If the service refuses, the setting is forced back to false, the change is announced,
        // automation state is resynced and the plan page is opened.
        if (!App.Services.ApplyFullAutomation(newValue))
        {
            state.Settings.FullAutomation = false;
            state.NotifySettingsChanged();
            state.RefreshAutomationState();
            (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
            return;
        }
        RefreshVisualState();
    }

    private void AutomationBuy_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
    }

    private void Pro_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
    }

    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.Navigate("tools");
    }

    private void ToolCard_Click(object sender, RoutedEventArgs e)
    {
        // Cards identify their target through a string Tag; any other sender or tag is ignored.
        if (sender is not Button { Tag: string key }) return;
        // "soon" only sets a status message, and "gamefocus-install" opens a modal installer. Any
        // other key is a navigation key.
        if (key == "soon")
        {
            App.Services.State.StatusMessage = App.Services.Localization.IsEnglish
                ? "This tool will be added in a future update."
                : "Этот инструмент появится в одном из следующих обновлений.";
            return;
        }
        if (key == "gamefocus-install")
        {
            new GameFocusInstallerWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }
        (Window.GetWindow(this) as MainWindow)?.Navigate(key);
    }

    private void News_Click(object sender, RoutedEventArgs e)
    {
        // Guarded because _newsUrl stays empty when the news item has no link.
        if (!string.IsNullOrWhiteSpace(_newsUrl))
        {
            App.Services.Shell.Open(_newsUrl);
        }
    }

    private void ToolsScrollLeft_Click(object sender, RoutedEventArgs e)
    {
        // One step scrolls by exactly one card plus its gap.
        ScrollToolsBy(-_toolCardStep);
    }

    private void ToolsScrollRight_Click(object sender, RoutedEventArgs e)
    {
        ScrollToolsBy(_toolCardStep);
    }

    private void ScrollToolsBy(double delta)
    {
        _scrollStart = ToolsScroll.HorizontalOffset;
        // Example: with a 215 step, an animation heading to 215 and another right click, the
        // target becomes 430. The start resets to the current offset and the timer restarts, so
        // the motion stays continuous.
        _scrollTarget = Math.Clamp((_scrollAnimating ? _scrollTarget : _scrollStart) + delta,
            0, Math.Max(0, ToolsScroll.ScrollableWidth));
        _scrollStarted = DateTime.UtcNow;
        if (!_scrollAnimating)
        {
            _scrollAnimating = true;
            CompositionTarget.Rendering += SmoothScroll_Rendering;
        }
        // Tilts the cards toward the scroll direction; a zero delta counts as rightward.
        NudgeToolCards(delta >= 0 ? 1 : -1);
    }

    private void ToolsScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the wheel event handled stops it from being processed further. Wheel up
        // (positive delta) scrolls left by one card.
        e.Handled = true;
        ScrollToolsBy(e.Delta > 0 ? -_toolCardStep : _toolCardStep);
    }

    private void ToolsScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateToolCardWidths();
    }

    /// <summary>Keep exactly three cards visible across the dashboard width. The fourth card begins at
    /// the right edge and tells the player that another slide exists; no hidden control is needed.</summary>
    private void UpdateToolCardWidths()
    {
        // Named parts can be null if layout events fire before the template is ready, and an empty
        // panel has nothing to size.
        if (ToolsPanel is null || ToolsScroll is null || ToolsPanel.Children.Count == 0) return;
        // Before the first layout pass ViewportWidth is 0, so ActualWidth is used. A width of 1 or
        // less means the viewport has not been measured yet.
        double viewport = ToolsScroll.ViewportWidth > 0
            ? ToolsScroll.ViewportWidth
            : ToolsScroll.ActualWidth;
        if (viewport <= 1) return;

        const double gap = 10;
        // Examples: a 640 viewport gives 3 cards of (640 − 20 − 3) / 3 ≈ 205.7; a 400 viewport
        // gives 2 cards of 193.5; a 300 viewport gives 1 card of 297. No card is narrower than
        // 148.
        int visibleCards = viewport >= 520 ? 3 : viewport >= 345 ? 2 : 1;
        double cardWidth = Math.Max(148, (viewport - gap * (visibleCards - 1) - 3) / visibleCards);
        foreach (Button card in ToolsPanel.Children.OfType<Button>()) card.Width = cardWidth;
        _toolCardStep = cardWidth + gap;

        // After a resize the offset is re-snapped to a card boundary. Example: offset 430 with
        // step 215.67 gives round(1.99) = 2, so the new offset is 431.3, clamped to the scrollable
        // range.
        if (ToolsScroll.HorizontalOffset > 0)
        {
            double snapped = Math.Round(ToolsScroll.HorizontalOffset / _toolCardStep) * _toolCardStep;
            ToolsScroll.ScrollToHorizontalOffset(Math.Clamp(snapped, 0, Math.Max(0, ToolsScroll.ScrollableWidth)));
        }
    }

    /// <summary>
    /// Runs once per rendered frame. Progress t is the elapsed time over 0.36 s, clamped to [0, 1],
    /// and the cubic ease-out covers 87.5% of the distance at t = 0.5. The handler unsubscribes
    /// itself when t reaches 1.
    /// </summary>
    private void SmoothScroll_Rendering(object? sender, EventArgs e)
    {
        const double seconds = 0.36;
        double elapsed = (DateTime.UtcNow - _scrollStarted).TotalSeconds;
        double t = Math.Clamp(elapsed / seconds, 0, 1);
        double eased = 1 - Math.Pow(1 - t, 3);  // easeOut curve
        ToolsScroll.ScrollToHorizontalOffset(_scrollStart + (_scrollTarget - _scrollStart) * eased);
        if (t >= 1)
        {
            _scrollAnimating = false;
            CompositionTarget.Rendering -= SmoothScroll_Rendering;
        }
    }

    /// <summary>
    /// Each card's Border content tilts 0.9° in the scroll direction and back, 130 ms each way,
    /// about its centre. Any existing RotateTransform is reused; any other transform is replaced.
    /// Cards whose content is not a Border are skipped.
    /// </summary>
    private void NudgeToolCards(double direction)
    {
        foreach (Button card in ToolsPanel.Children.OfType<Button>())
        {
            if (card.Content is not Border border) continue;
            var rotate = border.RenderTransform as RotateTransform ?? new RotateTransform(0);
            border.RenderTransformOrigin = new Point(0.5, 0.5);
            border.RenderTransform = rotate;
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = 0,
                To = direction * 0.9,
                Duration = TimeSpan.FromMilliseconds(130),
                AutoReverse = true,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }
    }
}
