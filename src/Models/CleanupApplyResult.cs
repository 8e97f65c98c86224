namespace AlveRex.Models;

/// <summary>The outcome of one cleanup run; the manifest lists every deleted file.</summary>
public sealed record CleanupApplyResult(bool Success, long DeletedBytes, int DeletedFileCount, int SkippedFileCount, string ManifestPath, string Message);
