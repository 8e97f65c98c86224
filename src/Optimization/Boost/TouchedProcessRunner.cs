/*
 * Tracks processes whose priority, memory priority or QoS state a boost action changed, and puts
 * them back later. TouchedProcess is one such change; it holds the values to restore and flags for
 * which settings were actually altered, and it round-trips through JSON. Derived runners call
 * Track during their own apply step; ExportState serializes the list as a snapshot. RollbackAsync
 * restores both the live list and a snapshot's "touched" array. Every access to the list goes
 * through Gate.
 */
using AlveRex.Models;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AlveRex.Optimization.Boost;

public sealed record TouchedProcess(int ProcessId, string Path, uint QosStateMask, uint MemoryPriority, int Priority, bool PriorityChanged, bool MemoryChanged)
{
    public JsonObject ToJson() => new()
    {
        ["pid"] = ProcessId,
        ["path"] = Path,
        ["qos"] = QosStateMask,
        ["memory"] = MemoryPriority,
        ["priority"] = Priority,
        ["priorityChanged"] = PriorityChanged,
        ["memoryChanged"] = MemoryChanged
    };

    /// <summary>
    /// Anything that is not a JSON object yields null, which RollbackAsync skips. Missing fields
    /// fall back to defaults: for example {"pid":42} gives path "", QoS and memory 0, priority
    /// Normal and both change flags false, so only the QoS restore runs for it.
    /// </summary>
    public static TouchedProcess? FromJson(JsonNode? node)
    {
        if (node is not JsonObject item) return null;
        return new TouchedProcess(
            item["pid"]?.GetValue<int>() ?? 0,
            item["path"]?.GetValue<string>() ?? "",
            (uint)(item["qos"]?.GetValue<uint>() ?? 0),
            (uint)(item["memory"]?.GetValue<uint>() ?? 0),
            item["priority"]?.GetValue<int>() ?? (int)ProcessPriorityClass.Normal,
            item["priorityChanged"]?.GetValue<bool>() ?? false,
            item["memoryChanged"]?.GetValue<bool>() ?? false);
    }
}

public abstract class TouchedProcessRunner : IBoostRunner, IBoostStatefulRunner
{
    private readonly List<TouchedProcess> _touched = new();
    protected readonly object Gate = new();

    public abstract string ActionId { get; }

    public abstract Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken);
    public abstract Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken);

    public virtual Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        lock (Gate)
        {
            // Counts entries that BoostProcessTools.IsAlive accepts for the stored id and path;
            // the verify result is Ok whatever the count, including zero.
            var alive = _touched.Count(item => BoostProcessTools.IsAlive(item.ProcessId, item.Path));
            return Task.FromResult(BoostVerifyResult.Ok(Core.Lang.T($"Под ограничением процессов: {alive}.", $"{alive} processes are under the limit.")));
        }
    }

    public virtual Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        // Restores and clears the in-memory entries first, then each entry in the snapshot, so
        // entries recorded only in the snapshot are still handled when this instance tracked
        // nothing.
        RestoreAll();
        if (snapshot["touched"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                var item = TouchedProcess.FromJson(node);
                if (item is not null) Restore(item);
            }
        }

        return Task.FromResult(true);
    }

    public int TouchedCount
    {
        get
        {
            lock (Gate) return _touched.Count;
        }
    }

    public JsonObject ExportState()
    {
        lock (Gate)
        {
            var arr = new JsonArray();
            foreach (var item in _touched) arr.Add(item.ToJson());
            return new JsonObject { ["touched"] = arr, ["count"] = _touched.Count };
        }
    }

    protected void Track(TouchedProcess item)
    {
        lock (Gate) _touched.Add(item);
    }

    protected bool AlreadyTracked(int processId)
    {
        lock (Gate) return _touched.Any(item => item.ProcessId == processId);
    }

    /// <summary>
    /// The list is copied and cleared under the lock, and restoring happens outside it, so Gate is
    /// not held during process calls; a second call finds an empty list and restores nothing.
    /// </summary>
    public void RestoreAll()
    {
        List<TouchedProcess> items;
        lock (Gate)
        {
            items = _touched.ToList();
            _touched.Clear();
        }

        foreach (var item in items) Restore(item);
    }

    private static void Restore(TouchedProcess item)
    {
        try
        {
            // GetProcessById throws when the id no longer exists; the empty catch below absorbs
            // that and any other failure, so one entry cannot stop the rest of a restore loop.
            using var process = Process.GetProcessById(item.ProcessId);
            var currentPath = BoostProcessTools.TryGetPath(process);
            // A different readable path means the id now belongs to another program, so it is left
            // alone; an unreadable (empty) path does not block the restore.
            if (!string.IsNullOrEmpty(currentPath) && !string.Equals(currentPath, item.Path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Priority and memory priority are written back only when the matching flag is set,
            // while the QoS mask is restored for every entry.
            if (item.PriorityChanged) process.PriorityClass = (ProcessPriorityClass)item.Priority;
            if (item.MemoryChanged) BoostProcessTools.TrySetMemoryPriority(process, item.MemoryPriority);
            BoostProcessTools.TryRestoreQos(process, item.QosStateMask);
        }
        catch
        {
        }
    }
}
