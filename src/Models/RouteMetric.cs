using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// One path's measurement. It counts as measured only with an average and at least one reply; an
/// unmeasured metric keeps in Method why it is missing.
/// </summary>
public sealed class RouteMetric
{
    public double? AverageMs { get; init; }
    public double? P95Ms { get; init; }
    public double? JitterMs { get; init; }
    public double LossPercent { get; init; }
    public int Samples { get; init; }
    public string Method { get; init; } = "";

    public bool Available => AverageMs.HasValue && Samples > 0;

    public string Summary => Available
        ? $"{AverageMs:0.0} ms, p95 {P95Ms:0.0} ms, jitter {JitterMs:0.0} ms, loss {LossPercent:0.#}%, n={Samples}"
        : Lang.T("нет замера", "not measured") + (string.IsNullOrWhiteSpace(Method) ? "" : ": " + Method);
}
