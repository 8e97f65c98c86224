using System.Windows;
using System.Windows.Controls;
using AlveRex.Models;

namespace AlveRex.Views;

/// <summary>
/// The basic plan: game from the catalogue, profile, gaming display and VRR, the plan's actions
/// ticked one by one, and one Apply. Every choice goes through the services, which rebuild the
/// plan and save the settings.
/// </summary>
public partial class BasicView : UserControl
{
    public BasicView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        App.Services.Localization.Apply(this);
        // Setting the text runs the search, so the list shows the last query's games.
        SearchBox.Text = App.Services.State.GameSearchText;
        if (App.Services.State.FilteredGames.Count == 0) App.Services.FilterGames(SearchBox.Text);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) App.Services.FilterGames(SearchBox.Text);
    }

    // The lists follow the state one way; a pick that differs from it goes to the service, which
    // writes the state back.
    private void Game_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && GameList.SelectedItem is GameCatalogEntry game && !ReferenceEquals(game, App.Services.State.SelectedCatalogGame))
            App.Services.SelectGame(game);
    }

    private void Profile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && ProfileBox.SelectedItem is OptimizationProfile profile && !ReferenceEquals(profile, App.Services.State.SelectedProfile))
            App.Services.SelectProfile(profile);
    }

    private void Display_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && DisplayBox.SelectedItem is DisplayInfo display && !ReferenceEquals(display, App.Services.State.SelectedDisplay))
            App.Services.SelectDisplay(display);
    }

    private void Vrr_Click(object sender, RoutedEventArgs e) => App.Services.SetVrrEnabled(VrrBox.IsChecked == true);

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        ApplyButton.IsEnabled = false;
        try
        {
            var result = await App.Services.ApplySelectedAsync();
            if (!result.Success || result.FailedCount > 0)
                MessageBox.Show(result.Message, "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }
}
