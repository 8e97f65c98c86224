/*
 * Shows the smart plan in detail, read from the shared state. Refresh fills the headline, the
 * bottleneck summary, the localized captions and the list of plan items once, at construction. A
 * measurement of the app's own overhead starts as soon as the window opens and can be repeated
 * with the button. Each result replaces the overhead text.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Views;

public partial class SmartCoreDetailsWindow
{
    public SmartCoreDetailsWindow()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        HeaderSubtitle = Lang.T("Подробный разбор плана", "The plan in detail");
        Refresh();
        // Not awaited: the window opens right away, and the result lands on the UI thread when the
        // measurement finishes.
        MeasureAsync();
    }

    private void Refresh()
    {
        var state = App.Services.State;
        var english = App.Services.Localization.IsEnglish;
        HeadlineText.Text = state.SmartHeadlineText;
        SubtitleText.Text = $"{state.Bottleneck.Title} · {state.Bottleneck.SourceText}\n{state.Bottleneck.Explanation}";

        OverheadCaption.Text = english ? "MELBEVEL'S OWN OVERHEAD" : "СОБСТВЕННАЯ НАГРУЗКА MELBEVEL";
        OverheadHint.Text = english
            ? "Measured on this process the same way as any other: processor time over an interval divided by the core count, plus the working set. A gain the optimizer eats is not a gain."
            : "Меряется на этом процессе тем же способом, что и чужая: процессорное время за интервал, делённое на число ядер, плюс рабочий набор. Прирост, который съедает оптимизатор, — не прирост.";
        // Shows the last known overhead until the new measurement completes.
        OverheadText.Text = state.AppOverhead.Text;

        MeasureButton.Content = english ? "Measure overhead" : "Измерить нагрузку";
        CloseButton.Content = english ? "Close" : "Закрыть";
        // Included items come before skipped ones, in a list built once when Refresh runs.
        ItemsHost.ItemsSource = state.SmartPlan.Included.Concat(state.SmartPlan.Skipped).ToList();
    }

    private async Task MeasureAsync()
    {
        var sample = await App.Services.MeasureAppOverheadAsync();
        OverheadText.Text = sample.Text;
    }

    private async void Measure_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while measuring so runs cannot overlap; finally restores it even if measuring
        // fails.
        MeasureButton.IsEnabled = false;
        try
        {
            await MeasureAsync();
        }
        finally
        {
            MeasureButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
