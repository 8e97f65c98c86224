/*
 * Code-behind for the per-game profile settings window, bound to the shared app state. On load it
 * applies localization, refreshes the game candidates (skipped in smoke tests) and then rebuilds
 * the preview. Changing the selected game rebuilds the preview too. Save writes settings to disk
 * only when saving the selected profile reports success.
 */
using System.Windows;
using System.Windows.Controls;
using AlveRex.Controls;
using AlveRex.Core;

namespace AlveRex;

/// <summary>Окно настроек по профилям игр.</summary>
public partial class GameProfilesToolWindow : ToolWindow
{
    public GameProfilesToolWindow()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        HeaderSubtitle = Lang.T("Профили сессий для отдельных игр", "Session profiles for individual games");
        Loaded += async (_, _) =>
        {
            App.Services.Localization.Apply(this);
            // The refresh is awaited so the preview below is built from the updated candidate
            // list.
            if (!App.IsSmokeTest) await App.Services.RefreshGameCandidatesAsync();
            App.Services.RefreshGameProfilePreview();
        };
    }

    private void Game_SelectionChanged(object sender, SelectionChangedEventArgs e) => App.Services.RefreshGameProfilePreview();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (App.Services.SaveSelectedGameProfile())
            App.Services.SaveSettings();
    }

    private void Reset_Click(object sender, RoutedEventArgs e) => App.Services.ResetSelectedGameProfile();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
