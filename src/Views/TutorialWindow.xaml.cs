/*
 * Shows a short tutorial window, swapping its markup text for English captions when the app's
 * localization is English, and lets the user suppress it on later runs by saving a settings flag
 * when they close it with the checkbox ticked.
 */
using System.Windows;

namespace AlveRex.Views;

public partial class TutorialWindow : Window
{
    public TutorialWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the named text elements already exist when their text
        // is replaced.
        LocalizeContent();
    }

    private void LocalizeContent()
    {
        // Only the English case is handled here; in any other language the text written in the
        // markup is left as is.
        if (App.Services.Localization.IsEnglish)
        {
            HeaderTitle.Text = "How to use optimization";
            HeaderSubtitle.Text = "Quick guide to Smart Core and Proof Engine";

            SmartCoreTitle.Text = "Smart Core";
            SmartCoreDesc.Text = "Smart optimization that analyzes your PC and selects changes based on the actual bottleneck.";
            SmartCoreStep1.Text = "1. Select a game from the catalog";
            SmartCoreStep1Desc.Text = "The app will automatically configure the game and determine what limits performance: CPU, GPU, RAM, or background load.";
            SmartCoreStep2.Text = "2. Configure optimization profile";
            SmartCoreStep2Desc.Text = "Choose resolution and quality level. Smart Core will adjust the plan to the bottleneck — CPU tweaks won't apply if you're GPU-bound.";
            SmartCoreStep3.Text = "3. Click \"Apply\"";
            SmartCoreStep3Desc.Text = "The app will create a system snapshot, apply changes, and verify success. \"Details\" shows which utilities were applied and why.";

            ProofEngineTitle.Text = "Proof Engine";
            ProofEngineDesc.Text = "Objective frame capture via ETW, same as hardware reviewers use. Compares before/after by Average FPS, 1% Low, 0.1% Low, and frametime.";
            ProofStep1.Text = "1. Launch the game and enter a match";
            ProofStep1Desc.Text = "The game must be running and rendering frames. Menu and loading screens don't work — you need real load.";
            ProofStep2.Text = "2. Run \"Before\" measurement";
            ProofStep2Desc.Text = "The app will collect frames for the chosen duration (30/60/90 seconds). Game mode is NOT active — this is the baseline system state.";
            ProofStep3.Text = "3. Apply optimization";
            ProofStep3Desc.Text = "Go back to Smart Core and apply changes. They take effect immediately, no game restart needed.";
            ProofStep4.Text = "4. Run \"After\" measurement";
            ProofStep4Desc.Text = "Repeat the measurement with the same settings. The app will show the difference: if low percentiles or frametime got worse, average FPS gain doesn't count.";

            DontShowText.Text = "Don't show again";
            CloseButton.Content = "Got it";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true treats both unchecked and
        // indeterminate as "show again".
        if (DontShowAgainCheck.IsChecked == true)
        {
            // The flag is only ever set to true here; closing with the box unticked does not reset
            // an earlier saved choice.
            App.Services.State.Settings.TutorialShown = true;
            App.Services.SaveSettings();
        }
        // Close runs in every case, so the window closes whether or not the setting was saved.
        Close();
    }
}
