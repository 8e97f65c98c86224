namespace AlveRex.Models;

/// <summary>
/// One poll of a running game session: the game process's own load and the live connection
/// reading it was polled with. The default instance (no session) has nothing measured.
/// </summary>
public sealed class GameSessionLiveMetrics
{
    public DateTimeOffset SampledUtc { get; init; }
    public double GameCpuPercent { get; init; }
    public double GameWorkingSetGb { get; init; }
    public RealtimeLatencySnapshot? Latency { get; init; }
}
