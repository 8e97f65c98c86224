/*
 * Code-behind for a view that measures game frame pacing before and after a change and draws the
 * two runs as overlaid frametime lines. Button and selection handlers call into the shared
 * App.Services state and proof service, and each ignores new work while a measurement is running.
 * The chart is rebuilt from the shared state whenever the baseline, after-run or comparison
 * properties change. A string key skips redraws that would show the same pair in the same
 * language. When neither current run has a timeline, the newest saved pair that has one is shown
 * instead, and it is labelled as such.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveRex.Core;
using AlveRex.Controls;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Views
{
    public partial class ProofView : UserControl
    {
        /// <summary>
        /// Identity of what the chart last drew: the two run ids and the language flag. An empty
        /// string means nothing is drawn, so the next non-empty pair always redraws.
        /// </summary>
        private string _cardiogramKey = "";

        public ProofView()
        {
            InitializeComponent();
            // The view binds straight to the single shared state object, not to its own copy.
            DataContext = App.Services.State;
            // Drops the handler when the view leaves the tree, so the long-lived state object does
            // not keep calling a view that is gone.
            Unloaded += (_, _) => App.Services.State.PropertyChanged -= StateChanged;
        }

        private void StateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the three proof properties affect the chart, so other state changes cost
            // nothing here.
            if (e.PropertyName is nameof(AppState.ProofBaseline)
                or nameof(AppState.ProofAfter) or nameof(AppState.ProofComparison))
                RefreshCardiogram();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            App.Services.Localization.Apply(this);
            // Removing the handler before adding it keeps one subscription even when the control
            // is loaded again after an unload.
            App.Services.State.PropertyChanged -= StateChanged;
            App.Services.State.PropertyChanged += StateChanged;
            RefreshCardiogram();
            // In a smoke test the view applies text and draws the chart, but starts no game scan
            // and no proof refresh.
            if (App.IsSmokeTest) return;
            // The game list is scanned only once, on the first load. The Refresh button forces a
            // new scan.
            if (App.Services.State.GameCandidates.Count == 0)
                await App.Services.RefreshGameCandidatesAsync();
            App.Services.RefreshProof();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (App.Services.Proof.IsRunning) return;
            await App.Services.RefreshGameCandidatesAsync();
            App.Services.RefreshProof();
        }

        private void Game_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while the XAML is still initialising. IsLoaded filters
            // those, and a running measurement is never refreshed underneath.
            if (!IsLoaded || App.Services.Proof.IsRunning) return;
            App.Services.RefreshProof();
        }

        private void Duration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Duration is a persisted setting, so it is saved before the proof view is recomputed
            // for the new length.
            if (!IsLoaded) return;
            App.Services.SaveSettings();
            App.Services.RefreshProof();
        }

        private void TelemetryChanged_Click(object sender, RoutedEventArgs e)
            => App.Services.SetProofTelemetryEnabled(sender is CheckBox check && check.IsChecked == true);

        private async void Baseline_Click(object sender, RoutedEventArgs e)
            => await RunAsync(ProofPhase.Baseline);

        private async void After_Click(object sender, RoutedEventArgs e)
            => await RunAsync(ProofPhase.After);

        private void Cancel_Click(object sender, RoutedEventArgs e) => App.Services.CancelProof();

        private async void Noise_Click(object sender, RoutedEventArgs e)
        {
            if (App.Services.Proof.IsRunning) return;
            // A noise run is two plain measurements back to back, so the estimate doubles one
            // run's length. For example, a 30-second methodology gives 60 seconds.
            int seconds = App.Services.ProofMethodologyForSettings().TotalSeconds * 2;
            if (MessageBox.Show(Lang.T(
                $"Сейчас пройдут два замера подряд — примерно {seconds} секунд. В системе не изменится ничего: разница между ними и есть собственный шум вашего ПК.\n\nИграйте всё это время как обычно, не переключайтесь в меню. Начать?",
                $"Two runs will follow, about {seconds} seconds in total. Nothing in the system changes: the difference between them is your PC's own noise.\n\nKeep playing as usual and do not switch to a menu. Start?"),
                "melbevel's optimizer", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            await App.Services.RunNoiseCalibrationAsync();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Lang.T(
                "Удалить все сохранённые замеры? Отменить это нельзя.",
                "Delete every saved measurement? This cannot be undone."), "melbevel's optimizer",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            App.Services.ClearProof();
        }

        // ---- the cardiogram ------------------------------------------------

        /// <summary>Two lines: the run in front of you, or — if it has no timeline (a
        /// pre-v6.9 journal entry) — the newest pair that has one, which is drawn as what it
        /// is rather than as this session's result.</summary>
        private void RefreshCardiogram()
        {
            // Starts from the session's runs. Their traces decide whether the saved journal is
            // consulted at all.
            AppState state = App.Services.State;
            ProofRun? before = state.ProofBaseline;
            ProofRun? after = state.ProofAfter;
            bool fromJournal = false;
            // The journal is read only when neither run has a drawable trace. A single drawable
            // current run keeps this session's pair.
            if ((before?.Trace?.HasData != true) && (after?.Trace?.HasData != true))
            {
                (ProofRun? jBefore, ProofRun? jAfter) =
                    ProofStorageService.LatestDrawablePair(App.Services.ProofStorage.Load());
                // If the journal has no drawable pair either, the session runs stay, and the
                // empty-series branch below hides the card.
                if (jBefore is not null || jAfter is not null)
                {
                    before = jBefore;
                    after = jAfter;
                    fromJournal = true;
                }
            }

            Color accentBefore = Accent("Color.Stroke", Color.FromRgb(165, 141, 255));
            // The After colour is the verdict's accent hex from comparing the shown pair against
            // the stored noise for that game. The game falls back from after to before to an empty
            // name. An unparsable or blank hex uses the theme cyan.
            Color accentAfter = ParseHex(ProofEngineService.Compare(before, after,
                App.Services.ProofStorage.NoiseFor(after?.GameExecutable ?? before?.GameExecutable ?? "",
                    App.Services.ProofMethodologyForSettings())).VerdictAccentHex,
                Accent("Color.Cyan", Color.FromRgb(169, 183, 255)));

            var series = new List<FrametimeSeries>();
            AddSeries(series, before, Lang.T("До", "Before"), accentBefore);
            AddSeries(series, after, Lang.T("После", "After"), accentAfter);

            // With no drawable series the card is hidden and the key cleared, so the next drawable
            // data always repaints.
            if (series.Count == 0)
            {
                CardiogramCard.Visibility = Visibility.Collapsed;
                Cardiogram.Series = null;
                _cardiogramKey = "";
                return;
            }

            string key = $"{before?.Id}|{after?.Id}|{App.Services.Localization.IsEnglish}";
            // The key holds only ids and language, so a property change that leaves the shown pair
            // the same skips all the work below.
            if (key == _cardiogramKey) return;
            _cardiogramKey = key;
            CardiogramCard.Visibility = Visibility.Visible;
            // The x-axis spans the longer run. For example, 60 s and 45 s give a 60-second axis,
            // so both lines share one absolute time scale.
            Cardiogram.Seconds = Math.Max(before?.Trace?.TotalSeconds ?? 0, after?.Trace?.TotalSeconds ?? 0);
            Cardiogram.Series = series;

            LegendBeforeDot.Fill = new SolidColorBrush(accentBefore);
            LegendAfterDot.Fill = new SolidColorBrush(accentAfter);
            LegendBeforeText.Text = LegendText(before, Lang.T("До", "Before"));
            LegendAfterText.Text = LegendText(after, Lang.T("После", "After"));
            LegendBeforeDot.Opacity = LegendAfterDot.Opacity = 1;
            // The frame and the header wash follow the verdict.
            CardiogramRim.Color = Color.FromArgb(153, accentAfter.R, accentAfter.G, accentAfter.B);
            CardiogramHeadline.Text = Headline(before, after);
            CardiogramDetail.Text = Detail(before, after, fromJournal);
        }

        private static void AddSeries(List<FrametimeSeries> series, ProofRun? run, string title, Color accent)
        {
            ProofTrace? trace = run?.Trace;
            // Runs without a trace or with an empty trace add no series. This is what lets the
            // chart show one line, two lines or none.
            if (trace is null || !trace.HasData) return;
            series.Add(new FrametimeSeries(title, trace.TypicalMs, trace.WorstMs, trace.SpikeThresholdMs, accent));
        }

        /// <summary>The legend says plainly when a run has no timeline — the two runs without
        /// one must never read as the same run on two colours.</summary>
        private static string LegendText(ProofRun? run, string title)
        {
            // A missing or unusable run shows only a dash, with no numbers.
            if (run is null || !run.Usable) return title + " · —";
            if (run.Trace?.HasData != true) return Lang.T(title + " · без графика", title + " · no graph");
            // AverageFps is rounded to a whole number, for example 59.6 becomes "60 fps".
            return $"{title} · {run.Metrics.AverageFps:0} fps";
        }

        private static string Headline(ProofRun? before, ProofRun? after)
        {
            // Both lines drawn: the text reports spike counts and frametime CV as before → after
            // pairs.
            if (before?.Trace?.HasData == true && after?.Trace?.HasData == true)
                return Lang.T(
                    $"Фризов за замер: {before.Metrics.SpikeCount} → {after.Metrics.SpikeCount}. Ровность кадра: {before.Metrics.FrametimeCvPercent:0.#}% → {after.Metrics.FrametimeCvPercent:0.#}% (меньше — ровнее).",
                    $"Stutters per run: {before.Metrics.SpikeCount} → {after.Metrics.SpikeCount}. Frame steadiness: {before.Metrics.FrametimeCvPercent:0.#}% → {after.Metrics.FrametimeCvPercent:0.#}% (lower is steadier).");
            // This is reached only when at least one side has trace data, because
            // RefreshCardiogram returns early when there are no series. That is why the
            // null-forgiving access on only holds.
            ProofRun? only = before?.Trace?.HasData == true ? before : after;
            string name = before?.Trace?.HasData == true ? Lang.T("«До»", "Before") : Lang.T("«После»", "After");
            return Lang.T(
                $"Пока одна линия — {name}: фризов {only!.Metrics.SpikeCount}, ровность кадра {only.Metrics.FrametimeCvPercent:0.#}%. Вторая появится после парного замера.",
                $"Only one line so far — {name}: {only!.Metrics.SpikeCount} stutters, frame steadiness {only.Metrics.FrametimeCvPercent:0.#}%. The second appears after the paired run.");
        }

        private static string Detail(ProofRun? before, ProofRun? after, bool fromJournal)
        {
            var notes = new List<string>();
            if (fromJournal)
            {
                // fromJournal is set only when the journal gave at least one non-null run, so
                // before is non-null whenever after is null. The after run is preferred for the
                // game name and time.
                ProofRun showing = after ?? before!;
                notes.Add(Lang.T(
                    $"Показан последний сохранённый замер: {showing.GameName}, {showing.TakenText}. Он не привязан к выбранной сейчас игре.",
                    $"Showing the last saved measurement: {showing.GameName}, {showing.TakenText}. It is not tied to the game selected right now."));
            }
            notes.Add(Lang.T(
                "Сплошная линия — обычный кадр в этой точке, заливка под ней — худший кадр той же точки. Одна точка — доля секунды игры, а не один кадр: фриз занимает на графике столько же места, сколько он занял на экране. Всё, что не поместилось в шкалу, помечено сверху и посчитано — выброс здесь спрятать нечем.",
                "The solid line is the typical frame at that point; the fill beneath it is the worst frame at the same point. One point is a fraction of a second of gameplay, not a single frame: a freeze takes up as much room on the graph as it took on screen. Anything above the scale is marked and counted — a spike cannot be hidden here."));
            notes.Add(Lang.T(
                "Цвет линии «После» — цвет вердикта: зелёной она становится, только когда прирост действительно подтверждён.",
                "The After line takes the verdict's colour: it turns green only once the gain is actually confirmed."));
            // Adds a note for each side that counts in the table but has no timeline, so a missing
            // line is explained rather than silent.
            foreach ((ProofRun? run, string name) in new[] { (before, Lang.T("«До»", "Before")), (after, Lang.T("«После»", "After")) })
                if (run is not null && run.Usable && run.Trace?.HasData != true)
                    notes.Add(Lang.T(
                        $"У замера {name} от {run.TakenText} записи фреймтайма нет — он снят до версии 6.9.0. В таблице он участвует, на графике его нет.",
                        $"The {name} run from {run.TakenText} has no frametime record — it was taken before version 6.9.0. It still counts in the table, but not on the graph."));
            // The axes already keep the absolute second comparable; say the one thing it cannot:
            // two lines of very different length never lined up point by point.
            double beforeSeconds = before?.Trace?.TotalSeconds ?? 0;
            double afterSeconds = after?.Trace?.TotalSeconds ?? 0;
            // The note appears when the lengths differ by more than 10% of the longer run. For
            // example, 60 s against 50 s: the gap of 10 exceeds 6, so the note is added. 60 s
            // against 57 s: the gap of 3 is within 6, so there is no note.
            if (beforeSeconds > 0 && afterSeconds > 0
                && Math.Abs(beforeSeconds - afterSeconds) > Math.Max(beforeSeconds, afterSeconds) * 0.10)
                notes.Add(Lang.T(
                    $"Линии разной длины: «До» — {beforeSeconds:0} с, «После» — {afterSeconds:0} с. По горизонтали они не совпадают, и сравнивать их точку в точку нельзя.",
                    $"The lines differ in length: Before is {beforeSeconds:0}s, After is {afterSeconds:0}s. They do not line up horizontally, so they cannot be compared point by point."));
            // The notes form one paragraph in the order they were added: journal origin, how to
            // read the chart, colour meaning, missing timelines, length mismatch.
            return string.Join(" ", notes);
        }

        private Color Accent(string key, Color fallback)
            => TryFindResource(key) is Color color ? color : fallback;

        private static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            // ColorConverter accepts strings such as "#RRGGBB" or named colours. A malformed
            // string throws FormatException, which falls back here as well.
            try { return ColorConverter.ConvertFromString(hex) is Color color ? color : fallback; }
            catch (System.FormatException) { return fallback; }
        }

        private async System.Threading.Tasks.Task RunAsync(ProofPhase phase)
        {
            if (App.Services.Proof.IsRunning) return;
            // The frame source is probed before each run, so missing rights or an unavailable
            // source is reported instead of starting a capture that cannot record.
            FrameSourceProbe probe = App.Services.Proof.ProbeSource();
            if (probe.Status == FrameSourceStatus.NeedsElevation)
            {
                bool restart = MessageBox.Show(
                    Lang.T("Замер кадров идёт через ETW и требует прав администратора. Перезапустить программу с повышением прав?",
                        "Frame capture goes through ETW and needs administrator rights. Restart the app elevated?"),
                    "melbevel's optimizer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                // The app shuts down only when the user agreed and the elevated relaunch reports
                // success. The flag asks the new instance to open this view. Declining or a failed
                // relaunch just returns.
                if (restart && App.Services.Admin.RelaunchElevated("--open-proof"))
                    App.RequestApplicationShutdown(0);
                return;
            }
            if (!probe.Ready)
            {
                // The probe's message goes to the shared status line. A proof refresh then updates
                // the view's state without running anything.
                App.Services.State.StatusMessage = probe.Message;
                App.Services.RefreshProof();
                return;
            }
            await App.Services.RunProofPhaseAsync(phase);
        }
    }
}
