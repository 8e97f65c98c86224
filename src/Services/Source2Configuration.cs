/*
 * Plain data types for a Source 2 config edit: the settings to apply, the changes made, and a
 * result that records the target file's original attributes and write time, its backup with a
 * hash, and an outcome message.
 */
using System.IO;
using System.Security.Cryptography;

namespace AlveRex.Services;

public sealed record Source2Setting(string Key, string Value, string Reason, bool NeverRaise = false);
public sealed record Source2Change(string Key, string From, string To, string Reason);

public sealed class Source2ConfigResult
{
    public string Path { get; set; } = "";
    public int OriginalAttributes { get; set; }
    public DateTimeOffset? OriginalWriteTimeUtc { get; set; }
    public string BackupPath { get; set; } = "";
    public string BackupSha256 { get; set; } = "";
    public bool Changed { get; set; }
    public IReadOnlyList<Source2Change> Changes { get; set; } = Array.Empty<Source2Change>();
    public string Message { get; set; } = "";
}
