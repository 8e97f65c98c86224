using System.Diagnostics;

namespace AlveRex.Models;

/// <summary>
/// Priority class a background process had before the session lowered it.
/// </summary>
public sealed class BackgroundPrioritySnapshot
{
    public int ProcessId { get; init; }

    /// <summary>
    /// Checked before restoring, so a reused process id is left alone.
    /// </summary>
    public string ExecutablePath { get; init; } = "";

    public ProcessPriorityClass Priority { get; init; }
}
