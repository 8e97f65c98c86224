/*
 * Holds the records behind rollback points: a per-action record with a JSON snapshot, and a list
 * item that turns a backup's counts, changed action names, size and restore time into display
 * text.
 */
using System.Text.Json.Nodes;
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// All properties are settable, and Snapshot starts as an empty JSON object rather than null.
/// </summary>
public sealed class ActionBackupRecord
{
    public required string ActionId { get; set; }

    public required string ActionName { get; set; }

    public bool Applied { get; set; }

    public bool Restored { get; set; }

    public JsonObject Snapshot { get; set; } = new();

    public string Message { get; set; } = "";
}

public sealed record BackupListItem(
    string Id,
    string FolderPath,
    DateTimeOffset CreatedUtc,
    string GamePluginId,
    string ProfileId,
    string MachineSummary,
    string Label,
    int AppliedActionCount,
    int PendingActionCount,
    bool Completed,
    DateTimeOffset? RestoredUtc)
{
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? Lang.T("Точка отката", "Restore point") : Label;

    /// <summary>
    /// A point counts as restored once it has a restore time or has no actions left pending.
    /// </summary>
    public bool IsRestored => RestoredUtc.HasValue || PendingActionCount == 0;

    /// <summary>
    /// With no applied actions, the "no system changes" label wins even over IsRestored; otherwise
    /// the point shows restored or ready for rollback. These labels are literal Russian strings.
    /// </summary>
    public string StatusText => AppliedActionCount == 0
        ? "БЕЗ СИСТЕМНЫХ ИЗМЕНЕНИЙ"
        : (IsRestored ? "ВОССТАНОВЛЕНО" : "ГОТОВО К ОТКАТУ");

    public string ChangedText
    {
        get
        {
            if (ChangedActions.Count == 0)
            {
                return Lang.T("системных изменений не было", "no system changes were made");
            }

            // Shows at most four names: with six changed actions it prints the first four followed
            // by "and 2 more".
            var visibleNames = ChangedActions.Take(4).ToArray();
            var hidden = ChangedActions.Count - visibleNames.Length;
            var names = string.Join(", ", visibleNames);
            return hidden > 0
                ? Lang.T($"{names} и ещё {hidden}", $"{names} and {hidden} more")
                : names;
        }
    }

    public IReadOnlyList<string> ChangedActions { get; init; } = [];

    public long SizeBytes { get; init; }

    /// <summary>
    /// A size of zero or less shows a dash instead of a formatted byte count.
    /// </summary>
    public string SizeText => SizeBytes <= 0 ? "—" : CleanupAnalysis.FormatBytes(SizeBytes);
}
