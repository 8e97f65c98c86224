namespace AlveRex.Models;

/// <summary>
/// What a running game session reports: which process it holds and what it found about the game's
/// main thread and memory. The default instance is no session.
/// </summary>
public sealed class GameSessionSnapshot
{
    public bool Active { get; init; }
    public int ProcessId { get; init; }
    public int BackgroundProcesses { get; init; }
    public bool GameMemoryProtected { get; init; }
    public bool FrameThreadSaturated { get; init; }
    public double FrameThreadCoreShare { get; init; }
}
