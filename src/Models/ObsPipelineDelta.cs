namespace AlveRex.Models;

/// <summary>
/// The frames each OBS stage handled and lost over a window. The counts are differences of two
/// readings; the rates, the buffer fill and the flags are those of the later reading.
/// </summary>
public sealed record ObsPipelineDelta(
    long RenderSkipped,
    long RenderTotal,
    long EncodeSkipped,
    long EncodeTotal,
    long SendDropped,
    long SendTotal,
    double Congestion,
    double ActiveFps,
    double TargetFps,
    double AverageFrameRenderMs,
    bool Streaming,
    bool HandedOff)
{
    public static ObsPipelineDelta Empty => new(0, 0, 0, 0, 0, 0, 0, 0, 0, 0, false, false);

    /// <summary>
    /// A stage whose counters went down (OBS or the output restarted in between) yields 0 of 0,
    /// so it reads as unmeasured rather than as clean.
    /// </summary>
    public static ObsPipelineDelta Between(ObsPipelineCounters earlier, ObsPipelineCounters later)
    {
        var render = Stage(earlier.RenderSkipped, earlier.RenderTotal, later.RenderSkipped, later.RenderTotal);
        var encode = Stage(earlier.EncodeSkipped, earlier.EncodeTotal, later.EncodeSkipped, later.EncodeTotal);
        var send = Stage(earlier.SendDropped, earlier.SendTotal, later.SendDropped, later.SendTotal);
        return new(render.Lost, render.Total, encode.Lost, encode.Total, send.Lost, send.Total,
            later.Congestion, later.ActiveFps, later.TargetFps, later.AverageFrameRenderMs, later.Streaming, later.HandedOff);
    }

    /// <summary>The totals of a whole run taken as one window, as read from OBS's log.</summary>
    public static ObsPipelineDelta Whole(ObsPipelineCounters counters) => new(
        counters.RenderSkipped, counters.RenderTotal, counters.EncodeSkipped, counters.EncodeTotal,
        counters.SendDropped, counters.SendTotal, counters.Congestion, counters.ActiveFps, counters.TargetFps,
        counters.AverageFrameRenderMs, counters.Streaming, counters.HandedOff);

    private static (long Lost, long Total) Stage(long lostBefore, long totalBefore, long lostAfter, long totalAfter)
        => lostAfter < lostBefore || totalAfter < totalBefore ? (0, 0) : (lostAfter - lostBefore, totalAfter - totalBefore);
}
