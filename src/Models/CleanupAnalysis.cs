using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>What a cleanup would free, found without deleting anything.</summary>
public sealed class CleanupAnalysis
{
    public long TotalBytes { get; init; }
    public int FileCount { get; init; }
    public int SkippedCount { get; init; }
    public bool Completed { get; init; }
    /// <summary>Largest category first.</summary>
    public IReadOnlyList<CleanupCategoryTotal> Categories { get; init; } = [];
    /// <summary>The failure that cut the scan short; empty when it ran through.</summary>
    public string Error { get; init; } = "";

    /// <summary>Binary units, e.g. 1288490189 → "1.2 GB", 314572800 → "300 MB".</summary>
    public static string FormatBytes(long bytes)
    {
        const long Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
        return bytes switch
        {
            < Kb => Lang.T($"{bytes} Б", $"{bytes} B"),
            < Mb => Lang.T($"{bytes / (double)Kb:0} КБ", $"{bytes / (double)Kb:0} KB"),
            < Gb => Lang.T($"{bytes / (double)Mb:0} МБ", $"{bytes / (double)Mb:0} MB"),
            _ => Lang.T($"{bytes / (double)Gb:0.0} ГБ", $"{bytes / (double)Gb:0.0} GB"),
        };
    }
}
