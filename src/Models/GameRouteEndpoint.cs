namespace AlveRex.Models;

/// <summary>
/// A confirmed game server address and port, with where it was learned (game log, connection table).
/// </summary>
public sealed record GameRouteEndpoint(string Address, int Port, string Source);
