/*
 * Keeps a JSON journal on disk of the restore data for system-changing boost actions, so each
 * change can be undone later, even after a crash. RunAsync validates a runner, can persist
 * prepared restore data before applying, then applies, journals the snapshot, verifies, and either
 * commits or rolls back; a failure after applying has started triggers a rollback with the best
 * payload it has. Entries are matched by action id (case-insensitive) and session id (ordinal),
 * and each mutation reloads the file, edits the list and rewrites it under one lock.
 * RollbackAsync, RollbackSessionAsync and RecoverAsync replay stored payloads through the matching
 * runner and drop entries whose rollback returns true, while a volatile flag remembers failed
 * recovery. Recovery decisions depend on whether the process that wrote an entry is still running.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Services;

public sealed class StabilityGuardService(LogService log)
{
    /// <summary>
    /// Serializes the load-edit-save cycles of the journal inside this instance; plain reads
    /// through Load are not taken under it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Random identifier in "N" format (32 hex digits without dashes), fixed for the lifetime of
    /// this instance.
    /// </summary>
    public string ProcessSessionId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// A trial run (verificationPending) needs a runner that can prepare restore data. It returns a
    /// Skipped, RolledBack or Applied result, or a plain message on other failures; cancellation is
    /// rethrown after the rollback attempt.
    /// </summary>
    public async Task<BoostActionResult> RunAsync(BoostAction action, IBoostRunner runner, BoostRunContext context, string sessionId, CancellationToken cancellationToken = default, bool verificationPending = false)
    {
        // These four locals record how far the run got, so that RollbackIfStartedAsync knows what
        // to undo or forget.
        JsonObject? prepared = null;
        var applyStarted = false;
        var preparedPersisted = false;
        BoostSnapshot? remembered = null;
        try
        {
            var state = await runner.ValidateAsync(context, cancellationToken).ConfigureAwait(false);
            if (!state.Eligible) return Skip(state.Reason);
            // A trial must be recoverable after a crash, so a runner that cannot prepare data is
            // skipped before anything changes.
            if (verificationPending && runner is not IBoostPreparedRunner) return Skip("The trial runner cannot prepare crash recovery data");
            if (runner is IBoostPreparedRunner prepareRunner)
            {
                prepared = await prepareRunner.PrepareAsync(context, cancellationToken).ConfigureAwait(false);
                // The journal is written before ApplyAsync, so a crash during apply still leaves
                // restore data on disk; Remember replaces any older entry for the same action and
                // session.
                Remember(new BoostSnapshot { ActionId = action.Id, Scope = action.Scope.ToString(), SessionId = sessionId, OwnerProcessId = Environment.ProcessId, Payload = prepared, VerificationPending = verificationPending });
                preparedPersisted = true;
                // Cancellation at this point happens with applyStarted still false, so the catch
                // path only forgets the prepared entry.
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Set before awaiting ApplyAsync, so an apply that throws part way is still rolled
            // back.
            applyStarted = true;
            var outcome = await runner.ApplyAsync(context, cancellationToken).ConfigureAwait(false);
            if (!outcome.ChangedSystem)
            {
                // The entry is removed only when the rollback returns true; otherwise it stays in
                // the journal for later recovery.
                if (prepared is not null && await runner.RollbackAsync(context, prepared, CancellationToken.None).ConfigureAwait(false)) Forget(action.Id, sessionId);
                return Skip(outcome.Message);
            }

            // In a trial, the snapshot reported by apply must deep-equal the prepared payload; on
            // a mismatch the change is undone with the prepared data and the run is skipped.
            if (verificationPending && prepared is not null && !JsonNode.DeepEquals(prepared, outcome.Snapshot))
            {
                if (await runner.RollbackAsync(context, prepared, CancellationToken.None).ConfigureAwait(false)) Forget(action.Id, sessionId);
                return Skip("The system changed while the trial was being prepared");
            }
            // A trial keeps the prepared payload and a normal run keeps apply's snapshot; this
            // replaces the prepared entry, and Committed stays false until verification passes.
            var snapshot = new BoostSnapshot { ActionId = action.Id, Scope = action.Scope.ToString(), SessionId = sessionId, OwnerProcessId = Environment.ProcessId, Payload = verificationPending && prepared is not null ? prepared : outcome.Snapshot, VerificationPending = verificationPending };
            Remember(snapshot);
            remembered = snapshot;
            var verify = await runner.VerifyAsync(context, snapshot.Payload, cancellationToken).ConfigureAwait(false);
            if (!verify.Verified)
            {
                // Rollbacks pass CancellationToken.None so that the caller's cancellation cannot
                // abandon an undo that is under way.
                if (await runner.RollbackAsync(context, snapshot.Payload, CancellationToken.None).ConfigureAwait(false)) Forget(action.Id, sessionId);
                log.Warning(Lang.T("Boost откачен после проверки: " + action.Title, "Boost rolled back after verification: " + action.Title), verify.Message);
                return new BoostActionResult { ActionId = action.Id, Title = action.Title, RolledBack = true, Message = verify.Message };
            }
            // Marks the entry Committed, which MarkVerified later requires.
            Commit(action.Id, sessionId);
            // Example: outcome "Applied" and verify "checked" give "Applied checked"; a blank
            // verify message leaves "Applied".
            return new BoostActionResult { ActionId = action.Id, Title = action.Title, Applied = true, Message = string.IsNullOrWhiteSpace(verify.Message) ? outcome.Message : (outcome.Message + " " + verify.Message).Trim() };
        }
        catch (OperationCanceledException)
        {
            await RollbackIfStartedAsync();
            throw;
        }
        catch (Exception ex)
        {
            // Exceptions other than cancellation become a result carrying the exception message
            // instead of propagating.
            await RollbackIfStartedAsync();
            log.Error(Lang.T("Boost не применён: " + action.Title, "Boost was not applied: " + action.Title), ex);
            return new BoostActionResult { ActionId = action.Id, Title = action.Title, Message = ex.Message };
        }

        async Task RollbackIfStartedAsync()
        {
            // If apply never started there is nothing to undo, but a prepared entry that was
            // already written is dropped.
            if (!applyStarted) { if (preparedPersisted) Forget(action.Id, sessionId); return; }
            // Prepared data wins over the journaled snapshot; when neither exists, nothing is
            // rolled back. A failure is logged and the entry stays for recovery.
            try { var restorePayload = prepared ?? remembered?.Payload; if (restorePayload is not null && await runner.RollbackAsync(context, restorePayload, CancellationToken.None).ConfigureAwait(false)) Forget(action.Id, sessionId); }
            catch (Exception ex) { log.Warning("Boost recovery remains pending", ex.Message); }
        }

        BoostActionResult Skip(string reason) => new() { ActionId = action.Id, Title = action.Title, Skipped = true, Message = reason };
    }

    /// <summary>
    /// With expectedAppliedUtc only the entry with that exact time matches. A failed trial rollback
    /// sets the unresolved flag; a successful exact rollback removes just that entry and clears the
    /// flag, and otherwise every entry for the action and session is removed.
    /// </summary>
    public async Task<bool> RollbackAsync(string actionId, IBoostRunner runner, BoostRunContext context, string sessionId, CancellationToken cancellationToken = default, DateTimeOffset? expectedAppliedUtc = null)
    {
        var entry = Load().FirstOrDefault(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal) && (!expectedAppliedUtc.HasValue || item.AppliedUtc == expectedAppliedUtc.Value));
        if (entry is null) return false;
        try
        {
            var ok = await runner.RollbackAsync(context, entry.Payload, cancellationToken).ConfigureAwait(false);
            if (!ok && entry.VerificationPending) _unresolvedRecovery = true;
            if (ok)
            {
                if (expectedAppliedUtc.HasValue) ForgetExact(actionId, sessionId, expectedAppliedUtc.Value);
                else Forget(actionId, sessionId);
                if (expectedAppliedUtc.HasValue) _unresolvedRecovery = false;
            }
            return ok;
        }
        catch (Exception ex)
        {
            if (entry.VerificationPending) _unresolvedRecovery = true;
            log.Warning(Lang.T("Не удалось откатить " + actionId, "Could not roll back " + actionId), ex.Message);
            return false;
        }
    }

    public async Task<int> RollbackSessionAsync(IReadOnlyDictionary<string, IBoostRunner> runners, BoostRunContext context, string sessionId, CancellationToken cancellationToken = default)
    {
        var restored = 0;
        // Remember appends, so Reverse undoes the newest entries first. Entries without a runner
        // are skipped and stay; failures are logged and the loop continues.
        foreach (var entry in Load().Where(item => item.SessionId.Equals(sessionId, StringComparison.Ordinal)).Reverse())
        {
            if (!runners.TryGetValue(entry.ActionId, out var runner)) continue;
            try
            {
                if (await runner.RollbackAsync(context, entry.Payload, cancellationToken).ConfigureAwait(false))
                {
                    restored++;
                    Forget(entry.ActionId, entry.SessionId);
                }
            }
            catch (Exception ex)
            {
                log.Warning(Lang.T("Не удалось откатить " + entry.ActionId, "Could not roll back " + entry.ActionId), ex.Message);
            }
        }
        return restored;
    }

    public async Task<int> RecoverAsync(IReadOnlyDictionary<string, IBoostRunner> runners, BoostRunContext context, CancellationToken cancellationToken = default)
    {
        // An entry qualifies when its owner process is not alive and it is a trial or
        // Session-scoped. Entries from the current process never qualify, because IsProcessAlive
        // sees this process running.
        var pendingEntries = Load().Where(entry => ShouldRecover(entry, Environment.ProcessId, IsProcessAlive(entry.OwnerProcessId))).Reverse().ToList();
        if (pendingEntries.Count == 0) return 0;
        var restored = 0;
        foreach (var entry in pendingEntries)
        {
            // An entry without a runner cannot be undone, so it counts as unresolved.
            if (!runners.TryGetValue(entry.ActionId, out var runner)) { _unresolvedRecovery = true; continue; }
            try
            {
                if (await runner.RollbackAsync(context, entry.Payload, cancellationToken).ConfigureAwait(false))
                {
                    restored++;
                    Forget(entry.ActionId, entry.SessionId);
                }
                else _unresolvedRecovery = true;
            }
            catch (Exception ex)
            {
                _unresolvedRecovery = true;
                log.Warning(Lang.T("Не удалось восстановить " + entry.ActionId, "Could not restore " + entry.ActionId), ex.Message);
            }
        }
        if (restored > 0) log.Success(Lang.T("Восстановление после сбоя", "Recovered after a crash"), Lang.T($"Снято незакрытых изменений Boost Layer: {restored}.", $"{restored} open Boost Layer changes were reverted."));
        // The flag is cleared only when a fresh read shows that no recoverable entries remain.
        if (!Load().Any(entry => ShouldRecover(entry, Environment.ProcessId, IsProcessAlive(entry.OwnerProcessId)))) _unresolvedRecovery = false;
        return restored;
    }

    /// <summary>
    /// Example: a Session-scoped entry whose owner has exited gives true; a non-trial entry in any
    /// other scope gives false even when its owner has exited.
    /// </summary>
    internal static bool ShouldRecover(BoostSnapshot entry, int ownerProcessId, bool ownerTrialIsLive)
        => !ownerTrialIsLive && (entry.VerificationPending || entry.Scope.Equals("Session", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Set when a recovery or trial rollback fails and read through HasUnresolvedRecovery; volatile
    /// so that a write from an async continuation is seen by readers on other threads.
    /// </summary>
    private volatile bool _unresolvedRecovery;

    /// <summary>
    /// Reads the journal on every access, so it can throw when the file is unreadable.
    /// </summary>
    public bool HasUnresolvedRecovery => UnresolvedRecoveryEntries(Load(), Environment.ProcessId, IsProcessAlive, _unresolvedRecovery);

    public bool CanRestoreSnapshot(BoostSnapshot entry) => CanRestoreSnapshot(entry, Environment.ProcessId, IsProcessAlive(entry.OwnerProcessId));

    /// <summary>
    /// Restoring is allowed for the current process's own entries, or for entries whose owner is no
    /// longer running.
    /// </summary>
    internal static bool CanRestoreSnapshot(BoostSnapshot entry, int ownerProcessId, bool ownerTrialIsLive)
        => entry.OwnerProcessId == ownerProcessId || !ownerTrialIsLive;

    /// <summary>
    /// True if any entry is a trial or Session-scoped and belongs to another process, live or not;
    /// or is recoverable; or the own failure flag is set and such an entry exists. Example: a
    /// Session entry owned by live process 1234 seen from process 5678 gives true.
    /// </summary>
    internal static bool UnresolvedRecoveryEntries(IReadOnlyList<BoostSnapshot> entries, int currentProcessId, Func<int, bool> ownerAlive, bool ownRollbackFailed)
        => entries.Any(entry => (entry.OwnerProcessId != currentProcessId && (entry.VerificationPending || entry.Scope.Equals("Session", StringComparison.OrdinalIgnoreCase))) || ShouldRecover(entry, currentProcessId, ownerAlive(entry.OwnerProcessId)) || (ownRollbackFailed && (entry.VerificationPending || entry.Scope.Equals("Session", StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Replaces the payload of the first matching entry, and does nothing when there is none.
    /// </summary>
    public void Update(string actionId, string sessionId, JsonObject payload)
    {
        lock (_gate)
        {
            var entries = Load();
            var snapshot = entries.FirstOrDefault(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal));
            if (snapshot is null) return;
            snapshot.Payload = payload;
            Save(entries);
        }
    }

    /// <summary>
    /// Returns a freshly deserialized list on each read, so edits to it are not saved.
    /// </summary>
    public IReadOnlyList<BoostSnapshot> Pending => Load();

    /// <summary>
    /// Matches only a committed trial entry with the exact applied time. Clearing the trial flag
    /// leaves the entry subject to recovery only if it is Session-scoped.
    /// </summary>
    public bool MarkVerified(string actionId, string sessionId, DateTimeOffset appliedUtc)
    {
        lock (_gate)
        {
            var entries = Load();
            var snapshot = entries.FirstOrDefault(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal) && item.AppliedUtc == appliedUtc && item.Committed && item.VerificationPending);
            if (snapshot is null) return false;
            snapshot.VerificationPending = false;
            Save(entries);
            return true;
        }
    }

    public bool HasSession(string sessionId) => Load().Any(item => item.SessionId.Equals(sessionId, StringComparison.Ordinal));

    private void Remember(BoostSnapshot snapshot)
    {
        lock (_gate)
        {
            var entries = Load();
            entries.RemoveAll(item => item.ActionId.Equals(snapshot.ActionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(snapshot.SessionId, StringComparison.Ordinal));
            entries.Add(snapshot);
            Save(entries);
        }
    }

    private void Commit(string actionId, string sessionId)
    {
        lock (_gate)
        {
            var entries = Load();
            var snapshot = entries.FirstOrDefault(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal));
            if (snapshot is null) return;
            snapshot.Committed = true;
            Save(entries);
        }
    }

    private void Forget(string actionId, string sessionId)
    {
        lock (_gate)
        {
            var entries = Load();
            // Removes every matching entry and writes the file only when something was removed.
            if (entries.RemoveAll(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal)) > 0) Save(entries);
        }
    }

    private void ForgetExact(string actionId, string sessionId, DateTimeOffset appliedUtc)
    {
        lock (_gate)
        {
            var entries = Load();
            if (entries.RemoveAll(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase) && item.SessionId.Equals(sessionId, StringComparison.Ordinal) && item.AppliedUtc == appliedUtc) > 0) Save(entries);
        }
    }

    private List<BoostSnapshot> Load()
    {
        try
        {
            // A missing path or file, or a JSON null, yields an empty list; read and parse errors
            // are logged and rethrown so that a damaged journal is never treated as empty.
            return AppPaths.BoostJournalFile is { Length: > 0 } path && File.Exists(path)
                ? JsonSerializer.Deserialize<List<BoostSnapshot>>(File.ReadAllText(path), Options) ?? []
                : [];
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Журнал Boost Layer прочитать не удалось", "The Boost Layer journal could not be read"), ex.Message);
            throw;
        }
    }

    private void Save(List<BoostSnapshot> entries)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Boost);
            // The data is written to a temporary file, flushed to disk, then moved over the
            // journal, so the journal file is only ever swapped for a fully written one.
            var tempPath = AppPaths.BoostJournalFile + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, entries, Options);
                    stream.Flush(true);
                }
                File.Move(tempPath, AppPaths.BoostJournalFile, true);
            }
            finally
            {
                // Removes the temporary file when the move did not happen.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Журнал Boost Layer не сохранён", "The Boost Layer journal was not saved"), ex.Message);
            throw;
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        // Ids of zero or below count as not running; any lookup failure, such as an unknown id,
        // also returns false.
        if (processId <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch { return false; }
    }

    /// <summary>
    /// Property names match case-insensitively and enums are stored as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
}
