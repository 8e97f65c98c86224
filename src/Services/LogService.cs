using System.Globalization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The program's journal: one text file a day under AppPaths.Logs. Writing never throws, so a full
/// disk or a locked file cannot break the job that logs.
/// </summary>
public sealed class LogService
{
    private readonly object _gate = new();

    private static string CurrentFile => Path.Combine(AppPaths.Logs, $"log-{DateTime.Now:yyyy-MM-dd}.txt");

    /// <summary>Marks the start of a run, so the lines of one session stand together.</summary>
    public void Initialize() => Info($"{AppBrand.DisplayName} {AppBrand.Version} started", Environment.OSVersion.VersionString);

    public void Info(string message, string? details = null) => Write(LogLevel.Info, message, details);

    public void Success(string message, string? details = null) => Write(LogLevel.Success, message, details);

    public void Warning(string message, string? details = null) => Write(LogLevel.Warning, message, details);

    public void Error(string message, Exception exception) => Write(LogLevel.Error, message, exception.ToString());

    private void Write(LogLevel level, string message, string? details)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message, details);
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.LevelText}] {entry.Message}");
        if (!string.IsNullOrWhiteSpace(entry.Details)) line += " | " + entry.Details;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The journal is best effort; the job that logged goes on.
            }
        }
    }
}
