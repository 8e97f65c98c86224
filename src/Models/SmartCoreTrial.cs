namespace AlveRex.Models;

/// <summary>
/// One Smart Core action applied on trial against a captured baseline state. EntryIds are the
/// rollback entries the trial created; undoing them restores the baseline. Changed is false when
/// applying found nothing to change.
/// </summary>
public sealed class SmartCoreTrial
{
    public string ActionId { get; init; } = "";
    public string BaselineStateKey { get; init; } = "";
    public IReadOnlyList<string> EntryIds { get; init; } = [];
    public bool Changed { get; init; }
}
