namespace AlveRex.Models;

/// <summary>What one kind of cleanable file adds up to.</summary>
public sealed record CleanupCategoryTotal(string Category, long Bytes, int FileCount)
{
    public string SizeText => CleanupAnalysis.FormatBytes(Bytes);
}
