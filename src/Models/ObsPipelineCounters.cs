namespace AlveRex.Models;

/// <summary>
/// One reading of OBS's pipeline counters: running totals since the output started, plus the
/// send-buffer fill (0..1), the canvas frame rates and the average render time at that moment.
/// </summary>
public sealed record ObsPipelineCounters(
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
    bool HandedOff);
