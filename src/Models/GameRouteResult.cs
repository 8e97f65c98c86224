namespace AlveRex.Models;

/// <summary>
/// Outcome of a route start. RequiresElevation asks the caller to offer an administrator restart.
/// </summary>
public sealed record GameRouteResult(bool Success, bool RequiresElevation, string Message);
