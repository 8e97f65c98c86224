namespace AlveRex.Models;

/// <summary>
/// Default CPU sets a background process had before it was steered to efficient cores.
/// </summary>
public sealed class BackgroundCpuSetSnapshot
{
    public int ProcessId { get; init; }

    /// <summary>
    /// Checked before restoring, so a reused process id is left alone.
    /// </summary>
    public string ExecutablePath { get; init; } = "";

    /// <summary>
    /// Empty means the process had no default CPU sets; restoring it clears them again.
    /// </summary>
    public uint[] CpuSetIds { get; init; } = [];
}
