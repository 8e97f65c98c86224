/*
 * Runs timed aim-practice rounds in a WPF window. Start reads the duration and target size from
 * two combo boxes, then starts a session object, a stopwatch and a 50 ms timer, and places a
 * target at a random spot in the arena. Clicks on the target count as hits and clicks on the arena
 * count as misses, both timed by the stopwatch. Every click and tick checks the deadline, and
 * reaching it finishes the round as completed. Only completed rounds are added to a history capped
 * at 50 entries, which is stored as JSON under the app root and summarized for the selected mode.
 */
using System.IO;
using System.Text.Json;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Services;
using System.Windows;
using System.Windows.Input;

namespace AlveRex;

public partial class AimTrainerWindow : ToolWindow
{
    /// <summary>
    /// Set when the window closes, so SaveHistory skips writing afterwards.
    /// </summary>
    private bool _closed;
    private readonly AimTrainerSession _session = new();
    /// <summary>
    /// The single time source for the deadline, the reaction times and the countdown; the
    /// dispatcher timer only drives refreshes.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = new();
    /// <summary>
    /// Catches the deadline and updates the countdown even when no click arrives.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50)
    };
    private readonly string _historyPath = System.IO.Path.Combine(AppPaths.Root, "AimTrainer", "history.json");
    private List<RoundResult> _history = [];
    /// <summary>
    /// Becomes false only when a damaged history file could not be backed up; SaveHistory then
    /// refuses to replace that file.
    /// </summary>
    private bool _historyWritable = true;

    public AimTrainerWindow()
    {
        InitializeComponent();
        HeaderSubtitle = Lang.T("Тренировка точности", "Accuracy practice");
        IntroText.Text = Lang.T("Тренировка прицела", "Aim practice");
        HelpText.Text = Lang.T("Кликайте по цели. Esc — остановить раунд.", "Click the target. Esc stops the round.");
        OptionsPanel.Header = Lang.T("Настройки", "Settings");
        DurationLabel.Text = Lang.T("Длительность", "Duration");
        SizeLabel.Text = Lang.T("Размер цели", "Target size");
        StartButton.Content = Lang.T("Начать", "Start");
        StopButton.Content = Lang.T("Стоп", "Stop");
        ResetButton.Content = Lang.T("Сброс", "Reset");
        HitsLabel.Text = Lang.T("Попадания", "Hits");
        MissesLabel.Text = Lang.T("Промахи", "Misses");
        AccuracyLabel.Text = Lang.T("Точность", "Accuracy");
        ReactionLabel.Text = Lang.T("Среднее до попадания", "Average time to hit");
        StatusText.Text = Lang.T("Готовы к раунду?", "Ready for a round?");
        ResultText.Text = Lang.T("Нажмите «Начать».", "Press Start.");
        _timer.Tick += Timer_Tick;
        // Stops timing and unsubscribes the tick so nothing touches the session after close.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
            _clock.Stop();
            _session.Stop();
        };
        // History is loaded before the selection handlers are attached and before UpdateHistory
        // reads it.
        LoadHistory();
        DurationBox.SelectionChanged += Mode_Changed;
        SizeBox.SelectionChanged += Mode_Changed;
        // With a zero clock and no running round, this shows the selected duration as the
        // remaining time.
        UpdateStats();
        UpdateHistory();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second start, and an arena under 100×100 that leaves too little room to place
        // the target.
        if (_session.IsRunning || Arena.ActualWidth < 100 || Arena.ActualHeight < 100) return;
        var (duration, size) = SelectedMode();
        _session.Start(duration, size);
        OptionsPanel.IsExpanded = false;
        OptionsPanel.IsEnabled = StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        StartButton.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Visible;
        ArenaMessage.Visibility = Visibility.Collapsed;
        // Restarting before PlaceTarget makes the first target's show time close to zero.
        _clock.Restart();
        PlaceTarget();
        UpdateStats();
        _timer.Start();
    }

    private void PlaceTarget()
    {
        double size = _session.TargetSize;
        Target.Width = Target.Height = size;
        // Example: arena 400×300, size 48 gives maxX 340, maxY 240 and minY 58, so left falls in
        // [6, 340) and top in [58, 240). If maxY drops below 6, minY becomes 6 and the top is
        // pinned there.
        double maxX = Math.Max(0, Arena.ActualWidth - size - 12);
        double maxY = Math.Max(0, Arena.ActualHeight - size - 12);
        double minY = Math.Min(58, Math.Max(6, maxY));
        System.Windows.Controls.Canvas.SetLeft(Target, 6 + Random.Shared.NextDouble() * Math.Max(0, maxX - 6));
        System.Windows.Controls.Canvas.SetTop(Target, minY + Random.Shared.NextDouble() * Math.Max(0, maxY - minY));
        Target.Visibility = Visibility.Visible;
        // Records when the target appeared, so the session can time the next hit.
        _session.TargetShown(_clock.Elapsed);
    }

    /// <summary>
    /// Returns true only while a round runs within its duration; past the deadline it finishes the
    /// round as completed and returns false, so the late click is not counted.
    /// </summary>
    private bool CheckDeadline()
    {
        if (!_session.IsRunning) return false;
        if (_clock.Elapsed.TotalSeconds < _session.DurationSeconds) return true;
        Finish(true);
        return false;
    }

    private void Target_Click(object sender, MouseButtonEventArgs e)
    {
        // Keeps the click from bubbling to the arena handler, which would also record a miss.
        e.Handled = true;
        if (!CheckDeadline()) return;
        // The target moves only when the session accepts the hit.
        if (_session.RecordShot(true, _clock.Elapsed)) { PlaceTarget(); UpdateStats(); }
    }

    private void Arena_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CheckDeadline()) return;
        _session.RecordShot(false, _clock.Elapsed);
        UpdateStats();
    }

    private void Arena_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Re-placing keeps the target inside the resized arena; this also resets its show time.
        if (_session.IsRunning) PlaceTarget();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // After the deadline CheckDeadline finishes the round, so stats refresh here only while it
        // runs.
        if (CheckDeadline()) UpdateStats();
    }

    private void UpdateStats()
    {
        HitsText.Text = _session.Hits.ToString();
        MissesText.Text = _session.Misses.ToString();
        // Shows a dash instead of a misleading 0% before any shot.
        AccuracyText.Text = _session.Hits + _session.Misses > 0 ? $"{_session.Accuracy:F1}%" : "—";
        ReactionText.Text = _session.AverageReactionMs is { } reaction ? $"{reaction:F0} ms" : "—";
        // Example: in a 30 s round with 12.3 s elapsed, this shows ceil(17.7) = 18 s.
        double remaining = _clock.Elapsed == TimeSpan.Zero && !_session.IsRunning
            ? SelectedMode().Duration
            : Math.Max(0, Math.Ceiling(_session.DurationSeconds - _clock.Elapsed.TotalSeconds));
        TimeText.Text = $"{remaining:0} s";
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // A manual stop counts as completed only if the deadline had already passed; otherwise the
        // round is not recorded.
        if (_session.IsRunning) Finish(_clock.Elapsed.TotalSeconds >= _session.DurationSeconds);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !_session.IsRunning) return;
        Finish(_clock.Elapsed.TotalSeconds >= _session.DurationSeconds);
        e.Handled = true;
    }

    private void Finish(bool completed)
    {
        // Freezing the clock first makes the UpdateStats call below show the final countdown.
        _timer.Stop();
        _clock.Stop();
        _session.Stop();
        Target.Visibility = Visibility.Collapsed;
        ArenaMessage.Visibility = Visibility.Visible;
        OptionsPanel.IsEnabled = StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        StartButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Collapsed;
        StatusText.Text = completed ? Lang.T("Раунд завершён", "Round complete") : Lang.T("Раунд остановлен", "Round stopped");
        ResultText.Text = completed ? Lang.T("Результат в истории.", "Result added to history.") : Lang.T("Раунд не записан.", "Round was not recorded.");
        UpdateStats();
        if (completed)
        {
            _history.Add(new(DateTimeOffset.Now, _session.DurationSeconds, _session.TargetSize, _session.Hits, _session.Misses, _session.Accuracy, _session.AverageReactionMs));
            // Keeps the newest 50 rounds.
            _history = _history.TakeLast(50).ToList();
            SaveHistory();
            UpdateHistory();
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Ending a running round as not completed first means Reset never records a round.
        if (_session.IsRunning) Finish(false);
        _session.Reset();
        _clock.Reset();
        UpdateStats();
        StatusText.Text = Lang.T("Готовы к раунду?", "Ready for a round?");
        ResultText.Text = Lang.T("Счёт сброшен. История завершённых раундов сохранена.", "Score reset. Completed round history is kept.");
    }

    private (int Duration, int Size) SelectedMode()
    {
        // Each ComboBoxItem Tag must be an integer string; a missing selection throws here.
        int duration = int.Parse((string)((System.Windows.Controls.ComboBoxItem)DurationBox.SelectedItem).Tag);
        int size = int.Parse((string)((System.Windows.Controls.ComboBoxItem)SizeBox.SelectedItem).Tag);
        return new(duration, size);
    }

    private void Mode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedMode needs both boxes to have a selection, and a running round keeps its mode.
        if (_session.IsRunning || DurationBox.SelectedItem is null || SizeBox.SelectedItem is null) return;
        _session.Reset();
        _clock.Reset();
        UpdateStats();
        UpdateHistory();
        StatusText.Text = Lang.T("Готовы к раунду?", "Ready for a round?");
        ResultText.Text = Lang.T("Нажмите «Начать».", "Press Start.");
    }

    private void UpdateHistory()
    {
        var (duration, size) = SelectedMode();
        string mode = $"{duration} s · {size} px";
        OptionsPanel.Header = Lang.T("Настройки", "Settings") + " · " + mode;
        // Only rounds with the same duration and size are compared.
        var rounds = _history.Where(r => r.DurationSeconds == duration && r.TargetSize == size).ToArray();
        if (rounds.Length == 0)
        {
            HistoryText.Text = Lang.T("В этом режиме пока нет завершённых раундов.", "No completed rounds in this mode.");
            return;
        }
        var last = rounds[^1];
        // Rank counts rounds with more hits, or with equal hits and higher accuracy, so ties share
        // a place. Example: hits 20, 25, 22 with the last at 22 gives rank 2/3.
        int place = 1 + rounds.Count(r => r.Hits > last.Hits || (r.Hits == last.Hits && r.Accuracy > last.Accuracy));
        string summary = Lang.T($"Место {place}/{rounds.Length} · {last.Hits} попаданий · {last.Accuracy:F1}%", $"Rank {place}/{rounds.Length} · {last.Hits} hits · {last.Accuracy:F1}%");
        if (rounds.Length == 1) { HistoryText.Text = summary + Lang.T(" · первый раунд", " · first round"); return; }
        var prev = rounds[^2];
        // The format sections force a plus sign on gains and print zero unsigned, for example 22
        // vs 25 gives "-3".
        string delta = (last.Hits - prev.Hits).ToString("+0;-0;0");
        string accuracy = (last.Accuracy - prev.Accuracy).ToString("+0.0;-0.0;0.0");
        HistoryText.Text = summary + Lang.T($" · к предыдущему: {delta} попаданий, {accuracy} п. п.", $" · vs previous: {delta} hits, {accuracy} pp");
    }

    private void LoadHistory()
    {
        try
        {
            // A missing file leaves the history empty.
            if (!File.Exists(_historyPath)) return;
            var loadedHistory = JsonSerializer.Deserialize<List<RoundResult>>(File.ReadAllText(_historyPath))
                ?? throw new InvalidDataException("History must contain an array.");
            // A single invalid record rejects the whole file and sends it to the backup path. Only
            // 30 or 60 s durations and sizes from 24 to 96 pass.
            if (loadedHistory.Any(r => r is null || r.DurationSeconds is not (30 or 60) || r.TargetSize is < 24 or > 96
                || r.Hits < 0 || r.Misses < 0 || !double.IsFinite(r.Accuracy) || r.Accuracy is < 0 or > 100
                || r.AverageReactionMs is { } reaction && (!double.IsFinite(reaction) || reaction < 0)))
                throw new InvalidDataException("History contains invalid round data.");
            _history = loadedHistory.TakeLast(50).ToList();
        }
        catch (Exception ex)
        {
            App.Services.Log.Warning("AimTrainer: history load", ex.Message);
            // Preserve damaged history instead of silently overwriting the user's data.
            try
            {
                // The UTC stamp plus a GUID keeps repeated backups from colliding. The original
                // file stays in place, while the in-memory history stays empty.
                if (File.Exists(_historyPath))
                    File.Copy(_historyPath, _historyPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
            }
            catch (Exception backupEx)
            {
                // If even the backup cannot be preserved, never let a future saved round overwrite it.
                _historyWritable = false;
                App.Services.Log.Warning("AimTrainer: corrupt history backup failed; saving disabled", backupEx.Message);
            }
        }
    }

    private void SaveHistory()
    {
        // Nothing is written after the window has closed.
        if (_closed) return;
        if (!_historyWritable)
        {
            ResultText.Text = Lang.T(
                "Раунд завершён. История не записана: исходный файл не удалось сохранить в резервную копию.",
                "Round complete. History was not saved because the original file could not be backed up.");
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            // Writing to a temp file first means a failed write leaves the existing history
            // untouched.
            string temp = _historyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_history));
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(_historyPath))
                File.Replace(temp, _historyPath, null);
            else
                File.Move(temp, _historyPath);
        }
        catch (Exception ex)
        {
            App.Services.Log.Warning("AimTrainer: history save", ex.Message);
            // Overrides the "added to history" message set by Finish.
            ResultText.Text = Lang.T("Раунд завершён, но историю сохранить не удалось.", "Round complete, but history could not be saved.");
        }
    }

    /// <summary>
    /// The JSON shape of one stored round; LoadHistory validates these fields on read.
    /// </summary>
    private sealed record RoundResult(DateTimeOffset Date, int DurationSeconds, int TargetSize, int Hits, int Misses, double Accuracy, double? AverageReactionMs);
}
