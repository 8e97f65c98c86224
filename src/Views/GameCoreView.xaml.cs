using System.Windows;
using System.Windows.Controls;

namespace AlveRex.Views;

/// <summary>Gamecore X: arm it to start a protected session by itself when a game launches, or disarm it.</summary>
public partial class GameCoreView : UserControl
{
    public GameCoreView()
    {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) => App.Services.Localization.Apply(this);

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        ToggleCoreButton.IsEnabled = false;
        try { await App.Services.ToggleGameCoreAsync(); }
        finally { ToggleCoreButton.IsEnabled = true; }
    }
}
