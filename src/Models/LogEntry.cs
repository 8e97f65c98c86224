/*
 * Immutable log record whose computed properties give a local HH:mm:ss time and a short level
 * label.
 */
namespace AlveRex.Models;

public sealed record LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Message, string? Details = null)
{
    public string TimeText => Timestamp.ToLocalTime().ToString("HH:mm:ss");

    /// <summary>
    /// Levels without a case fall to an empty string.
    /// </summary>
    public string LevelText => Level switch
    {
        LogLevel.Info => "INFO",
        LogLevel.Success => "OK",
        LogLevel.Warning => "ВНИМАНИЕ",
        LogLevel.Error => "ОШИБКА",
        _ => "",
    };
}
