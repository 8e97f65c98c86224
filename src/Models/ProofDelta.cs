using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// One metric of a Before/After comparison. Change and CountsTowardVerdict are the Proof Engine's
/// judgement; a metric that does not count is shown for information only. Before/After are null
/// when the run did not measure the metric.
/// </summary>
public sealed record ProofDelta(
    string Key,
    string Title,
    double? Before,
    double? After,
    ProofChange Change,
    bool CountsTowardVerdict)
{
    public string ChangeText => Change switch
    {
        ProofChange.Better => Lang.T("лучше", "better"),
        ProofChange.Worse => Lang.T("хуже", "worse"),
        ProofChange.Same => Lang.T("без изменений", "unchanged"),
        _ => Lang.T("нет данных", "no data")
    };
}
