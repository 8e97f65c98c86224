using System.Windows;
using AlveRex.Core;

namespace AlveRex;

/// <summary>
/// The autopilot switch (Before → Smart Core plan → After on confirmed gameplay) and full
/// automation, with the running cycle's progress.
/// </summary>
public partial class AutoPilotToolWindow
{
    public AutoPilotToolWindow()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        HeaderSubtitle = Lang.T("Замеры и план Smart Core без вашего участия", "Measurements and the Smart Core plan without your help");
        Loaded += (_, _) => App.Services.Localization.Apply(this);
    }

    /// <summary>
    /// The two-way binding has already written the click into Settings; the service keeps it off
    /// without PRO, and the refreshed settings put the box back to what was stored.
    /// </summary>
    private void Autopilot_Click(object sender, RoutedEventArgs e)
    {
        App.Services.SetProofAutopilotEnabled(App.Services.State.Settings.EnableAutomaticProofCycle);
        App.Services.State.RefreshAutomationState();
    }

    private void FullAutomation_Click(object sender, RoutedEventArgs e)
    {
        var state = App.Services.State;
        if (App.Services.ApplyFullAutomation(state.Settings.FullAutomation)) return;
        // Refused without PRO: the box unchecks and the plans page opens.
        state.Settings.FullAutomation = false;
        state.RefreshAutomationState();
        Navigate("pro");
    }

    private void OpenProof_Click(object sender, RoutedEventArgs e) => Navigate("proof");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Navigate(string key)
    {
        var main = Owner as MainWindow;
        Close();
        main?.Navigate(key);
    }
}
