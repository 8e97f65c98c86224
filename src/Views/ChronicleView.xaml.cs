/*
 * Code-behind for a view that compares current Proof Engine runs with earlier ones. Refresh loads
 * the stored runs and system snapshots and passes them, with the current UTC time, to
 * ChronicleService.Analyze. It binds the resulting reports to the list and logs a warning for each
 * report that flags a regression. When there are no reports, it explains which data is missing.
 * Refresh runs when the control loads and when the refresh button is clicked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Views;

public partial class ChronicleView : UserControl
{
    public ChronicleView()
    {
        InitializeComponent();
        // XAML bindings resolve against the shared App.Services.State object rather than this
        // control.
        DataContext = App.Services.State;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        // Localization is applied after Refresh has already written the labels.
        App.Services.Localization.Apply(this);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void OpenProof_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when the hosting window is a MainWindow; otherwise the click
        // does nothing.
        if (Window.GetWindow(this) is MainWindow main)
            main.Navigate("proof");
    }

    private void Refresh()
    {
        // The language is read once per refresh, and every label is rewritten, so a language
        // switch shows up on the next Refresh.
        var english = App.Services.Localization.IsEnglish;

        TitleLabel.Text = english ? "Chronicle" : "Хроника";
        SubtitleLabel.Text = english
            ? "Why it got slower than it used to be. Compares today's runs with the best of the past and shows what changed in the system in between."
            : "Почему стало медленнее, чем было раньше. Сравнивает сегодняшние замеры с лучшими за прошлое и показывает, что изменилось в системе между ними.";
        RefreshText.Text = english ? "REFRESH" : "ОБНОВИТЬ";
        ProofButtonText.Text = english ? "OPEN PROOF ENGINE" : "ОТКРЫТЬ PROOF ENGINE";

        var runs = App.Services.ProofStorage.Load();
        var snapshots = App.Services.Chronicle.Load();
        // The current UTC time is the reference point for the analysis.
        var reports = ChronicleService.Analyze(runs, snapshots, DateTime.UtcNow);

        ReportsList.ItemsSource = reports;
        // The empty card is visible only when the analysis returned no reports.
        EmptyCard.Visibility = reports.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        // Регрессия попадает в журнал.
        foreach (var report in reports.Where(item => item.RegressionFound))
        {
            // Regressions are logged on every Refresh, so refreshing again logs the same report
            // again.
            App.Services.Log.Warning(Lang.T("Хроника: производительность упала", "Chronicle: performance dropped"),
                report.Headline + " · " + report.ConditionsText + " · "
                + Lang.T($"изменений в системе: {report.Changes.Count}", $"system changes: {report.Changes.Count}"));
        }

        // The rest of the method only builds the empty-state message.
        if (reports.Count > 0) return;

        // Пустые состояния разные и называют, чего именно не хватает.
        var forGame = runs.Count(run => run.Usable && !string.IsNullOrWhiteSpace(run.GameName));
        // This count adds a condition to the one above, so comparable never exceeds forGame.
        var comparable = runs.Count(run => run.Usable && !string.IsNullOrWhiteSpace(run.GameName)
                                           && !string.IsNullOrWhiteSpace(run.SceneKey));

        EmptyTitle.Text = english ? "Nothing to compare yet" : "Пока не с чем сравнивать";
        // The Proof Engine button stays visible until two comparable runs exist; with comparable =
        // 1 it is still shown.
        ProofButton.Visibility = comparable >= 2 ? Visibility.Collapsed : Visibility.Visible;
        // There are three cases. If forGame is 0, no usable run exists at all. If forGame is 3 and
        // comparable is 0, runs exist but none record the conditions they were taken in. If
        // comparable is 2 and there are still no reports, no pair of runs is far enough apart in
        // time.
        EmptyText.Text = forGame == 0
            ? (english
                ? "Chronicle builds on Proof Engine runs: it needs at least one to have something to compare against."
                : "Хроника строится на замерах Proof Engine: ей нужен хотя бы один, чтобы было с чем сравнивать.")
            : comparable == 0
                ? (english
                    ? $"There are {forGame} earlier runs, but none of them recorded the conditions they were taken in — the game phase, mode and display mode. Without that, a lobby run and a match run are indistinguishable, and the difference between them says nothing about the PC. New runs record all of it: measure a game in a match, and the count starts."
                    : $"Замеров {forGame}, но ни в одном не записаны условия — фаза игры, режим и режим экрана. Без них замер в лобби неотличим от замера в бою, а разница между ними ничего не говорит о компьютере. Новые замеры записывают всё это: замерьте игру в матче, и отсчёт начнётся.")
                : (english
                    ? $"There are {comparable} runs with recorded conditions, but no pair of them is far enough apart yet. Chronicle needs two runs of the same game under the same conditions at least three days apart — otherwise it would compare two runs in a row, not the PC over time."
                    : $"Замеров с записанными условиями {comparable}, но пары с достаточным разрывом среди них пока нет. Хронике нужны два замера одной игры в одних условиях с разницей хотя бы в три дня — иначе она сравнивала бы два прогона подряд, а не компьютер во времени.");
    }
}
