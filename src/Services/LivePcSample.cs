/*
 * Holds one immutable snapshot of live PC readings (frames, CPU, GPU, memory, background I/O,
 * jitter, candidate targets), plus a record pairing an adaptive action with its reason and
 * optional target.
 */
using AlveRex.Models;

namespace AlveRex.Services;

public sealed record LivePcSample(
    double AtSeconds, int CaptureGeneration, int RenderingProcessId, bool Fresh, bool WindowReady, bool Foreground,
    ProofMetrics Frames, double? CpuPercent, double? GpuPercent, double? AvailableRamGb, double? VramPercent,
    double? BackgroundIoBytesPerSecond, double? JitterMs, StutterRescueTarget? Candidate)
{
    /// <summary>
    /// Window bounds default to NaN so an unset window differs from one starting at zero; NaN
    /// compares false with everything, so test it with double.IsNaN.
    /// </summary>
    public double WindowStartSeconds { get; init; } = double.NaN;

    public double WindowEndSeconds { get; init; } = double.NaN;

    /// <summary>
    /// Defaults to ProofMetrics.Empty, so readers get a value rather than null when no quick window
    /// was set.
    /// </summary>
    public ProofMetrics QuickFrames { get; init; } = ProofMetrics.Empty;

    public double QuickWindowStartSeconds { get; init; } = double.NaN;

    public double QuickWindowEndSeconds { get; init; } = double.NaN;

    public bool FrameThreadSaturated { get; init; }

    public StutterRescueTarget? DiskCandidate { get; init; }

    public string CaptureStatus { get; init; } = "";

    public string ObservedBackgroundName { get; init; } = "";

    public double? ObservedBackgroundCpuPercent { get; init; }

    public double WindowProgressSeconds { get; init; }

    public string CandidateBlockedReason { get; init; } = "";

    public double? PagesInPerSecond { get; init; }

    public string MemoryHolderName { get; init; } = "";

    public ulong MemoryHolderBytes { get; init; }

    public double BackgroundCpuTotalPercent { get; init; }
}

/// <summary>
/// Target defaults to null, so callers can leave it out for actions without a target.
/// </summary>
public sealed record LiveAdaptiveDecision(LiveAdaptiveAction Action, string Reason, StutterRescueTarget? Target = null);
