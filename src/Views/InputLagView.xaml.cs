/*
 * Shows where Fortnite's input latency comes from and lets the user change the game's settings
 * file to reduce it. Refresh takes the newest usable Fortnite proof run that has a positive
 * display latency, reads the game settings and mouse acceleration, builds a report through
 * InputLagService and renders it. The mouse probe stores its result in _mouse, and later Refresh
 * calls fold it into the report. Apply first snapshots the settings file into _undo and then edits
 * it; Undo restores that snapshot. Every action ends in Refresh, so texts, cards and the undo
 * button follow the current state.
 */
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace AlveRex.Views;

public partial class InputLagView : UserControl
{
    // How long the mouse-report measurement watches.
    static readonly TimeSpan MouseMeasureTime = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Starts as NotMeasured and is replaced only by MeasureMouse_Click. It is never reset by
    /// Refresh, so a measurement survives later apply and undo cycles.
    /// </summary>
    MousePollingResult _mouse = MousePollingResult.NotMeasured;
    /// <summary>
    /// Set by each Refresh. RenderReport uses it to override the headline and explanation and to
    /// hide the proof button.
    /// </summary>
    bool _sourceSilent;
    /// <summary>
    /// Backup taken just before the last apply. When it is not null, the undo button is shown. It
    /// is cleared when the apply fails or the restore succeeds.
    /// </summary>
    FortniteConfigSnapshot? _undo;
    /// <summary>
    /// Last rendered report. Apply_Click takes the finding ids from it, so it edits exactly what
    /// the user was shown.
    /// </summary>
    InputLagReport? _report;

