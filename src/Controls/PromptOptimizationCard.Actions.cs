using System.Windows;
using AlveRex.Models;

namespace AlveRex.Controls;

/// <summary>The card's actions, run by the program's services.</summary>
public sealed partial class PromptOptimizationCard
{
    // In the request window the DataContext is the app state, so the card shows the program's own
    // request card.
    partial void ResolveState(ref PromptOptimizationState? state) => state ??= App.Services.PromptOptimization;

    partial void Build() => _ = App.Services.BuildPromptOptimizationAsync();

    /// <summary>Game and stream plans start their scenario; the others open their screen.</summary>
    partial void Act(PromptOptimizationPlan plan)
    {
        if (plan.CanApply)
        {
            _ = App.Services.ApplyPromptOptimizationAsync();
            return;
        }
        // The card may sit in its own window, so the screen opens in the main window.
        (Application.Current.MainWindow as MainWindow)?.Navigate(plan.Route);
    }

    partial void Restore() => _ = App.Services.StopPromptOptimizationAsync();
}
