/*
 * Backs the game-session page. It binds to the shared state, looks for running game candidates on
 * load, and starts or stops a session from a single button. When starting needs administrator
 * rights, it relaunches elevated with the chosen process id. Most option controls save the
 * settings immediately. Some also refresh the game watcher, suspend live adaptation, or apply
 * Windows autostart and revert the toggle if that fails. RefreshLiveAdaptiveGate enables or locks
 * the premium-only toggles from IsPremiumUnlocked.
 */
using System.Windows;
using System.Windows.Controls;
using AlveRex.Models;

namespace AlveRex.Views;

public partial class SessionView : UserControl
{
    public SessionView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        Loaded += (_, _) => App.Services.Localization.Apply(this);
    }

    /// <summary>
    /// Navigation goes through the hosting MainWindow. If the control is not hosted in one, the
    /// null-conditional makes the click do nothing.
    /// </summary>
    private void GameCore_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.Navigate("gamecore");

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The gate is refreshed before the smoke-test return, so the locked or unlocked state
        // still appears in the snapshot.
        RefreshLiveAdaptiveGate();
        // В снимке интерфейса обнаружение не запускается: WMI-запросы о процессах
        // делают окно медленным, а на списке (пустом по дизайну) не видно ничего нового.
        if (App.IsSmokeTest) return;
        // The scan runs only when the list is empty and no session is active, so returning to the
        // page does not repeat it.
        if (App.Services.State.GameCandidates.Count == 0 && !App.Services.State.GameSession.Active)
            await App.Services.RefreshGameCandidatesAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing is ignored while a session is active.
        if (App.Services.State.GameSession.Active) return;
        await App.Services.RefreshGameCandidatesAsync();
    }

    private async void SessionButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a busy operation runs, a Gamecore X start included.
        if (App.Services.State.IsBusy) return;
        // The same button stops a session when one is active and starts one otherwise.
        if (App.Services.State.GameSession.Active)
        {
            await App.Services.StopGameSessionAsync();
            return;
        }
        // With no game selected, the list is refreshed once and checked again. If there is still
        // no selection, only a status message is set.
        if (App.Services.State.SelectedGameProcess is null)
        {
            await App.Services.RefreshGameCandidatesAsync();
            if (App.Services.State.SelectedGameProcess is null)
            {
                App.Services.State.StatusMessage = Core.Lang.T("Запустите игру и обновите список", "Start a game and refresh the list");
                return;
            }
        }
        // The current options are saved before the session starts.
        App.Services.SaveSettings();
        var result = await App.Services.StartGameSessionAsync();
        // This branch runs only when starting needs elevation and a game is still selected. For
        // process 4312, the arguments become "--open-session --start-session 4312", and this
        // instance shuts down only if the relaunch succeeded.
        if (result.RequiresElevation && App.Services.State.SelectedGameProcess is { } selectedGame)
        {
            var arguments = $"--open-session --start-session {selectedGame.ProcessId}";
            if (App.Services.Admin.RelaunchElevated(arguments))
                App.RequestApplicationShutdown();
        }
    }

    private void FocusMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent and the bindings fill the combo box,
        // before the control has loaded. The IsLoaded guard skips saving during that phase.
        if (IsLoaded)
            App.Services.SaveSettings();
    }

    private void Game_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            App.Services.RefreshGameProfilePreview();
    }

    private void OptionChanged_Click(object sender, RoutedEventArgs e) => App.Services.SaveSettings();

    internal void RefreshLiveAdaptiveGate()
    {
        // One flag controls all three toggles. The upgrade button is shown only while they are
        // locked.
        var unlocked = App.Services.State.IsPremiumUnlocked;
        LiveAdaptiveToggle.IsEnabled = unlocked;
        NetworkGuardToggle.IsEnabled = unlocked;
        NetworkGuardShapingToggle.IsEnabled = unlocked;
        LiveAdaptiveProButton.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        // The status text is overwritten only while the features are locked. Unlocking leaves
        // whatever status was already there.
        if (!unlocked)
            App.Services.State.LiveAdaptiveStatus = Core.Lang.T(
                "Адаптация во время игры доступна в Premium. Обычное ограничение фона работает и без ключа.",
                "Live adaptation is a Premium feature. Ordinary background limiting works without a key.");
    }

    private void LiveAdaptivePro_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.Navigate("pro");

    private async void LiveAdaptiveChanged_Click(object sender, RoutedEventArgs e)
    {
        App.Services.SaveSettings();
        // Turning off EnableStutterAutoRescue suspends live adaptation. A failure is logged as a
        // warning and caught, because an exception escaping an async void handler would be raised
        // on the dispatcher.
        if (!App.Services.State.Settings.EnableStutterAutoRescue)
        {
            try { await App.Services.SmartCore.SuspendLiveAdaptiveAsync(); }
            catch (Exception ex)
            {
                App.Services.Log.Warning("Smart Core Live: восстановление ожидает повтора", ex.Message);
            }
        }
    }

    private void AutoStartChanged_Click(object sender, RoutedEventArgs e)
    {
        App.Services.SaveSettings();
        // The game watcher is refreshed after the new setting has been saved.
        App.Services.RefreshGameWatcher();
    }

    private void AutoStartWithWindowsChanged_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.Services.State.Settings;
        // When Apply reports failure, the flag is flipped back and observers are notified, so the
        // checkbox shows the reverted value. For example, the user checks the box, the flag
        // becomes true, Apply fails, and it returns to false. The settings are saved in both
        // cases.
        if (!App.Services.WindowsAutoStart.Apply(settings.StartWithWindows))
        {
            settings.StartWithWindows = !settings.StartWithWindows;
            App.Services.State.NotifySettingsChanged();
        }
        App.Services.SaveSettings();
    }
}
