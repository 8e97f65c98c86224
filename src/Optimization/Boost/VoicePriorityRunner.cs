/*
 * Raises running processes with the listed names to AboveNormal priority for a session and later
 * restores their original priority. PrepareAsync must run first: it records each matching
 * process's ID, path, start time and priority, keeps that snapshot and returns a copy. ApplyAsync
 * works from the kept snapshot, while VerifyAsync and RollbackAsync use the snapshot passed to
 * them. All three match processes by ID plus start time and path, so a reused ID does not count as
 * the original process.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using AlveRex.Models;

namespace AlveRex.Optimization.Boost;

public sealed class VoicePriorityRunner : IBoostRunner, IBoostPreparedRunner
{
    public const string Id = "boost.voice.priority";
    static readonly string[] Names = ["Discord", "DiscordPTB", "DiscordCanary"];
    JsonObject? _prepared;
    /// <summary>
    /// The candidate source can be supplied through the internal constructor. PrepareAsync still
    /// filters by name, so any other processes it yields are ignored.
    /// </summary>
    readonly Func<IEnumerable<Process>> _candidates;
    public string ActionId => Id;
    public VoicePriorityRunner() : this(() => Names.SelectMany(Process.GetProcessesByName)) { }
    internal VoicePriorityRunner(Func<IEnumerable<Process>> candidates) => _candidates = candidates;
    public static BoostAction Action => new()
    {
        Id = Id, Title = Core.Lang.T(
            "Discord в приоритете",
            "Prioritize Discord"), Scope = BoostScope.Session, Category = BoostCategory.Stream, Risk = BoostRisk.Low,
        Description = Core.Lang.T("Временный приоритет Discord выше обычного.", "Temporary AboveNormal priority for Discord."), Conditions = Core.Lang.T(
            "Discord запущен; исходное состояние читается.",
            "Discord is running and its original state is readable."), Contraindications = Core.Lang.T(
            "Без доступа к снимку изменения не применяются.",
            "No changes without a readable snapshot."), ExpectedEffect = Core.Lang.T(
            "Предпочтение голосовому чату при конкуренции за CPU; прирост не гарантируется.",
            "Prefer voice chat under CPU contention; no gain is guaranteed."), RollbackText = Core.Lang.T(
                "Исходный приоритет возвращается по снимку.",
                "The original priority is restored from the snapshot."), Verification = BoostVerification.ReadBack,
        Evaluate = _ => BoostEligibility.Yes()
    };
    /// <summary>
    /// No eligibility check happens here; PrepareAsync throws when its conditions are not met.
    /// </summary>
    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken token)
        => Task.FromResult(BoostEligibility.Yes());

    public Task<JsonObject> PrepareAsync(BoostRunContext context, CancellationToken token)
    {
        var items = new JsonArray(); bool any = false;
        foreach (var process in _candidates())
        {
            using (process)
            {
                token.ThrowIfCancellationRequested();
                if (!Names.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)) continue;
                any = true;
                var path = BoostProcessTools.TryGetPath(process);
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException(Core.Lang.T(
                    "Не удалось прочитать состояние Discord. Запустите MelbeVel от администратора.",
                    "Cannot read Discord state. Run MelbeVel as administrator."));
                var original = process.PriorityClass;
                // Processes already above Normal are skipped, so they are neither raised nor
                // lowered later. If every match is skipped, the snapshot has no items and
                // ApplyAsync reports no success.
                if (original is not (ProcessPriorityClass.Normal or ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)) continue;
                items.Add(new JsonObject
                {
                    ["pid"] = process.Id, ["path"] = path, ["started"] = process.StartTime.ToUniversalTime().Ticks,
                    ["priority"] = (int)original
                });
            }
        }
        // Throws only when no process with a listed name was found at all.
        if (!any) throw new InvalidOperationException(Core.Lang.T(
            "Запустите Discord или снимите переключатель его приоритета.",
            "Start Discord or turn off its priority control."));
        _prepared = new JsonObject { ["version"] = 1, ["processes"] = items };
        // A copy is returned so that changes made by the caller do not alter the snapshot
        // ApplyAsync uses.
        return Task.FromResult((JsonObject)_prepared.DeepClone());
    }

    /// <summary>
    /// Start time and executable path must both match, because after the original process exits its
    /// ID can belong to a different process.
    /// </summary>
    internal static bool SameInstance(JsonObject item, Process process) =>
        process.StartTime.ToUniversalTime().Ticks == item["started"]!.GetValue<long>() &&
        string.Equals(BoostProcessTools.TryGetPath(process), item["path"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase);

    public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken token)
    {
        var captured = _prepared ?? throw new InvalidOperationException("Priority snapshot was not prepared");
        var items = (JsonArray)captured["processes"]!;
        foreach (var item in items.OfType<JsonObject>())
        {
            token.ThrowIfCancellationRequested();
            using var process = Process.GetProcessById(item["pid"]!.GetValue<int>());
            // Apply throws if any process was replaced or had its priority changed since capture.
            // GetProcessById also throws for a process that has exited.
            if (!SameInstance(item, process) ||
                (int)process.PriorityClass != item["priority"]!.GetValue<int>())
                throw new InvalidOperationException("Discord process changed after capture");
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        return Task.FromResult(new BoostApplyOutcome(items.Count > 0, Core.Lang.T(
            "Приоритет Discord сохранён для этой сессии.",
            "Discord priority is protected for this session."), (JsonObject)captured.DeepClone()));
    }

    public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken token)
    {
        foreach (var item in ((JsonArray)snapshot["processes"]!).OfType<JsonObject>())
        {
            using var process = Process.GetProcessById(item["pid"]!.GetValue<int>());
            // Reads the priority back and throws unless every recorded process is still the same
            // instance running at AboveNormal.
            if (!SameInstance(item, process)  || process.PriorityClass != ProcessPriorityClass.AboveNormal)
                throw new InvalidOperationException("Discord priority verification failed");
        }
        return Task.FromResult(BoostVerifyResult.Ok());
    }

    public Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken token)
    {
        // Rollback goes through every item and returns false if any one could not be confirmed as
        // restored.
        bool ok = true;
        foreach (var item in ((JsonArray)snapshot["processes"]!).OfType<JsonObject>())
        {
            // An ArgumentException from GetProcessById means the process has exited, which counts
            // as nothing to restore. Any other error marks the rollback as failed.
            try
            {
                using var process = Process.GetProcessById(item["pid"]!.GetValue<int>());
                if (process.StartTime.ToUniversalTime().Ticks != item["started"]!.GetValue<long>()) continue;//тот же PID уже другого процесса то скипаем
                if (!SameInstance(item, process)) { ok = false; continue; }
                // A priority that someone else changed away from AboveNormal is left as it is.
                if (process.PriorityClass != ProcessPriorityClass.AboveNormal) continue;
                process.PriorityClass = (ProcessPriorityClass)item["priority"]!.GetValue<int>();
                process.Refresh();
                // Refresh discards cached process data, so the priority read here reflects the
                // value just set.
                ok &= (int)process.PriorityClass == item["priority"]!.GetValue<int>();
            }
            catch (ArgumentException) { }
            catch { ok = false; }
        }
        return Task.FromResult(ok);
    }
}
