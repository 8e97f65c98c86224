/*
 * Starts a game route in relay or direct mode through the shared service container and, when the
 * result says elevation is needed, offers to relaunch the app as administrator with a
 * "--start-route" argument.
 */
using System.Windows;
using AlveRex.Controls;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex;

public partial class RouteToolWindow : ToolWindow
{
    public RouteToolWindow() { InitializeComponent(); DataContext = App.Services.State; Loaded += (_, _) => App.Services.Localization.Apply(this); }
    private async void Relay_Click(object sender, RoutedEventArgs e) => await RunAsync(GameRouteMode.Relay);
    private async void Direct_Click(object sender, RoutedEventArgs e) => await RunAsync(GameRouteMode.Direct);
    private async Task RunAsync(GameRouteMode mode)
    {
        // The window stays disabled while the route call is awaited, which blocks a second click;
        // the finally block re-enables it even if the call throws.
        IsEnabled = false;
        try
        {
            var result = await App.Services.RunRouteAsync(mode);
            // The app shuts down only when the user answers Yes and RelaunchElevated returns true;
            // a declined or failed relaunch leaves this instance running.
            if (result.RequiresElevation && System.Windows.MessageBox.Show(result.Message + "\n\nПерезапустить MelbeVel с правами администратора и включить Route?", "MelbeVel Route PRO", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
                && App.Services.Admin.RelaunchElevated("--start-route")) System.Windows.Application.Current.Shutdown();
        }
        finally { IsEnabled = true; }
    }
}
