/*
 * Holds one game file's path, backup file, SHA-256 hash, attributes and write time; strings
 * default to empty and the time may be null.
 */
namespace AlveRex.Services;

public sealed class InitialGameFileSnapshot
{
    public string GameId { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string BackupFile { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public int OriginalAttributes { get; set; }
    public DateTimeOffset? OriginalWriteTimeUtc { get; set; }
}
