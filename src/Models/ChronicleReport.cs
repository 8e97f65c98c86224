/*
 * Reports a comparison of two recorded runs of one game: the earlier and the later ProofRun, the
 * scene conditions and a ranked list of what changed between them. Headline, Explanation and the
 * drop percentages are supplied from outside. The computed properties only format what is stored.
 */
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Насколько изменение участвует в просадке.</summary>
public sealed record ChronicleChange(ChronicleWeight Weight, string Title, string Detail)
{
    /// <summary>
    /// Any weight other than Direct or Likely reads as a plain change.
    /// </summary>
    public string WeightText => Weight switch
    {
        ChronicleWeight.Direct => Lang.T("Это и есть причина", "This is the cause"),
        ChronicleWeight.Likely => Lang.T("Вероятная причина", "Likely cause"),
        _ => Lang.T("Просто изменилось", "Simply changed"),
    };
}

/// <summary>Сравнение прошлого и недавнего замера одной игры и того, что изменилось между ними.</summary>
public sealed class ChronicleReport
{
    public string GameName { get; init; } = "";
    public string SceneKey { get; init; } = "";
    public ProofRun? Past { get; init; }
    public ProofRun? Recent { get; init; }
    public IReadOnlyList<ChronicleChange> Changes { get; init; } = Array.Empty<ChronicleChange>();

    public string ConditionsText
    {
        get
        {
            // A blank SceneKey yields an empty string instead of an empty join.
            if (string.IsNullOrWhiteSpace(SceneKey))
                return "";
            // Empty segments are dropped, but whitespace-only segments are kept. Only a segment
            // equal to "match", in any letter case, is replaced. "night|MATCH||low" becomes "night
            // · ", then the match text, then " · low".
            var parts = SceneKey.Split('|', StringSplitOptions.RemoveEmptyEntries);
            var mapped = parts.Select(part => part.Equals("match", StringComparison.OrdinalIgnoreCase)
                ? Lang.T("в матче", "in a match")
                : part);
            return string.Join(" · ", mapped);
        }
    }

    public string Headline { get; init; } = "";
    public string Explanation { get; init; } = "";
    public bool RegressionFound { get; init; }
    public double AverageDropPercent { get; init; }
    public double LowDropPercent { get; init; }
    public int DaysBetween { get; init; }

    public bool HasChanges => Changes.Count > 0;

    /// <summary>
    /// A missing run shows a dash. Otherwise the average FPS has one decimal and the UTC completion
    /// time is shown as a local day.month.year date.
    /// </summary>
    public string PastText => Past is null
        ? "—"
        : $"{Past.Metrics.AverageFps:0.0} FPS · {Past.CompletedUtc.ToLocalTime():dd.MM.yyyy}";

    public string RecentText => Recent is null
        ? "—"
        : $"{Recent.Metrics.AverageFps:0.0} FPS · {Recent.CompletedUtc.ToLocalTime():dd.MM.yyyy}";
}
