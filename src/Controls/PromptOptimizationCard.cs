using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Controls;

/// <summary>
/// Карточка по запросу: поле запроса, что программа из него поняла, переключатели сценария, выбор
/// игры и OBS, и одно действие. Показывает <see cref="PromptOptimizationState"/> из DataContext;
/// без ключа карточка скрыта совсем. Действия карточки (собрать, включить, вернуть) выполняет
/// программа: их части — в PromptOptimizationCard.Actions.cs.
/// </summary>
public sealed partial class PromptOptimizationCard : Border
{
    private readonly StackPanel _body = new();
    private readonly TextBox _query = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 38, Padding = new Thickness(8, 6, 8, 6) };
    private readonly TextBlock _status = Line("", 12.5, "Brush.TextSecondary");
    private readonly Button _build = ActionButton(Lang.T("Собрать карточку", "Build the card"), false);
    private readonly Button _act = ActionButton("", true);
    private readonly Button _restore = ActionButton(Lang.T("Остановить и вернуть", "Stop and restore"), false);
    private readonly List<(FrameworkElement Input, PromptControl Control)> _inputs = [];
    private readonly List<FrameworkElement> _pickers = [];
    private PromptOptimizationState? _state;

    public PromptOptimizationCard()
    {
        CornerRadius = new CornerRadius(16);
        Padding = new Thickness(18);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "Brush.CardSurface");
        SetResourceReference(BorderBrushProperty, "Brush.CardEdge");
        Child = _body;
        _build.Margin = new Thickness(10, 0, 0, 0);
        _build.Click += (_, _) => Build();
        _act.Click += (_, _) => { if (_state?.Plan is { } plan) Act(plan); };
        _restore.Click += (_, _) => Restore();
        // The card follows its state while it is on screen; the state outlives the card, so the
        // subscription is dropped on unload.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) => { if (IsLoaded) Attach(); };
    }

    /// <summary>The state when the card sits where the DataContext is something else; see the Actions part.</summary>
    partial void ResolveState(ref PromptOptimizationState? state);
    partial void Build();
    partial void Act(PromptOptimizationPlan plan);
    partial void Restore();

    private void Attach()
    {
        var state = DataContext as PromptOptimizationState;
        ResolveState(ref state);
        if (!ReferenceEquals(state, _state))
        {
            Detach();
            _state = state;
            if (state is not null)
            {
                state.PropertyChanged += StateChanged;
                _query.SetBinding(TextBox.TextProperty, new Binding(nameof(PromptOptimizationState.Query)) { Source = state, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
        }
        Rebuild();
    }

    private void Detach()
    {
        if (_state is null) return;
        _state.PropertyChanged -= StateChanged;
        BindingOperations.ClearBinding(_query, TextBox.TextProperty);
        _state = null;
    }

    private void StateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PromptOptimizationState.Plan) or nameof(PromptOptimizationState.Allowed)) Rebuild();
        else UpdateFlags();
    }

    private void Rebuild()
    {
        var state = _state;
        // Without a key the card takes no room at all, rather than showing disabled controls.
        Visibility = state is { Allowed: true } ? Visibility.Visible : Visibility.Collapsed;
        _body.Children.Clear();
        _inputs.Clear();
        _pickers.Clear();
        if (state is null) return;
        var plan = state.Plan;
        _body.Children.Add(Line(plan?.Title ?? Lang.T("Карточка по запросу", "Request card"), 18, "Brush.TextPrimary", FontWeights.SemiBold));
        _body.Children.Add(Line(Lang.T("Запрос", "Request"), 12, "Brush.TextSecondary", margin: new Thickness(0, 10, 0, 4)));
        var queryRow = new DockPanel();
        DockPanel.SetDock(_build, Dock.Right);
        Detached(_build, _query);
        queryRow.Children.Add(_build);
        queryRow.Children.Add(_query);
        _body.Children.Add(queryRow);
        if (plan is not null)
        {
            _body.Children.Add(Line(plan.Summary, 13, "Brush.TextSecondary", margin: new Thickness(0, 12, 0, 0)));
            if (plan.Recognized.Count > 0)
            {
                _body.Children.Add(Line(Lang.T("Что понято", "What was understood"), 12, "Brush.TextSecondary", FontWeights.SemiBold, new Thickness(0, 12, 0, 2)));
                foreach (var line in plan.Recognized) _body.Children.Add(Line("• " + line, 13, "Brush.TextPrimary"));
            }
            foreach (var control in plan.Controls) _body.Children.Add(ControlRow(control));
            if (plan.NeedsGame) _body.Children.Add(Picker(Lang.T("Игра", "Game"), state.Games, nameof(PromptOptimizationState.SelectedGame), state));
            if (plan.NeedsObs) _body.Children.Add(Picker("OBS", state.Encoders, nameof(PromptOptimizationState.SelectedObs), state));
            foreach (var note in plan.Notes) _body.Children.Add(Line(note, 12, "Brush.TextSecondary", margin: new Thickness(0, 6, 0, 0)));
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        Detached(_act, _restore, _status);
        actions.Children.Add(_act);
        actions.Children.Add(_restore);
        _body.Children.Add(actions);
        _body.Children.Add(_status);
        UpdateFlags();
    }

    /// <summary>Enabled states, the action label and the status line, which change without a new plan.</summary>
    private void UpdateFlags()
    {
        if (_state is not { } state) return;
        var plan = state.Plan;
        _query.IsEnabled = _build.IsEnabled = state.CanEdit;
        foreach (var (input, control) in _inputs) input.IsEnabled = control.Enabled && state.CanEdit;
        foreach (var picker in _pickers) picker.IsEnabled = state.CanEdit;
        _act.Visibility = plan is { Scenario: not PromptScenario.Unknown } ? Visibility.Visible : Visibility.Collapsed;
        _act.Content = plan?.ActionText ?? "";
        // A plan that opens a screen changes nothing, so it only needs an idle card; one that
        // applies needs every selection CanAct checks.
        _act.IsEnabled = plan is not null && (plan.CanApply ? state.CanAct : plan.HasRoute && state.CanEdit);
        _restore.Visibility = state.Active ? Visibility.Visible : Visibility.Collapsed;
        _restore.IsEnabled = state.CanRestore;
        _status.Text = state.Status;
    }

    private FrameworkElement ControlRow(PromptControl control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        FrameworkElement input;
        if (control.IsChoice)
        {
            var choice = new ComboBox { Width = 220, ItemsSource = control.Choices, DisplayMemberPath = nameof(PromptChoice.Label), SelectedValuePath = nameof(PromptChoice.Value) };
            choice.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(PromptControl.Value)) { Source = control, Mode = BindingMode.TwoWay });
            input = choice;
        }
        else
        {
            var toggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(PromptControl.IsOn)) { Source = control, Mode = BindingMode.TwoWay });
            input = toggle;
        }
        DockPanel.SetDock(input, Dock.Right);
        _inputs.Add((input, control));
        row.Children.Add(input);
        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(Line(control.Title, 13.5, "Brush.TextPrimary", FontWeights.SemiBold));
        text.Children.Add(Line(control.Description, 12, "Brush.TextSecondary"));
        row.Children.Add(text);
        return row;
    }

    private FrameworkElement Picker(string title, System.Collections.IEnumerable items, string selected, PromptOptimizationState state)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var box = new ComboBox { Width = 260, ItemsSource = items, DisplayMemberPath = nameof(GameProcessCandidate.DisplayName) };
        box.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Source = state, Mode = BindingMode.TwoWay });
        DockPanel.SetDock(box, Dock.Right);
        _pickers.Add(box);
        row.Children.Add(box);
        row.Children.Add(Line(title, 13.5, "Brush.TextPrimary", FontWeights.SemiBold));
        return row;
    }

    /// <summary>The kept elements are moved between rebuilt panels, so they leave the old one first.</summary>
    private static void Detached(params FrameworkElement[] elements)
    {
        foreach (var element in elements) (element.Parent as Panel)?.Children.Remove(element);
    }

    private static TextBlock Line(string text, double size, string brush, FontWeight? weight = null, Thickness? margin = null)
    {
        var line = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        line.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return line;
    }

    private static Button ActionButton(string text, bool primary)
    {
        var button = new Button { Content = text, MinHeight = 36, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 10, 6) };
        button.SetResourceReference(StyleProperty, primary ? "PrimaryButton" : "SecondaryButton");
        return button;
    }
}
