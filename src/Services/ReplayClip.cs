/*
 * Describes one replay file by path, UTC modification time and size, with a display label.
 */
using System.IO;
using AlveRex.Core;

namespace AlveRex.Services;

public sealed record ReplayClip(string Path, DateTime ModifiedUtc, long SizeBytes)
{
    public string DisplayName => $"{ModifiedUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {SizeBytes / 1024d / 1024d:0.0} MB · {System.IO.Path.GetFileName(Path)}";
}
