/*
 * Code-behind for the settings page, bound to the shared application state. Most handlers only
 * persist settings. They ignore events raised before the view has loaded, so values set while
 * controls initialize are not saved back. Theme swatches are radio buttons generated by the theme
 * list's item template. After the list loads, SelectSavedTheme checks the swatch for the saved
 * theme and sets _selectingTheme so that Theme_Checked ignores those changes. Some handlers also
 * refresh other components after saving: the window's background motion, the update monitor, or
 * the plan.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Views;

public partial class SettingsView
{
    /// <summary>
    /// True only while SelectSavedTheme sets IsChecked, so Theme_Checked can tell a programmatic
    /// check from a user click and skip saving and logging.
    /// </summary>
    private bool _selectingTheme;

    public SettingsView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        DataFolderText.Text = AppPaths.Root;
        ThemeList.ItemsSource = ThemeManager.Themes;
        // Item containers exist only after the list has generated them, so the saved theme is
        // selected on Loaded rather than in the constructor.
        ThemeList.Loaded += (_, _) => SelectSavedTheme();
        ThemeName.Text = ThemeManager.Resolve(App.Services.State.Settings.ThemeId).Name;
    }

    private void SelectSavedTheme()
    {
        // The id comes from Resolve, not the raw stored value, so it matches the ids the swatches
        // carry in their Tag.
        var wanted = ThemeManager.Resolve(App.Services.State.Settings.ThemeId).Id;
        foreach (var option in ThemeManager.Themes)
        {
            // Items whose container has not been generated yet have no swatch to check and are
            // skipped.
            if (ThemeList.ItemContainerGenerator.ContainerFromItem(option) is not ContentPresenter presenter) continue;
            // Builds the template's visual tree now, so FindSwatch has children to search.
            presenter.ApplyTemplate();
            var radio = FindSwatch(presenter);
            if (radio == null) continue;
            _selectingTheme = true;
            // Every swatch found is set, true only when its Tag matches ignoring case; finally
            // clears the flag even if the setter throws.
            try { radio.IsChecked = string.Equals(radio.Tag as string, wanted, StringComparison.OrdinalIgnoreCase); }
            finally { _selectingTheme = false; }
        }
    }

    /// <summary>
    /// Depth-first search that returns the first RadioButton, including root itself, or null when
    /// the subtree has none.
    /// </summary>
    private static RadioButton? FindSwatch(DependencyObject root)
    {
        if (root is RadioButton radio) return radio;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindSwatch(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        // Skips programmatic checks, events during load, and senders whose Tag is not a string
        // theme key.
        if (_selectingTheme || !IsLoaded || sender is not RadioButton { Tag: string key }) return;
        var theme = ThemeManager.Resolve(key);
        App.Services.State.Settings.ThemeId = theme.Id;
        ThemeManager.Apply(theme.Id);
        ThemeName.Text = theme.Name;
        App.Services.SaveSettings();
        App.Services.Log.Info("Выбрана тема оформления", theme.Name);
    }

    private void CalmBackground_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        App.Services.SaveSettings();
        // Apply right away so the choice is visible without restarting.
        (Window.GetWindow(this) as MainWindow)?.RefreshBackgroundMotion();
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the folder if it is missing so the shell has something to open; any failure
            // is only logged as a warning.
            Directory.CreateDirectory(AppPaths.Root);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Root) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Services.Log.Warning("Не удалось открыть папку данных", ex.Message);
        }
    }

    private void SettingChanged_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) App.Services.SaveSettings();
    }

    private void UpdatePreferenceChanged_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Settings are saved before the app refreshes its update monitor.
        App.Services.SaveSettings();
        ((App)Application.Current).RefreshUpdateMonitor();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Smoke-test runs never start a real update check.
        if (!IsLoaded || App.IsSmokeTest) return;
        // The button stays disabled for the whole check so clicks cannot overlap; finally
        // re-enables it even after an exception.
        UpdateCheckButton.IsEnabled = false;
        try
        {
            var app = (App)Application.Current;
            // On a false result, the status takes the last check message, unless the status
            // already shows an update-available message, which is kept.
            if (!await app.CheckForUpdatesNowAsync(Window.GetWindow(this))
                && !App.Services.Updates.IsUpdateAvailableMessage(App.Services.State.UpdateStatusText))
            {
                App.Services.State.UpdateStatusText = App.Services.Updates.LastCheckMessage;
            }
        }
        catch (Exception ex)
        {
            App.Services.State.UpdateStatusText = Lang.T("Не удалось проверить обновления", "Could not check for updates");
            App.Services.Log.Warning("Manual update check failed", ex.Message);
        }
        finally
        {
            UpdateCheckButton.IsEnabled = true;
        }
    }

    private void PlanSettingChanged_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The plan is recomputed with the changed setting before the selection is saved.
        App.Services.RefreshPlan(true);
        App.Services.SavePlanSelection();
    }

    private void FocusMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) App.Services.SaveSettings();
    }

    private void LatencySamples_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (IsLoaded) App.Services.SaveSettings();
    }
}
