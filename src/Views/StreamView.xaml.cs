/*
 * Stream-mode page. On load it looks for OBS and game candidates if none are known, then refreshes
 * metrics, health and pipeline, and starts a 3-second timer. Each tick refreshes metrics and
 * pipeline; health is refreshed every fifth tick. The page may start the boost automatically. On
 * unload the timer stops and the pipeline is reset. The stream button toggles the boost and needs
 * both an OBS process and a game process selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.ViewModels;

namespace AlveRex.Views;

public partial class StreamView
{
    /// <summary>
    /// With health on every fifth tick, health refreshes every 15 seconds and metrics every 3.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Guards only the synchronous part of a tick; the pipeline and health refreshes started there
    /// are not awaited.
    /// </summary>
    private bool _busy;
    private int _tick;

    private void ReplayBuffer_Click(object sender, RoutedEventArgs e)
    {
        // Keeps a single replay-buffer window, bringing an existing one to the front.
        var existing = Application.Current.Windows.OfType<ReplayBufferWindow>().FirstOrDefault();
        if (existing != null) { existing.Activate(); return; }
        new ReplayBufferWindow { Owner = Window.GetWindow(this) }.Show();
    }

    public StreamView()
    {
        InitializeComponent();
        DataContext = new StreamViewModel(App.Services.State);
        _timer.Tick += Timer_Tick;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        App.Services.Localization.Apply(this);
        // Smoke-test runs skip all live refreshes, the timer and auto-start.
        if (App.IsSmokeTest) return;
        // The candidate list is left alone while the boost is active; Refresh_Click refuses in
        // that case too.
        if (App.Services.State.ObsCandidates.Count == 0 && !App.Services.StreamBoost.Active)
            await App.Services.RefreshObsCandidatesAsync();
        App.Services.RefreshStreamMetrics();
        await App.Services.RefreshStreamHealthAsync();
        await App.Services.RefreshStreamPipelineAsync();
        _timer.Start();

        // Auto-start happens only if enabled in settings, not already running, and the state
        // allows a start.
        if (App.Services.State.Settings.StreamAutoStart && !App.Services.StreamBoost.Active && App.Services.State.CanStartStreamBoost)
            await App.Services.StartStreamBoostAsync();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        if (!App.IsSmokeTest) App.Services.StreamPipeline.Reset();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            App.Services.RefreshStreamMetrics();
            _ = App.Services.RefreshStreamPipelineAsync();
            _tick++;
            // Ticks 5, 10, 15… refresh health, at 15, 30, 45 seconds.
            if (_tick % 5 == 0)
                _ = App.Services.RefreshStreamHealthAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (App.Services.StreamBoost.Active) return;
        await App.Services.RefreshObsCandidatesAsync();
    }

    private async void StreamButton_Click(object sender, RoutedEventArgs e)
    {
        if (App.Services.StreamBoost.Active)
        {
            await App.Services.StopStreamBoostAsync();
            return;
        }

        // Rescans only when a process is missing, then reports OBS first, so the game message
        // appears only once OBS is found.
        if (App.Services.State.SelectedObsProcess == null || App.Services.State.SelectedGameProcess == null)
        {
            await App.Services.RefreshObsCandidatesAsync();
            if (App.Services.State.SelectedObsProcess == null)
            {
                App.Services.State.StatusMessage = Lang.T("Запустите OBS Studio и обновите список", "Start OBS Studio and refresh the list");
                return;
            }
            if (App.Services.State.SelectedGameProcess == null)
            {
                App.Services.State.StatusMessage = Lang.T("Запустите игру и обновите список", "Start a game and refresh the list");
                return;
            }
        }

        // Current options are saved before the boost starts.
        App.Services.SaveSettings();
        await App.Services.StartStreamBoostAsync();
    }

    private void Balance_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // The picked mode is the one stream mode starts with.
        App.Services.State.SelectedStreamBalance = StreamBalanceOption.Resolve(App.Services.State.Settings.StreamBalanceMode);
        App.Services.SaveSettings();
    }

    private void OptionChanged_Click(object sender, RoutedEventArgs e)
    {
        App.Services.SaveSettings();
    }
}
