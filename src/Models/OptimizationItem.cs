/*
 * Describes one selectable system setting. Its identity, texts and safety flags are fixed at
 * creation, while its selection, state and status text change later and are assigned through the
 * base class's SetProperty with their property names.
 */
using AlveRex.Core;

namespace AlveRex.Models;

/// Одна настройка системы в списке оптимизаций.
public sealed class OptimizationItem : ObservableObject
{
    private bool _isSelected;
    private OptimizationItemState _state;
    /// <summary>
    /// New items start with the ready-to-apply status until a caller replaces it.
    /// </summary>
    private string _status = Lang.T("Готово к применению", "Ready to apply");

    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string Category { get; init; }

    public OptimizationSafety Safety { get; init; }

    public bool RequiresRestart { get; init; }

    public bool RequiresElevation { get; init; }

    public bool IsDestructive { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }

    public OptimizationItemState State
    {
        get => _state;
        set => SetProperty(ref _state, value, nameof(State));
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value, nameof(Status));
    }

    /// <summary>
    /// Safety values other than the three named here give an empty label.
    /// </summary>
    public string SafetyLabel => Safety switch
    {
        OptimizationSafety.Safe => Lang.T("БЕЗОПАСНО", "SAFE"),
        OptimizationSafety.Optional => Lang.T("ПО ЖЕЛАНИЮ", "OPTIONAL"),
        OptimizationSafety.Experimental => Lang.T("ТЕСТ", "TEST"),
        _ => ""
    };

    /// <summary>
    /// Items created without a glyph get this default.
    /// </summary>
    public string IconGlyph { get; init; } = "\uE713";
}
