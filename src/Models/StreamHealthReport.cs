using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>The audit of the streaming app's settings: what was read, and the findings, costliest first.</summary>
public sealed record StreamHealthReport(bool Available, string SourceText, IReadOnlyList<StreamFinding> Findings)
{
    public static StreamHealthReport Unknown => new(false,
        Lang.T("Настройки эфира ещё не прочитаны", "The stream settings have not been read yet"), []);

    public int HeavyCount => Findings.Count(finding => finding.Cost == StreamCost.Heavy);

    public string HeadlineText => !Available
        ? Lang.T("Настройки эфира не разобраны", "The stream settings are not analysed")
        : Findings.Count == 0
            ? Lang.T("В настройках эфира ничего не отнимает кадры у игры", "Nothing in the stream settings takes frames from the game")
            : HeavyCount > 0
                ? Lang.T($"Дорогих настроек эфира: {HeavyCount}", $"Expensive stream settings: {HeavyCount}")
                : Lang.T($"Замечаний к настройкам эфира: {Findings.Count}", $"Stream settings notes: {Findings.Count}");
}
