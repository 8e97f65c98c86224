/*
 * Routes each tool card click by the string in the button's Tag to a tool window or to a
 * main-window page. Some routes are gated behind IsPremiumUnlocked and send locked users to the
 * "pro" page instead. Some tools open as modeless windows that are reused if one is already open,
 * and others open as modal dialogs owned by this view's window. Any route not handled here is
 * passed straight to MainWindow.Navigate.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AlveRex.Views;

public partial class ToolsView : UserControl {
    public ToolsView() {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        App.Services.Localization.Apply(this);
    }

    private void Card_Click(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: string route }) {
            return;
        }
        if (route == "translator") {
            if (!App.Services.State.IsPremiumUnlocked) {
                (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
                return;
            }
            (System.Windows.Application.Current.Windows.OfType<GameTranslatorWindow>().FirstOrDefault() ?? new GameTranslatorWindow()).ShowTranslator();
            return;
        }
        if (route is "crosshair" or "hud" or "memory-apps") {
            if (!App.Services.State.IsPremiumUnlocked) {
                (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
                return;
            }
            // Premium tool windows are matched by Mode, so crosshair, hud and memory-apps can each
            // have one window open at the same time.
            var existing = System.Windows.Application.Current.Windows.OfType<PremiumToolsWindow>()
                .FirstOrDefault(window => window.Mode == route);
            if (existing is not null) {
                existing.Activate();
                return;
            }
            new PremiumToolsWindow(route) { Owner = Window.GetWindow(this) }.Show();
            return;
        }
        if (route == "verified-profile") {
            if (!App.Services.State.IsPremiumUnlocked) {
                (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
                return;
            }
            // The callback lets the profile window send the main window to the "basic" page.
            OpenLocalTool(() => new VerifiedProfileWindow(
                App.Services.CreateVerifiedProfileService(),
                () => (Window.GetWindow(this) as MainWindow)?.Navigate("basic")));
            return;
        }
        if (route == "audio-pad") {
            OpenLocalTool(() => new AudioPadWindow());
            return;
        }
        if (route == "aim-trainer") {
            OpenLocalTool(() => new AimTrainerWindow());
            return;
        }
        if (route == "replay-buffer") {
            OpenLocalTool(() => new ReplayBufferWindow());
            return;
        }
        if (route == "startup-manager") {
            OpenLocalTool(() => new StartupToolWindow(App.Services.Startup, App.Services.StartupManagement));
            return;
        }
        if (route == "gamefocus-install") {
            // These tools open as modal dialogs, so this handler waits until the dialog closes.
            new GameFocusInstallerWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }
        if (route == "autopilot") {
            new AutoPilotToolWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }
        if (route == "game-profiles") {
            new GameProfilesToolWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }
        if (route == "route-pro") {
            new RouteToolWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }
        if (route == "cleanup") {
            (Window.GetWindow(this) as MainWindow)?.Navigate("basic");
            return;
        }
        (Window.GetWindow(this) as MainWindow)?.Navigate(route);
    }

    /// <summary>
    /// Allows one window per type T. The factory runs only when no window of that type is open,
    /// otherwise the existing one is brought forward.
    /// </summary>
    private void OpenLocalTool<T>(Func<T> create) where T : Window {
        if (System.Windows.Application.Current.Windows.OfType<T>().FirstOrDefault() is { } existing) {
            existing.Activate();
            return;
        }
        var window = create();
        window.Owner = Window.GetWindow(this);
        window.Show();
    }
}
