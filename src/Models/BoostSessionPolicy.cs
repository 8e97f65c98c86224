namespace AlveRex.Models;

/// <summary>
/// Session-wide rules the boost runners follow. A default instance protects nothing extra.
/// </summary>
public sealed class BoostSessionPolicy
{
    /// <summary>
    /// Keeps the streaming encoder (processes named obs*) out of working-set trimming.
    /// </summary>
    public bool ProtectEncoder { get; init; }
}
