/*
 * Drives the DPI bypass screen: a toggle button turns the bypass on or off through the app
 * services, an access check probes reachability and fills a result card, and an automatic search
 * tries modes while reporting progress text. The check and the search share one cancellation
 * source, which doubles as a busy flag. When a service result asks for elevation, the view
 * relaunches the app as administrator with command-line arguments that reopen this screen and
 * repeat the intended action, then shuts the current instance down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveRex.Models;

namespace AlveRex.Views;

public partial class ZapretView : UserControl
{
    /// <summary>
    /// Non-null while a check or search is running; cleared in each finally block so the next click
    /// can start again.
    /// </summary>
    private CancellationTokenSource? _running;

    public ZapretView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        // Connectivity status is refreshed each time the view is loaded, not only once at
        // construction.
        Loaded += (_, _) => App.Services.RefreshConnectivityStatus();
    }

    private async void ZapretButton_Click(object sender, RoutedEventArgs e)
    {
        // Read before toggling so the elevated relaunch repeats the intended action: stop if it
        // was on, start if it was off.
        var wasActive = App.Services.State.DpiBypass.Active;
        var result = await App.Services.ToggleDpiBypassAsync();

        if (result.RequiresElevation)
        {
            // Falls back to the "general" strategy id when no strategy is selected.
            var strategy = App.Services.State.SelectedDpiStrategy?.Id ?? "general";
            var argument = wasActive ? "--open-zapret --stop-dpi" : $"--open-zapret --start-dpi {strategy}";
            // Shutdown only happens if the relaunch reports success; otherwise this instance stays
            // open and simply returns.
            if (App.Services.Admin.RelaunchElevated(argument))
                App.RequestApplicationShutdown();
            return;
        }

        // Сразу после включения показываем, достучался ли пользователь до площадок.
        if (result.Success && !wasActive)
            await RunCheckAsync();
    }

    private async void CheckAccess_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while any operation, including an automatic search, is still running.
        if (_running is not null) return;
        await RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        _running = new CancellationTokenSource();
        CheckButtonText.Text = Core.Lang.T("ПРОВЕРЯЕМ…", "CHECKING…");
        AutoProgressText.Text = "";

        try
        {
            var check = await App.Services.CheckAccessAsync(_running.Token);
            ShowCheck(check);
        }
        catch (OperationCanceledException)
        {
            // Проверку отменили.
        }
        catch (Exception ex)
        {
            App.Services.Log.Warning("Не удалось проверить доступ", ex.Message);
            AutoProgressText.Text = ex.Message;
        }
        finally
        {
            // Disposing and nulling here releases the busy flag on success, cancellation and error
            // alike.
            _running?.Dispose();
            _running = null;
            CheckButtonText.Text = Core.Lang.T("ПРОВЕРИТЬ ДОСТУП", "CHECK ACCESS");
        }
    }

    private async void AutoSelect_Click(object sender, RoutedEventArgs e)
    {
        if (_running is not null)
        {
            // A second click while busy cancels the running operation, which may be an access
            // check as well as a search.
            await _running.CancelAsync();
            return;
        }

        _running = new CancellationTokenSource();
        AutoButtonText.Text = Core.Lang.T("Остановить подбор", "Stop the search");
        // Progress created on the UI thread posts its callback back to that thread, so the text
        // box can be set directly.
        var progress = new Progress<string>(text => AutoProgressText.Text = text);

        try
        {
            var result = await App.Services.AutoSelectDpiBypassAsync(progress, _running.Token);
            if (result.RequiresElevation)
            {
                if (App.Services.Admin.RelaunchElevated("--open-zapret"))
                    App.RequestApplicationShutdown();
                return;
            }

            ShowCheck(result.Check);
            AutoProgressText.Text = result.Message;
        }
        catch (OperationCanceledException)
        {
            AutoProgressText.Text = Core.Lang.T("Подбор остановлен.", "The search was stopped.");
        }
        catch (Exception ex)
        {
            App.Services.Log.Warning("Не удалось подобрать режим обхода", ex.Message);
            AutoProgressText.Text = ex.Message;
        }
        finally
        {
            _running?.Dispose();
            _running = null;
            AutoButtonText.Text = Core.Lang.T("Подобрать автоматически", "Select automatically");
            // Status is refreshed after every outcome, since the search may have changed the
            // active mode.
            App.Services.RefreshConnectivityStatus();
        }
    }

    private void ShowCheck(AccessCheck check)
    {
        // A check with no probes hides the card rather than showing an empty result.
        if (check.Total == 0)
        {
            AccessCard.Visibility = Visibility.Collapsed;
            return;
        }

        AccessTitle.Text = check.Title;
        AccessTitle.Foreground = Brush(check.AccentHex);
        AccessSummary.Text = check.Summary;
        AccessProbeList.ItemsSource = check.Probes;
        AccessCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// BrushConverter parses color strings such as "#FF3366"; an unparsable value throws instead of
    /// returning a brush.
    /// </summary>
    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
