namespace AlveRex.Models;

/// <summary>
/// manifest.json of one backup folder: which plan ran on which machine, and every action's own
/// restore snapshot. BackupService reads schema versions 1 to 3 and writes the current one.
/// </summary>
public sealed class BackupManifest
{
    public int SchemaVersion { get; set; } = 3;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; set; }
    public string GamePluginId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string MachineSummary { get; set; } = "";
    public string? Label { get; set; }
    public List<ActionBackupRecord> Actions { get; set; } = [];
    public bool Completed { get; set; }
    public DateTimeOffset? RestoredUtc { get; set; }
    public string Notes { get; set; } = "";
}
