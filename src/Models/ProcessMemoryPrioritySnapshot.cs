namespace AlveRex.Models;

/// <summary>
/// Memory priority (a single level 0-7) a process had before it was changed.
/// </summary>
public sealed class ProcessMemoryPrioritySnapshot
{
    public int ProcessId { get; init; }

    /// <summary>
    /// Checked before restoring, so a reused process id is left alone.
    /// </summary>
    public string ExecutablePath { get; init; } = "";

    public uint Priority { get; init; }
}