    public InputLagView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        App.Services.Localization.Apply(this);
    }

    void OpenProof_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when the hosting window is MainWindow; in any other host the
        // click does nothing.
        if (Window.GetWindow(this) is MainWindow mainWindow)
            mainWindow.Navigate("proof");
    }

    void Refresh()
    {
        bool english = App.Services.Localization.IsEnglish;
        ApplyLanguage(english);

        // Keeps usable runs whose game name contains "Fortnite" in any letter case, newest first.
        var runs = App.Services.ProofStorage.Load()
            .Where(item => item.Usable && item.GameName.Contains("Fortnite", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.CompletedUtc)
            .ToList();
        // The pattern `is > 0` rejects both null and zero. With runs newest-first carrying null, 0
        // and 12.5 ms, the third run is chosen.
        var run = runs.FirstOrDefault(item => item.Metrics.DisplayLatencyMs is > 0);
        // A run can exist and still carry no latency: the frame source sometimes reports a build
        // whose columns do not match the columns it asks for. That is worth saying plainly, because
        // "no Fortnite runs" and "Fortnite runs without latency" call for opposite answers.
        _sourceSilent = run is null && runs.Count > 0 && runs.All(item => item.Metrics.DisplayLatencyMs is null);

        var settings = InputLagService.ReadSettings(AppPaths.FortniteConfig);
        bool acceleration = ReadMouseAcceleration();
        // With no run the source is passed as an empty string, and the metrics below become null
        // or zero.
        _report = BuildReport(run, run?.Metrics.DisplayLatencySource ?? "", settings, acceleration);
        RenderReport(_report, run, english);
    }

    InputLagReport BuildReport(ProofRun? run, string source, FortniteLatencySettings settings, bool acceleration)
    {
        // The frame count falls back to 0 when there is no run; the other run metrics go in as
        // null.
        var report = InputLagService.BuildFromMeasured(
            run?.Metrics.DisplayLatencyMs,
            run?.Metrics.DisplayLatencyWorstMs,
            run?.Metrics.FrameCount ?? 0,
            source,
            _mouse,
            App.Services.State.Hardware.RefreshRate,
            settings,
            acceleration,
            run?.Metrics.AverageFrametimeMs);
        // Without a run the report is returned as built, with no date prefix.
        if (run is null) return report;
        // The run date is a fact the raw model cannot phrase itself, so the view patches it into the explanation.
        var richer = new InputLagReport
        {
            PcLatencyMs = report.PcLatencyMs,
            PcLatencyWorstMs = report.PcLatencyWorstMs,
            FrameCount = report.FrameCount,
            LatencySource = report.LatencySource,
            Mouse = report.Mouse,
            RefreshRate = report.RefreshRate,
            FrameTimeMs = report.FrameTimeMs,
            Chain = report.Chain,
            Findings = report.Findings,
            Headline = report.Headline,
            QueueVerdict = report.QueueVerdict,
            Explanation = Lang.T($"Замер от {run.CompletedUtc.ToLocalTime():dd.MM.yyyy}. ",
                                 $"Run from {run.CompletedUtc.ToLocalTime():dd.MM.yyyy}. ") + report.Explanation
        };
        // The copy repeats every property of the original except Explanation, which gets the local
        // completion date in dd.MM.yyyy form placed in front. A property left out of this
        // initializer would keep its default in the copy.
        return richer;
    }

    void RenderReport(InputLagReport report, ProofRun? run, bool english)
    {
        HeadlineText.Text = report.Headline;
        ExplanationText.Text = report.Explanation;
        VerdictText.Text = report.QueueVerdict;
        // An empty verdict collapses the line instead of leaving a blank gap.
        VerdictText.Visibility = report.QueueVerdict.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button that leads to the proof engine appears only when no run with latency exists
        // and the runs are not merely silent.
        ProofButton.Visibility = run is null && !_sourceSilent ? Visibility.Visible : Visibility.Collapsed;

        // This runs after the report texts were assigned above, so in the silent case it replaces
        // them. Reordering would let the report text win.
        if (_sourceSilent)
        {
            HeadlineText.Text = english ? "The runs are there, but they carry no latency" : "Замеры есть, а задержки в них нет";
            ExplanationText.Text = english
                ? "Fortnite has been measured, but the frame source returned no display-latency column, so there is nothing to show. Measuring again will not help. This appears when the shipped PresentMon build reports a different set of columns; the rest of the tool below keeps working."
                : "Fortnite замерялся, но источник кадров не отдал колонку задержки показа — показывать нечего. Повторный замер это не изменит. Так бывает, когда поставляемая сборка PresentMon отдаёт другой набор колонок; остальная часть инструмента ниже работает.";
        }

        MouseValue.Text = _mouse.Text;
        // The measured text uses the nearest standard rate, the median interval and the average
        // wait from the probe result. Otherwise it tells the user how to start a measurement.
        MouseText.Text = _mouse.Measured
            ? Lang.T($"Ближайшая стандартная частота — {_mouse.NearestStandardHz} Гц. Сообщение приходит раз в {_mouse.MedianIntervalMs:0.00} мс, значит игра узнаёт о движении в среднем через {_mouse.AverageWaitMs:0.0} мс после него.",
                     $"The nearest standard rate is {_mouse.NearestStandardHz} Hz. A report arrives every {_mouse.MedianIntervalMs:0.00} ms, so the game learns about a movement {_mouse.AverageWaitMs:0.0} ms after it on average.")
            : Lang.T("Нажмите «Измерить» и поводите мышью по окну программы. Читается только время прихода сообщений — ни координат, ни кнопок, ни клавиатуры.",
                     "Press Measure and move the mouse over the app window. Only the arrival times are read — no coordinates, no buttons, no keyboard.");

        ChainList.ItemsSource = report.Chain;
        TotalValue.Text = report.KnownTotalText;
        TotalNote.Text = Lang.T("Это не полная задержка. Обработка внутри монитора и путь от нажатия до опроса мыши измеряются только внешним прибором и сюда не входят.",
                                "This is not the full latency. The monitor's own processing and the path from click to poll need external hardware and are not included.");
        FindingsList.ItemsSource = report.Findings;

        // Refresh follows every action, so a log line is written on each refresh that has a
        // measurement, not only on the first one.
        if (report.HasMeasurement)
        {
            App.Services.Log.Info(Lang.T("Задержка ввода измерена", "Input latency measured"),
                $"{report.PcLatencyText} · {Lang.T("худший процент", "worst percent")} {report.PcLatencyWorstText} · {Lang.T("мышь", "mouse")} {report.Mouse.Text} · {Lang.T("сумма известного", "known total")} {report.KnownTotalText}");
        }

        // Only findings marked CanApply count. With none, the apply card is collapsed and its note
        // is emptied.
        var applicable = report.Findings.Where(item => item.CanApply).ToList();
        ApplyCard.Visibility = applicable.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyNote.Text = applicable.Count <= 0 ? "" : Lang.T(
            $"Программа поменяет в файле игры {applicable.Count} пункт(а): {string.Join(", ", applicable.Select(item => item.Title))}. " +
            "Файл сохраняется целиком до правки, вернуть его можно одной кнопкой. Fortnite при этом должен быть закрыт — на выходе он перезаписывает свои настройки.",
            $"The app will change {applicable.Count} item(s) in the game file: {string.Join(", ", applicable.Select(item => item.Title))}. " +
            "The whole file is saved before the edit and one button restores it. Fortnite has to be closed — on exit it rewrites its own settings.");
        // Tied to _undo, so the button disappears once a restore succeeds or an apply fails.
        UndoButton.Visibility = _undo is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void ApplyLanguage(bool english)
    {
        TitleLabel.Text = english ? "Input latency" : "Задержка ввода";
        SubtitleLabel.Text = english
            ? "For Fortnite. Milliseconds first, settings second: the tool measures the frame's path inside the PC and the mouse polling rate instead of listing advice."
            : "Для Fortnite. Сначала миллисекунды, потом настройки: инструмент измеряет путь кадра внутри компьютера и частоту опроса мыши, а не перечисляет советы.";
        MeasuredCaption.Text = english ? "IN-MATCH RUN" : "ЗАМЕР В МАТЧЕ";
        ProofButtonText.Text = english ? "OPEN PROOF ENGINE" : "ОТКРЫТЬ PROOF ENGINE";
        MouseTitle.Text = english ? "Mouse polling" : "Опрос мыши";
        MouseButtonText.Text = english ? "MEASURE" : "ИЗМЕРИТЬ";
        ChainTitle.Text = english ? "What the latency is made of" : "Из чего складывается задержка";
        ChainNote.Text = english
            ? "Measured links come from real data; derived ones are computed from a known value, and each says which it is."
            : "Измеренные звенья взяты из настоящих данных, расчётные посчитаны из известной величины — у каждого написано, какое оно.";
        TotalTitle.Text = english ? "Sum of the known links" : "Сумма известных звеньев";
        FindingsTitle.Text = english ? "What to do about it" : "Что с этим делать";
        ApplyTitle.Text = english ? "Apply to the game's settings file" : "Применить в файле настроек игры";
        ApplyButtonText.Text = english ? "APPLY, THEN MEASURE AGAIN" : "ПРИМЕНИТЬ И ЗАМЕРИТЬ СНОВА";
        UndoButtonText.Text = english ? "PUT IT BACK" : "ВЕРНУТЬ КАК БЫЛО";
    }

    /// <summary>
    /// Any exception while reading the acceleration setting is treated as acceleration off, so the
    /// report still builds.
    /// </summary>
    static bool ReadMouseAcceleration()
    {
        try
        {
            return App.Services.InputLatency.CaptureMouseAcceleration().Enabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This is an async void event handler. When the control has no window, handle 0 is passed to
    /// the probe.
    /// </summary>
    async void MeasureMouse_Click(object sender, RoutedEventArgs e)
    {
        bool english = App.Services.Localization.IsEnglish;
        var window = Window.GetWindow(this);
        nint hwnd = window is null ? 0 : new WindowInteropHelper(window).Handle;
        // The button stays disabled while the probe runs so a second measurement cannot overlap
        // it. The finally block re-enables it even if MeasureAsync throws.
        MouseButton.IsEnabled = false;
        MouseValue.Text = "…";
        MouseText.Text = english ? "Move the mouse over this window — small circles are enough." : "Водите мышью по этому окну — достаточно небольших кругов.";
        try
        {
            _mouse = await MousePollingProbe.MeasureAsync(hwnd, MouseMeasureTime);
        }
        finally
        {
            MouseButton.IsEnabled = true;
        }
        // _mouse already holds the unmeasured result at this point. Returning here skips Refresh,
        // so the chain on screen keeps the earlier report until the next refresh.
        if (!_mouse.Measured)
        {
            MouseValue.Text = "—";
            MouseText.Text = english
                ? "Not enough reports arrived. Press Measure again and keep the mouse moving over this window the whole time."
                : "Сообщений пришло слишком мало. Нажмите «Измерить» ещё раз и не останавливайте мышь всё это время.";
            return;
        }
        Refresh();
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Nothing has been rendered yet, so there are no findings to apply.
        if (_report is null) return;
        bool english = App.Services.Localization.IsEnglish;
        var ids = _report.Findings.Where(item => item.CanApply).Select(item => item.Id).ToList();
        if (ids.Count == 0) return;
        // The file is left untouched while the game runs, because the game would overwrite the
        // edit on exit.
        if (App.Services.Fortnite.IsFortniteRunning())
        {
            ApplyStatus.Text = english
                ? "Close Fortnite first: on exit it rewrites its settings file and the change would be lost."
                : "Сначала закройте Fortnite: при выходе он перезаписывает файл настроек, и правка пропадёт.";
            return;
        }
        try
        {
            // The backup folder is named after the local time to the second, so repeated applies
            // land in separate folders.
            var path = Path.Combine(AppPaths.ToolBackups, $"input-lag-{DateTime.Now:yyyyMMdd-HHmmss}");
            // The snapshot must succeed before any edit. If it throws, the method returns and the
            // settings file is never touched.
            _undo = App.Services.Fortnite.CreateSnapshot(path);
        }
        catch (Exception ex)
        {
            ApplyStatus.Text = english
                ? "The settings file could not be backed up, so nothing was changed: " + ex.Message
                : "Файл настроек не удалось сохранить, поэтому ничего не менялось: " + ex.Message;
            return;
        }
        var (applied, message, _) = App.Services.InputLag.Apply(AppPaths.FortniteConfig, ids, false);
        ApplyStatus.Text = message;
        // A failed apply drops the snapshot, so the undo button hides even though the backup call
        // succeeded.
        if (!applied) _undo = null;
        // Refresh reads the settings file again, so the findings and the apply card reflect the
        // edited values.
        Refresh();
    }

    void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_undo is null) return;
        // When the restore fails, _undo is kept and the undo button stays, so the user can try
        // again.
        var (restored, message) = App.Services.Fortnite.Restore(_undo);
        ApplyStatus.Text = message;
        if (restored) _undo = null;
        Refresh();
    }
}
