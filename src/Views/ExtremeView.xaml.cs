using System.Windows;
using System.Windows.Controls;
using AlveRex.Models;

namespace AlveRex.Views;

/// <summary>
/// Extreme (Premium): what it does (ExtremeRiskNotice), the user's acceptance of it, its options,
/// and the Extreme session for the chosen game with its stop and its restore.
/// </summary>
public partial class ExtremeView : UserControl
{
    public ExtremeView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Extreme is a Premium feature: without it the page hands off to the plans page before anything starts.
        if (!App.IsSmokeTest && !App.Services.State.IsPremiumUnlocked)
        {
            (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
            return;
        }
        NoticeTitle.Text = ExtremeRiskNotice.Title;
        NoticePoints.ItemsSource = ExtremeRiskNotice.Points;
        NoticeFooter.Text = ExtremeRiskNotice.Footer;
        AcceptBox.IsChecked = ExtremeRiskNotice.Accepted(App.Services.State.Settings.ExtremeRiskAcceptedVersion);
        App.Services.Localization.Apply(this);
        if (App.IsSmokeTest) return;
        await RefreshStatusAsync();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        App.Services.State.Settings.ExtremeRiskAcceptedVersion = AcceptBox.IsChecked == true ? ExtremeRiskNotice.Version : 0;
        App.Services.SaveSettings();
    }

    private void Option_Click(object sender, RoutedEventArgs e) => App.Services.SaveSettings();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await App.Services.RefreshGameCandidatesAsync();

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        try
        {
            var result = await App.Services.StartExtremeSessionAsync();
            StatusText.Text = result.Message;
            // Without administrator rights the program relaunches elevated and starts Extreme there for the same game.
            if (result.RequiresElevation && App.Services.State.SelectedGameProcess is { } game
                && App.Services.Admin.RelaunchElevated($"--open-extreme --start-extreme {game.ProcessId}"))
                App.RequestApplicationShutdown();
        }
        finally { StartButton.IsEnabled = true; }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.StopExtremeSessionAsync();
        await RefreshStatusAsync();
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var result = await App.Services.RestoreExtremeAsync();
        await RefreshStatusAsync();
        StatusText.Text = result.Message;
    }

    private async Task RefreshStatusAsync() => StatusText.Text = (await App.Services.GetExtremeStatusAsync()).Summary;
}
