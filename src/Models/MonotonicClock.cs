using System.Globalization;
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// The latest wall-clock time this program has vouched for, kept in AppPaths.ClockFile so it
/// survives restarts. A clock that now reads earlier than that mark was set back. A few minutes of
/// slack absorb the time service's own corrections.
/// </summary>
public static class MonotonicClock
{
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(5);
    private static readonly object Gate = new();

    /// <summary>The recorded mark, or the minimum value before the first Observe.</summary>
    public static DateTimeOffset HighWater
    {
        get
        {
            lock (Gate)
            {
                try
                {
                    return File.Exists(AppPaths.ClockFile)
                           && DateTimeOffset.TryParse(File.ReadAllText(AppPaths.ClockFile).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark)
                        ? mark
                        : DateTimeOffset.MinValue;
                }
                catch (IOException)
                {
                    return DateTimeOffset.MinValue;
                }
            }
        }
    }

    public static bool MovedBackwards => DateTimeOffset.UtcNow + Slack < HighWater;

    /// <summary>Raises the mark to the current time; it never moves back.</summary>
    public static void Observe()
    {
        var now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            if (now <= HighWater) return;
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(AppPaths.ClockFile, now.ToString("O", CultureInfo.InvariantCulture));
        }
    }
}
