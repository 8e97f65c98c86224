/*
 * Holds one capture's result: an outcome, a message and per-frame lists of frame time, GPU busy
 * time and display latency in milliseconds.
 */
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Services;

public sealed class FrameCapture
{
    /// <summary>
    /// Defaults to Failed, so a capture built without setting Outcome reads as failed.
    /// </summary>
    public ProofRunOutcome Outcome { get; init; } = ProofRunOutcome.Failed;
    public string Message { get; init; } = "";
    public IReadOnlyList<double> FrameTimesMs { get; init; } = [];

    public IReadOnlyList<double> GpuBusyMs { get; init; } = [];

    /// <summary>Задержка показа кадра на экран — пустая, когда PresentMon её не отдал.</summary>
    public IReadOnlyList<double> DisplayLatencyMs { get; init; } = [];

    public string DisplayLatencyColumn { get; init; } = "";

    public int RowsSeen { get; init; }
    public bool TargetExited { get; init; }

    public string SourceName { get; init; } = "";
}
