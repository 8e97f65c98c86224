namespace AlveRex.Models;

/// <summary>
/// Outcome of a game session start. RequiresElevation asks the caller to offer an administrator
/// restart.
/// </summary>
public sealed record GameSessionStartResult(bool Success, bool RequiresElevation, string Message);
