namespace AlveRex.Models;

/// <summary>
/// Power-throttling (EcoQoS) state a background process had before it was throttled.
/// </summary>
public sealed class BackgroundPowerQosSnapshot
{
    public int ProcessId { get; init; }

    /// <summary>
    /// Checked before restoring, so a reused process id is left alone.
    /// </summary>
    public string ExecutablePath { get; init; } = "";

    public uint Version { get; init; }

    public uint ControlMask { get; init; }

    public uint StateMask { get; init; }
}
