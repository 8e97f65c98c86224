using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Statistics for one measured phase of the jitter and throttling probe.</summary>
public sealed class LatencyPhaseStats
{
    public required string PhaseId { get; init; }

    public required string Title { get; init; }

    public int Sent { get; set; }

    public int Received { get; set; }

    public double AverageMs { get; set; }

    public double MedianMs { get; set; }

    public double MinMs { get; set; }

    public double MaxMs { get; set; }

    /// <summary>Jitter in milliseconds.</summary>
    public double JitterMs { get; set; }

    /// <summary>Replies that arrived out of order.</summary>
    public int OutOfOrder { get; set; }

    public IReadOnlyList<double> Samples { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Clamped at zero so that more replies than sends, such as duplicates, never yields negative
    /// loss.
    /// </summary>
    public int Lost => Math.Max(0, Sent - Received);

    /// <summary>
    /// Zero sends gives 0% rather than a division by zero. Example: 100 sent and 97 received gives
    /// 3%.
    /// </summary>
    public double LossPercent => Sent <= 0 ? 0 : Lost * 100.0 / Sent;

    /// <summary>True when the loss looks like refusals by the probe server rather than loss on the link.</summary>
    public bool SuspectedThrottling { get; set; }

    /// <summary><see cref="LossPercent"/> minus <see cref="ThrottleBaselinePercent"/>, or zero when throttling is suspected.</summary>
    public double EffectiveLossPercent => SuspectedThrottling ? 0 : Math.Max(0, LossPercent - ThrottleBaselinePercent);

    /// <summary>Loss percent expected from throttling alone.</summary>
    public double ThrottleBaselinePercent { get; set; }

    /// <summary>Note for the losses table, or empty text when nothing special applies.</summary>
    public string LossNote => SuspectedThrottling
        ? Lang.T("часть ответов не пришла из-за ограничения сервера, а не потерь канала", "some replies were refused by the probe server rather than lost on the link")
        : string.Empty;

    /// <summary>
    /// With no replies the statistics hold no real value, so each column shows a dash instead.
    /// </summary>
    public string AverageText => Received <= 0 ? "—" : $"{AverageMs:0}";

    public string MedianText => Received <= 0 ? "—" : $"{MedianMs:0}";

    public string MinText => Received <= 0 ? "—" : $"{MinMs:0}";

    public string MaxText => Received <= 0 ? "—" : $"{MaxMs:0}";

    /// <summary>
    /// Jitter needs at least two replies, so a single reply shows a dash.
    /// </summary>
    public string JitterText => Received <= 1 ? "—" : $"{JitterMs:0.0}";

    public string LossText => Sent <= 0 ? "—" : $"{Lost}";

    public string OutOfOrderText => Sent <= 0 ? "—" : $"{OutOfOrder}";

    /// <summary>Column text for the sample count.</summary>
    public string SampleText => $"{Received} / {Sent}{Lang.T(" пакетов", " packets")}";
}
