namespace AlveRex.Models;

/// <summary>
/// What the route shows: the selected path, both measurements and, while the relay runs, its
/// tunnel telemetry. The default instance is DIRECT with nothing measured.
/// </summary>
public sealed class GameRouteSnapshot
{
    public GameRouteMode Mode { get; init; } = GameRouteMode.Direct;
    public string GameName { get; init; } = "";
    public IReadOnlyList<GameRouteEndpoint> Endpoints { get; init; } = [];
    public RouteMetric Direct { get; init; } = new();
    public RouteMetric Relay { get; init; } = new();
    public bool RelayAvailable { get; init; }
    public string SelectedRoute { get; init; } = "DIRECT";
    public bool Active { get; init; }
    public string Reason { get; init; } = "";
    public string Phase { get; init; } = "";
    public DateTimeOffset? SessionStartedUtc { get; init; }
    public DateTimeOffset? LastHandshakeUtc { get; init; }
    public long ReceivedBytes { get; init; }
    public long SentBytes { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
}
