using System.Windows.Input;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.ViewModels;

/// <summary>
/// What the Stream screen shows, read from the program's state that the stream services fill (stream
/// mode, live load, the pipeline report and the settings audit), and rebuilt when one of them changes.
/// </summary>
public sealed class StreamViewModel : ObservableObject
{
    private const string Good = "#35E6AE", Warn = "#FFB866", Alarm = "#FF6685", Muted = "#8B96B4";
    private readonly AppState _state;

    public StreamViewModel(AppState state)
    {
        _state = state;
        SelectObsProcessCommand = new AsyncRelayCommand(() => Select(state.ObsCandidates, state.SelectedObsProcess,
            item => state.SelectedObsProcess = item, Lang.T("Запустите OBS Studio и обновите список", "Start OBS Studio and refresh the list")));
        SelectGameProcessCommand = new AsyncRelayCommand(() => Select(state.GameCandidates, state.SelectedGameProcess,
            item => state.SelectedGameProcess = item, Lang.T("Запустите игру и обновите список", "Start a game and refresh the list")));
        State = Build();
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(AppState.StreamBoost) or nameof(AppState.StreamMetrics) or nameof(AppState.StreamHealth)
                or nameof(AppState.StreamPipeline) or nameof(AppState.SelectedObsProcess) or nameof(AppState.SelectedGameProcess)
                or nameof(AppState.SelectedStreamBalance) or nameof(AppState.Settings))) return;
            State = Build();
            OnPropertyChanged(string.Empty);
        };
    }

    public AppSettings Settings => _state.Settings;
    public StreamViewState State { get; private set; }
    public ICommand SelectObsProcessCommand { get; }
    public ICommand SelectGameProcessCommand { get; }
    /// <summary>Stream mode is on: the picks and the balance are locked until it stops.</summary>
    public bool IsBroadcastRunning => _state.StreamBoost.Active;
    public string StreamButtonText => IsBroadcastRunning ? Lang.T("Выключить", "Turn off") : Lang.T("Включить", "Turn on");
    public string StreamHeadlineText => _state.StreamBoost.StatusText;

    /// <summary>The pipeline verdict from OBS's counters, with what to do and how OBS is linked.</summary>
    public string StreamObsDetail => string.Join(" ", new[] { _state.StreamPipeline.Headline + ".", _state.StreamPipeline.Detail,
        _state.StreamPipeline.Fix, _state.StreamPipeline.Hint }.Where(text => text.Length > 0));

    /// <summary>The replay buffer runs in OBS, so the card names the OBS process it will use.</summary>
    public string ReplayPidText => ObsProcessId > 0 ? $"PID {ObsProcessId}" : Lang.T("OBS не запущен", "OBS is not running");
    public string ReplayPidForeground => ObsProcessId > 0 ? Good : Muted;

    private int ObsProcessId => _state.StreamBoost.Active ? _state.StreamBoost.ObsProcessId : _state.SelectedObsProcess?.ProcessId ?? 0;

    /// <summary>Moves the pick to the next running candidate, wrapping round; with none found, says what to start.</summary>
    private Task Select<T>(IList<T> candidates, T? current, Action<T> pick, string missing) where T : class
    {
        if (candidates.Count == 0) _state.StatusMessage = missing;
        else pick(candidates[(candidates.IndexOf(current!) + 1) % candidates.Count]);
        return Task.CompletedTask;
    }

    private StreamViewState Build()
    {
        var (boost, balance, metrics, health) = (_state.StreamBoost, _state.SelectedStreamBalance, _state.StreamMetrics, _state.StreamHealth);
        var (obs, game) = (_state.SelectedObsProcess, _state.SelectedGameProcess);
        // The settings audit: each finding coloured by its cost, or one pill with the audit's verdict.
        IEnumerable<(string, string, string)> findings = health.Findings.Count > 0
            ? health.Findings.Select(item => (item.Title, $"{item.Detail} {item.Fix}", item.Cost switch { StreamCost.Heavy => Alarm, StreamCost.Noticeable => Warn, _ => Muted }))
            : [(health.HeadlineText, health.SourceText, health.Available ? Good : Muted)];
        return new(
            boost.Active ? $"{boost.ModeText} · {boost.SplitText}" : $"{balance.Name} · {balance.Description}",
            obs is null ? Lang.T("OBS не найден", "OBS not found") : $"{obs.DisplayName} · PID {obs.ProcessId}",
            game is null ? Lang.T("Игра не выбрана", "No game picked") : $"{game.DisplayName} · PID {game.ProcessId}",
            boost.Active ? "" : obs is null ? Lang.T("Запустите OBS Studio и обновите список", "Start OBS Studio and refresh the list")
                : game is null ? Lang.T("Запустите игру и обновите список", "Start a game and refresh the list") : "",
            new(Chips(_state.StreamPipeline.Stages.Select(stage => (stage.Name, $"{stage.ValueText} · {stage.Note}", stage.AccentHex)), 3),
                $"{metrics.HealthText} · {metrics.DetailText}", metrics.AccentHex, Chips(findings, 2)));
    }

    /// <summary>Pills laid out row by row in the given number of columns, tinted with their accent.</summary>
    private static IReadOnlyList<StreamChip> Chips(IEnumerable<(string Name, string Detail, string Accent)> items, int columns)
        => items.Select((item, index) => new StreamChip(item.Name, item.Detail, "#26" + item.Accent[1..], item.Accent, index / columns, index % columns)).ToList();
}

/// <summary>The State.* part of the Stream screen.</summary>
public sealed record StreamViewState(string StreamBalanceSummary, string SelectedObsText, string SelectedGameText, string SelectionWarning, StreamLiveHealth StreamHealth);

/// <summary>The live row: the pipeline stages, how the cores are shared, and the findings of the settings audit.</summary>
public sealed record StreamLiveHealth(IReadOnlyList<StreamChip> Components, string CoreHeadline, string CoreForeground, IReadOnlyList<StreamChip> EncoderComponents);

/// <summary>One pill: its text, its tooltip, its colours and its cell in the row.</summary>
public sealed record StreamChip(string Name, string Detail, string Background, string Foreground, int GridRow, int GridColumn);
