/*
 * Saves a snapshot of a game process's scheduling settings to a JSON file, so a later run can put
 * them back if the session ended without cleanup. Remember writes the snapshot, Forget deletes it,
 * and RecoverPending reads it, checks that the same process is still running, restores whichever
 * settings differ, and deletes the file. All three share one file path under AppPaths.Root, so
 * only one pending snapshot exists at a time and each Remember overwrites the previous one.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AlveRex.Core;

namespace AlveRex.Services;

public sealed class GameSessionRecoveryService
{
    private LogService log;

    /// <summary>
    /// Indentation only makes the file easier to read; RecoverPending deserializes with default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Id, name and start time together identify one process instance. Priority is kept as the enum
    /// name string, and a null field means that setting was not captured and is skipped on
    /// recovery.
    /// </summary>
    public sealed record Record(
        int ProcessId,
        string ProcessName,
        DateTime ProcessStartedUtc,
        string? PreviousPriority,
        bool? PreviousPriorityBoost,
        uint? PreviousMemoryPriority,
        DateTimeOffset WrittenUtc);

    public GameSessionRecoveryService(LogService log)
    {
        this.log = log;
    }

    private static string FilePath => Path.Combine(AppPaths.Root, "session-recovery.json");

    /// <summary>
    /// Failures are logged and swallowed, so the caller continues even when no snapshot was stored.
    /// </summary>
    public void Remember(Process process, ProcessPriorityClass? priority, bool? priorityBoost, uint? memoryPriority)
    {
        try
        {
            // Reading StartTime can throw for an exited or inaccessible process, and that case
            // ends in the catch below.
            var record = new Record(
                process.Id,
                process.ProcessName,
                process.StartTime.ToUniversalTime(),
                priority?.ToString(),
                priorityBoost,
                memoryPriority,
                DateTimeOffset.UtcNow);

            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(record, JsonOptions));
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось записать точку восстановления игровой сессии", ex.Message);
        }
    }

    public void Forget()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось удалить точку восстановления игровой сессии", ex.Message);
        }
    }

    public string? RecoverPending()
    {
        Record? record;
        try
        {
            if (!File.Exists(FilePath))
                return null;

            record = JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath));
        }
        catch (Exception ex)
        {
            log.Warning("Точка восстановления игровой сессии повреждена", ex.Message);
            Forget();
            return null;
        }

        // A file holding the JSON literal null deserializes to null without throwing, so it is
        // removed here as well.
        if (record is null)
        {
            Forget();
            return null;
        }

        try
        {
            using var process = Process.GetProcessById(record.ProcessId);
            // The OS reuses process ids, so the name and the start time must both match. Start
            // times must be less than 2 seconds apart: 1.5 s apart passes, while 2.0 s rejects.
            // Any mismatch discards the snapshot without touching the process.
            if (!process.ProcessName.Equals(record.ProcessName, StringComparison.OrdinalIgnoreCase)
                || Math.Abs((process.StartTime.ToUniversalTime() - record.ProcessStartedUtc).TotalSeconds) >= 2
                || process.HasExited)
            {
                Forget();
                return null;
            }

            var restored = new List<string>();
            if (!string.IsNullOrWhiteSpace(record.PreviousPriority)
                && Enum.TryParse(record.PreviousPriority, out ProcessPriorityClass priority))
            {
                try
                {
                    // A setting is written and reported only when it differs, so a process that
                    // already has its old values yields an empty list.
                    if (process.PriorityClass != priority)
                    {
                        process.PriorityClass = priority;
                        restored.Add(Lang.T("приоритет", "priority"));
                    }
                }
                catch (Exception ex)
                {
                    log.Warning("Не удалось вернуть приоритет игры", ex.Message);
                }
            }

            if (record.PreviousPriorityBoost is { } boost)
            {
                try
                {
                    if (process.PriorityBoostEnabled != boost)
                    {
                        process.PriorityBoostEnabled = boost;
                        restored.Add(Lang.T("динамический прирост", "dynamic boost"));
                    }
                }
                catch (Exception ex)
                {
                    log.Warning("Не удалось вернуть динамический прирост игры", ex.Message);
                }
            }

            if (record.PreviousMemoryPriority is { } memoryPriority)
            {
                try
                {
                    if (GameSessionService.TryRestoreMemoryPriority(process, memoryPriority))
                        restored.Add(Lang.T("приоритет памяти", "memory priority"));
                }
                catch (Exception ex)
                {
                    log.Warning("Не удалось вернуть приоритет памяти игры", ex.Message);
                }
            }

            // The snapshot is deleted once recovery has been tried, even if single restores
            // failed, so a failing restore is not retried on every start.
            Forget();
            // Null means nothing needed restoring. Otherwise the result names the process and
            // joins the restored items, for example "game: restored — priority, memory priority".
            if (restored.Count == 0)
                return null;

            var name = record.ProcessName;
            return Lang.T(
                $"{name}: возвращено — {string.Join(", ", restored)}",
                $"{name}: restored — {string.Join(", ", restored)}");
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, so the game is
            // gone and the stale snapshot is dropped without logging.
            Forget();
            return null;
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось восстановить прерванную игровую сессию", ex.Message);
            Forget();
            return null;
        }
    }
}
