namespace AlveRex.Models;

/// <summary>The game's own frame feed over the same window: how fast it ran and what share of frames hitched.</summary>
public sealed record StreamGameFrames(bool Measured, int FrameCount, double AverageFps, double OnePercentLowFps, double SpikePercent)
{
    public static StreamGameFrames NotMeasured => new(false, 0, 0, 0, 0);
}
