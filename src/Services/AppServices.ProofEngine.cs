using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    /// <summary>The last run the Proof Engine returned, usable or not.</summary>
    private ProofRun? _proofRun;

    /// <summary>
    /// The game's last 8 seconds of frames the stutter hunt already collects, so the gameplay
    /// check needs no capture of its own while the hunt runs; null when it does not run.
    /// </summary>
    private FrameCapture? FrameCollectorSnapshot() => StutterHunter.Active
        ? new FrameCapture { Outcome = ProofRunOutcome.Completed, FrameTimesMs = StutterHunter.RecentFrames(8), SourceName = "PresentMon" }
        : null;
}
