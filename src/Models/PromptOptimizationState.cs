/*
 * Turns a typed request into a settings plan and tracks whether the user may act on it. The plan
 * record maps its scenario to a navigation route and a localized action label, and answers control
 * lookups by id. The state class holds the query, the current plan, a status line, the busy,
 * allowed and active flags, and the selected game and encoder processes. Each setter that feeds a
 * derived flag calls NotifyActions, so bindings to CanEdit, CanAct and CanRestore refresh whenever
 * an input changes.
 */
using System.Collections.ObjectModel;
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record PromptOptimizationPlan(
    string Request,
    PromptScenario Scenario,
    string Title,
    string Summary,
    string? RequestedGameId,
    string? RequestedGameName,
    IReadOnlyList<PromptControl> Controls,
    IReadOnlyList<string> Notes,
    bool NetworkRequested = false)
{
    /// <summary>
    /// Game and Stream both need a game process, but only Stream also needs an encoder process;
    /// CanApply is simply the same test as NeedsGame.
    /// </summary>
    public bool NeedsGame => Scenario is PromptScenario.Game or PromptScenario.Stream;
    public bool NeedsObs => Scenario == PromptScenario.Stream;
    public bool CanApply => NeedsGame;
    /// <summary>
    /// Only Network, Cleanup, Proof and Restore map to a non-empty route, so only those four
    /// scenarios report HasRoute.
    /// </summary>
    public bool HasRoute => Route.Length > 0;
    public IReadOnlyList<string> Recognized { get; init; } = [];

    public string Route => Scenario switch
    {
        PromptScenario.Network => "latency",
        PromptScenario.Cleanup => "deepclean",
        PromptScenario.Proof => "proof",
        PromptScenario.Restore => "restore",
        _ => ""
    };

    public string ActionText => Scenario switch
    {
        PromptScenario.Stream => Lang.T("Включить для этой сессии", "Start for this session"),
        PromptScenario.Game => Lang.T("Запустить защищённую сессию", "Start a protected session"),
        PromptScenario.Network => Lang.T("Открыть диагностику сети", "Open network diagnostics"),
        PromptScenario.Cleanup => Lang.T("Проверить файлы для очистки", "Review cleanup candidates"),
        PromptScenario.Proof => Lang.T("Открыть Proof Engine", "Open Proof Engine"),
        PromptScenario.Restore => Lang.T("Выбрать точку восстановления", "Choose a restore point"),
        _ => Lang.T("Уточните задачу", "Describe the task more specifically")
    };

    /// <summary>
    /// A control id that is absent gives false here and an empty string in Choice; if ids repeat,
    /// the first matching control wins.
    /// </summary>
    public bool Toggle(PromptControlId id) => Controls.FirstOrDefault(c => c.Id == id)?.IsOn ?? false;
    public string Choice(PromptControlId id) => Controls.FirstOrDefault(c => c.Id == id)?.Value ?? "";
}

public sealed class PromptOptimizationState : ObservableObject
{
    private string _query = "";
    private PromptOptimizationPlan? _plan;
    private string _status = Lang.T(
        "Опишите, чему дать приоритет. Сначала появится карточка настроек.",
        "Describe what should take priority. A settings card appears first.");
    private bool _busy, _allowed = true, _active;
    private GameProcessCandidate? _game;
    private StreamProcessCandidate? _obs;

    /// <summary>
    /// The query setter notifies the action flags because CanAct compares the trimmed query with
    /// the plan's request.
    /// </summary>
    public string Query { get => _query; set { if (SetProperty(ref _query, value)) NotifyActions(); } }
    public PromptOptimizationPlan? Plan { get => _plan; set { if (SetProperty(ref _plan, value)) NotifyActions(); } }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public bool IsBusy { get => _busy; set { if (SetProperty(ref _busy, value)) NotifyActions(); } }
    public bool Active { get => _active; set { if (SetProperty(ref _active, value)) NotifyActions(); } }
    public bool Allowed
    {
        get => _allowed;
        // Locked is computed from Allowed and has no setter of its own, so its change event is
        // raised here.
        set { if (SetProperty(ref _allowed, value)) { NotifyActions(); OnPropertyChanged(nameof(Locked)); } }
    }
    public bool Locked => !Allowed;
    public bool CanEdit => Allowed && !IsBusy && !Active;
    /// <summary>
    /// The plan counts only while it still matches the text: a request of "stream" with the query
    /// "stream  " passes after Trim, but editing it to "stream obs" turns CanAct off until a new
    /// plan is built.
    /// </summary>
    public bool CanAct => CanEdit && Plan is { Scenario: not PromptScenario.Unknown }
                          && Query.Trim() == Plan.Request
                          && (!Plan.NeedsGame || SelectedGame is not null)
                          && (!Plan.NeedsObs || SelectedObs is not null);
    /// <summary>
    /// Restoring ignores Allowed and needs only an active session that is not busy.
    /// </summary>
    public bool CanRestore => !IsBusy && Active;
    public ObservableCollection<GameProcessCandidate> Games { get; } = [];
    public ObservableCollection<StreamProcessCandidate> Encoders { get; } = [];
    public GameProcessCandidate? SelectedGame { get => _game; set { if (SetProperty(ref _game, value)) NotifyActions(); } }
    public StreamProcessCandidate? SelectedObs { get => _obs; set { if (SetProperty(ref _obs, value)) NotifyActions(); } }

    /// <summary>
    /// Status is the one settable property that never calls this, since no flag depends on it.
    /// </summary>
    private void NotifyActions()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(CanRestore));
    }
}
