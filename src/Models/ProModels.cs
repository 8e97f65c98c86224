using System.Collections.Generic;
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record ProCategory(string Id, string Name, string Subtitle, string Icon)
{
    public string? NameEn    { get; set; }
    public string? SubtitleEn { get; set; }

    /// <summary>
    /// Falls back to Name when English is off or NameEn is null, empty or whitespace; the static
    /// UseEnglish flag is read on each get.
    /// </summary>
    public string DisplayName =>
        ProTweakItem.UseEnglish && !string.IsNullOrWhiteSpace(NameEn) ? NameEn! : Name;

    public string DisplaySubtitle =>
        ProTweakItem.UseEnglish && !string.IsNullOrWhiteSpace(SubtitleEn) ? SubtitleEn! : Subtitle;
}

public sealed record ProApplyItemResult(string Id, bool Success, string Message);

public sealed record ProApplyResult(
    int Requested,
    int Applied,
    int Failed,
    int Skipped,
    bool RestartRecommended,
    IReadOnlyList<ProApplyItemResult> Results)
{
    /// <summary>
    /// Only Failed decides this, so skipped items still count as success; for example, Requested 5,
    /// Applied 3, Skipped 2 and Failed 0 gives true.
    /// </summary>
    public bool Success => Failed == 0;
}

public sealed record ProRestoreResult(
    bool Success,
    int Restored,
    int Failed,
    bool RestartRecommended,
    string Message);

public sealed record PromptChoice(string Value, string Label);

public sealed class PromptControl : ObservableObject
{
    private bool _isOn;

    /// <summary>
    /// Starts as an empty string, so Value is never null before it is first set.
    /// </summary>
    private string _value = "";

    public required PromptControlId Id { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public bool Enabled { get; init; } = true;

    public IReadOnlyList<PromptChoice> Choices { get; init; } = [];

    /// <summary>
    /// With the default empty Choices this is false, so a control is a choice control only when at
    /// least one PromptChoice is supplied.
    /// </summary>
    public bool IsChoice => Choices.Count > 0;

    public bool IsOn
    {
        get => _isOn;
        set => SetProperty(ref _isOn, value);
    }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
