/*
 * Five session runners share one contract: a validate step, an optional prepare step, an apply
 * step that returns a JSON snapshot, and verify and rollback steps that read that snapshot back.
 * StutterRescueRunner acts on one process chosen through SetTarget. PrepareAsync records that
 * process's identity and current settings, and ApplyAsync refuses to run until that record exists.
 * ForegroundQuantumRunner and MaintenanceHoldRunner capture a local-machine registry value before
 * writing a DWORD, and restore it from the captured value on rollback. MemoryPressureTrimRunner
 * trims working sets under high memory load, and AdaptivePowerRunner hands the power plan switch
 * to the power plan service and stores the previous and applied GUIDs.
 */
using System.Diagnostics;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Boost;

/// <summary>
/// Throttles a confirmed safe background process with EcoQoS and a lower priority class while a game runs.
/// Rollback only touches the same process instance and restores its captured state.
/// </summary>
public sealed class StutterRescueRunner : TouchedProcessRunner, IBoostPreparedRunner
{
    public override string ActionId => "boost.stutter.rescue";
    /// <summary>
    /// Target set by SetTarget and cleared by Reset; OpenEligible throws while it is null, so
    /// validate, prepare and apply all need a target first.
    /// </summary>
    private StutterRescueTarget? _pending;
    /// <summary>
    /// Snapshot built by PrepareAsync; ApplyAsync throws without it, and Reset clears it together
    /// with the target.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject? _prepared;

    /// <summary>
    /// Holds either nothing or exactly the one pending process name.
    /// </summary>
    public IReadOnlyList<string> HeldProcesses => _pending is null ? Array.Empty<string>() : [_pending.ProcessName];

    public void SetTarget(StutterRescueTarget target) => _pending = target;
    public void Reset()
    {
        _pending = null;
        _prepared = null;
    }

    /// <summary>
    /// Reopens the target by its stored id and checks three things: the name still matches
    /// case-insensitively, Classify with the whitelist still gives SafeBackground, and the process
    /// has no main window. On any failure the process is disposed and the exception rethrown, so a
    /// caller owns the returned Process only on success. GetProcessById sits outside the try, so if
    /// it throws there is nothing to dispose.
    /// </summary>
    private Process OpenEligible(BoostRunContext context)
    {
        var pending = _pending ?? throw new InvalidOperationException("No adaptive target");
        var process = Process.GetProcessById(pending.ProcessId);
        try
        {
            var safety = BoostProcessTools.Classify(process, context.GameExecutable, context.Boost.Settings.StutterRescueWhitelist);
            if (!string.Equals(process.ProcessName, pending.ProcessName, StringComparison.OrdinalIgnoreCase) || safety != BoostProcessClass.SafeBackground || process.MainWindowHandle != IntPtr.Zero)
                throw new InvalidOperationException("Target is protected, foreground, or has changed");
            return process;
        }
        catch { process.Dispose(); throw; }
    }

    public override Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        // Any exception from OpenEligible, including a vanished process, becomes a No carrying its
        // message; an eligible target still fails when EcoQoS is unsupported.
        try { using var process = OpenEligible(context); return Task.FromResult(BoostProcessTools.EcoQosSupported ? BoostEligibility.Yes(_pending!.Reason) : BoostEligibility.No("EcoQoS unavailable")); }
        catch (Exception ex) { return Task.FromResult(BoostEligibility.No(ex.Message)); }
    }

    public Task<System.Text.Json.Nodes.JsonObject> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = OpenEligible(context);
        var path = BoostProcessTools.TryGetPath(process);
        // A blank path or an unreadable QoS state aborts preparation, because rollback would have
        // nothing reliable to compare against or restore.
        if (string.IsNullOrWhiteSpace(path) || !BoostProcessTools.TryReadQos(process, out var original)) throw new InvalidOperationException("Cannot capture the original process state");
        // The adaptiveVersion key marks this snapshot format; RollbackAsync sends snapshots
        // without it to the base runner. Start time is stored as UTC ticks so that pid reuse by a
        // later process can be told apart.
        _prepared = new System.Text.Json.Nodes.JsonObject { ["adaptiveVersion"] = 1, ["pid"] = process.Id, ["path"] = path, ["startedUtcTicks"] = process.StartTime.ToUniversalTime().Ticks, ["priority"] = (int)process.PriorityClass, ["controlMask"] = original.ControlMask, ["stateMask"] = original.StateMask };
        // The caller gets a deep clone, so changes to the returned object cannot alter the stored
        // _prepared.
        return Task.FromResult((System.Text.Json.Nodes.JsonObject)_prepared.DeepClone());
    }

    /// <summary>
    /// Identity is pid plus start time plus a case-insensitive path. A missing key reads as null
    /// and never matches, so an incomplete snapshot never counts as the same instance.
    /// </summary>
    internal static bool SameInstance(System.Text.Json.Nodes.JsonObject snapshot, int pid, string path, long startedUtcTicks) =>
        snapshot["pid"]?.GetValue<int>() == pid &&
        snapshot["startedUtcTicks"]?.GetValue<long>() == startedUtcTicks &&
        string.Equals(snapshot["path"]?.GetValue<string>(), path, StringComparison.OrdinalIgnoreCase);

    private static bool Matches(Process process, System.Text.Json.Nodes.JsonObject snapshot) =>
        SameInstance(snapshot, process.Id, BoostProcessTools.TryGetPath(process) ?? "", process.StartTime.ToUniversalTime().Ticks);

    public override Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = _prepared ?? throw new InvalidOperationException("Snapshot must be persisted before apply");
        using var process = OpenEligible(context);
        // Applying only goes ahead on the exact instance that was prepared.
        if (!Matches(process, snapshot)) throw new InvalidOperationException("Process instance changed");
        // If the QoS masks or the priority moved between prepare and apply, the captured values
        // are stale and a later rollback would write wrong data, so the apply is refused.
        if (!BoostProcessTools.TryReadQos(process, out var before) || before.ControlMask != snapshot["controlMask"]!.GetValue<uint>() || before.StateMask != snapshot["stateMask"]!.GetValue<uint>() || (int)process.PriorityClass != snapshot["priority"]!.GetValue<int>())
            throw new InvalidOperationException("Process settings changed after capture");

        var oldClass = process.PriorityClass;
        // Ownership is claimed unless the throttle bit was already both controlled and on and the
        // priority is left alone. Example: ControlMask 1, StateMask 1, priority Idle gives false,
        // since the write below changes nothing effective.
        bool ownsClass = (before.ControlMask & 1u) == 0 || (before.StateMask & 1u) == 0 || oldClass is ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal;
        // The throttle request is bit 0 set in both ControlMask and StateMask; every other bit
        // keeps the value it had before.
        var desired = before;
        desired.ControlMask |= 1u;
        desired.StateMask |= 1u;
        if (!BoostProcessTools.TryWriteQos(process, desired)) throw new InvalidOperationException("EcoQoS write failed");
        // Only Normal and AboveNormal are lowered, to BelowNormal; VerifyAsync and RollbackAsync
        // apply the same rule when they work out the expected and original classes.
        if (oldClass is ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal) process.PriorityClass = ProcessPriorityClass.BelowNormal;
        // The outcome carries a clone of the prepared snapshot, so verify and rollback see the
        // same identity and original values that prepare stored.
        var appliedSnapshot = (System.Text.Json.Nodes.JsonObject)snapshot.DeepClone();
        return Task.FromResult(new BoostApplyOutcome(ownsClass, Lang.T(_pending!.ProcessName + ": проверяем влияние ограничения фона по кадрам.", _pending!.ProcessName + ": checking the background limit against frame timings."), appliedSnapshot));
    }

    public override Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        // Verification reopens the process by snapshot pid without OpenEligible; if the process is
        // gone, GetProcessById throws and the exception propagates.
        using var process = Process.GetProcessById(snapshot["pid"]!.GetValue<int>());
        var expectedOriginal = (ProcessPriorityClass)snapshot["priority"]!.GetValue<int>();
        // Expected class after apply: for example Normal becomes BelowNormal, while High stays
        // High.
        var expectedClass = expectedOriginal is ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal ? ProcessPriorityClass.BelowNormal : expectedOriginal;
        // The read-back passes only when the instance still matches, the class is as expected, and
        // bit 0 is set in both QoS masks.
        if (!Matches(process, snapshot) || process.PriorityClass != expectedClass || !BoostProcessTools.TryReadQos(process, out var actual) || (actual.ControlMask & actual.StateMask & 1u) == 0)
            throw new InvalidOperationException("Adaptive process settings failed read-back verification");
        return Task.FromResult(BoostVerifyResult.Ok(""));
    }

    public override Task<bool> RollbackAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        // Snapshots without the adaptiveVersion marker were not produced by PrepareAsync here and
        // go to the base class rollback.
        if (snapshot["adaptiveVersion"] is null) return base.RollbackAsync(context, snapshot, cancellationToken);
        try
        {
            using var process = Process.GetProcessById(snapshot["pid"]!.GetValue<int>());
            // An exited process has nothing left to restore, so rollback counts as done.
            if (process.HasExited) return Task.FromResult(true);
            // A different start time means the throttled instance is gone and its pid was reused,
            // which counts as success. Same start time but a different path cannot be resolved and
            // returns false.
            if (!Matches(process, snapshot)) return Task.FromResult(process.StartTime.ToUniversalTime().Ticks != snapshot["startedUtcTicks"]!.GetValue<long>());
            var oldClass = (ProcessPriorityClass)snapshot["priority"]!.GetValue<int>();
            // Priority goes back only while it is still BelowNormal; if something else changed it
            // during the session, that change is kept.
            if ((oldClass == ProcessPriorityClass.Normal || oldClass == ProcessPriorityClass.AboveNormal) && process.PriorityClass == ProcessPriorityClass.BelowNormal) process.PriorityClass = oldClass;
            if (!BoostProcessTools.TryReadQos(process, out var current)) return Task.FromResult(false);
            const uint bit = 1u;
            // A background actor may already own the control bit. Rewriting it here could remove
            // their protection; state identity already proves successful restart/reboot reset.
            if ((current.ControlMask & current.StateMask & bit) != 0)
            {
                // Only bit 0 is copied back from the captured masks. Example: captured 0/0 and
                // current 1/1 give 0/0, and any other bits stay as they are now.
                current.ControlMask = (current.ControlMask & ~bit) | (snapshot["controlMask"]!.GetValue<uint>() & bit);
                current.StateMask = (current.StateMask & ~bit) | (snapshot["stateMask"]!.GetValue<uint>() & bit);
                if (!BoostProcessTools.TryWriteQos(process, current)) return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
        catch (ArgumentException) { return Task.FromResult(true); }
        catch { return Task.FromResult(false); }
    }
}

/// <summary>
/// Transient CPU scheduling preference for the active window, restored by its pre-apply snapshot.
/// </summary>
public sealed class ForegroundQuantumRunner : IBoostRunner, IBoostPreparedRunner
{
    /// <summary>
    /// Registry key and value are under HKLM; GamingValue is the DWORD that apply writes and verify
    /// and rollback compare against.
    /// </summary>
    private const string Path = @"SYSTEM\CurrentControlSet\Control\PriorityControl";
    private const string ValueName = "Win32PrioritySeparation";
    private const int GamingValue = 0x26;

    public string ActionId => "boost.cpu.foreground-quantum";

    public Task<System.Text.Json.Nodes.JsonObject> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var original = context.Registry.CaptureLocalMachineValue(Path, ValueName);
        // A missing capture stops the session before anything is written, since rollback depends
        // on this original.
        if (original["captured"]?.GetValue<bool>() != true) throw new InvalidOperationException("The original foreground quantum could not be captured");
        return Task.FromResult(new System.Text.Json.Nodes.JsonObject { ["value"] = original });
    }

    /// <summary>
    /// Refuses without admin rights, and also when the value already equals GamingValue, because
    /// there would be nothing to change.
    /// </summary>
    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
        => Task.FromResult(!context.Admin.IsAdministrator
            ? BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required."))
            : context.Registry.ReadLocalMachineDword(Path, ValueName) == GamingValue ? BoostEligibility.No(Lang.T("Значение уже выставлено.", "The value is already set.")) : BoostEligibility.Yes(""));

    public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        // The value is captured again at apply time instead of reusing the prepared one; if that
        // capture fails the write is skipped and Nothing is returned.
        var original = context.Registry.CaptureLocalMachineValue(Path, ValueName);
        if (original["captured"]?.GetValue<bool>() != true) return Task.FromResult(BoostApplyOutcome.Nothing(Lang.T("Исходное значение прочитать не удалось — изменение пропущено ради гарантированного отката.", "The original value could not be read, so the change was skipped to keep the rollback guaranteed.")));
        context.Registry.SetLocalMachineDword(Path, ValueName, GamingValue);
        return Task.FromResult(new BoostApplyOutcome(true, Lang.T("Активному окну отдан приоритет планировщика (0x26).", "The foreground window now gets scheduler priority (0x26)."), new System.Text.Json.Nodes.JsonObject { ["value"] = original }));
    }

    public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        // Verification reads the live value and ignores the snapshot.
        var actual = context.Registry.ReadLocalMachineDword(Path, ValueName);
        return Task.FromResult(actual == GamingValue
            ? BoostVerifyResult.Ok(Lang.T("Значение прочитано обратно.", "The value was read back."))
            : BoostVerifyResult.Fail(Lang.T("Windows вернула " + actual + ", ожидалось " + GamingValue + ".", "Windows reports " + actual + ", expected " + GamingValue + ".")));
    }

    internal enum RollbackDisposition { Invalid, NoWrite, Restore }

    /// <summary>
    /// Invalid when the current read was not captured (passed as trialOwned) or the original was
    /// not captured. NoWrite when the live value is no longer GamingValue, since someone else
    /// changed it, or when the original was already a DWord equal to GamingValue. Otherwise
    /// Restore. Example: original DWord 2 with live 0x26 gives Restore; live 2 gives NoWrite.
    /// </summary>
    internal static RollbackDisposition DecideRollback(int? current, System.Text.Json.Nodes.JsonObject? original, bool trialOwned = true)
    {
        if (!trialOwned || original?["captured"]?.GetValue<bool>() != true) return RollbackDisposition.Invalid;
        if (current != GamingValue) return RollbackDisposition.NoWrite;
        var exists = original["exists"]?.GetValue<bool>() == true;
        if (exists && string.Equals(original["kind"]?.GetValue<string>(), "DWord", StringComparison.OrdinalIgnoreCase) && original["value"]?.GetValue<int>() == GamingValue)
            return RollbackDisposition.NoWrite;
        return RollbackDisposition.Restore;
    }

    public Task<bool> RollbackAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        // Unrelated scheduler tuning is preserved until our exact transient value appears.
        if (snapshot["value"] is not System.Text.Json.Nodes.JsonObject original) return Task.FromResult(false);
        try
        {
            var currentSnapshot = context.Registry.CaptureLocalMachineValue(Path, ValueName);
            var currentCaptured = currentSnapshot["captured"]?.GetValue<bool>() == true;
            bool currentExists = currentSnapshot["exists"]?.GetValue<bool>() == true;
            // A missing value or one that is not a DWord becomes null, which DecideRollback treats
            // as not GamingValue, leading to NoWrite.
            int? current = currentExists && string.Equals(currentSnapshot["kind"]?.GetValue<string>(), "DWord", StringComparison.OrdinalIgnoreCase) ? currentSnapshot["value"]?.GetValue<int>() : null;
            var decision = DecideRollback(current, original, currentCaptured);
            if (decision == RollbackDisposition.Invalid) return Task.FromResult(false);
            // NoWrite still returns true: the value was left alone on purpose, not through a
            // failure.
            if (decision == RollbackDisposition.Restore) context.Registry.RestoreLocalMachineValue(original);
            return Task.FromResult(true);
        }
        catch (Exception ex) { context.Log.Warning(Lang.T("Не удалось вернуть квант активного окна", "The foreground quantum could not be restored"), ex.Message); return Task.FromResult(false); }
    }
}

/// <summary>
/// Pauses the background maintenance/defragmentation scheduler for the duration of a session —
/// an uncontended disk serves game streaming much better than a Windows maintenance pass would.
/// </summary>
public sealed class MaintenanceHoldRunner : IBoostRunner
{
    /// <summary>
    /// HKLM maintenance value; apply sets it to 1 and verify expects 1.
    /// </summary>
    private const string Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance";
    private const string ValueName = "MaintenanceDisabled";

    public string ActionId => "boost.background.maintenance-hold";

    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
        => Task.FromResult(context.Admin.IsAdministrator ? BoostEligibility.Yes("") : BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required.")));

    public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var original = context.Registry.CaptureLocalMachineValue(Path, ValueName);
        if (original["captured"]?.GetValue<bool>() != true) return Task.FromResult(BoostApplyOutcome.Nothing(Lang.T("Состояние обслуживания прочитать не удалось — изменение пропущено.", "The maintenance state could not be read, so the change was skipped.")));
        // The write happens only after the original state was captured, so rollback has something
        // to restore.
        context.Registry.SetLocalMachineDword(Path, ValueName, 1);
        return Task.FromResult(new BoostApplyOutcome(true, Lang.T("Плановое обслуживание Windows приостановлено на время сессии.", "Windows scheduled maintenance is paused for the session."), new System.Text.Json.Nodes.JsonObject { ["value"] = original }));
    }

    public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
        => Task.FromResult(context.Registry.ReadLocalMachineDword(Path, ValueName) == 1
            ? BoostVerifyResult.Ok(Lang.T("Пауза подтверждена чтением.", "The pause was confirmed by a read-back."))
            : BoostVerifyResult.Fail(Lang.T("Windows не приняла паузу обслуживания.", "Windows did not accept the maintenance pause.")));

    public Task<bool> RollbackAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        if (snapshot["value"] is not System.Text.Json.Nodes.JsonObject original) return Task.FromResult(false);
        // Unlike ForegroundQuantumRunner, rollback restores the captured value without checking
        // the live one, so any change made during the session is overwritten.
        try { context.Registry.RestoreLocalMachineValue(original); return Task.FromResult(true); }
        catch (Exception ex) { context.Log.Warning(Lang.T("Не удалось вернуть плановое обслуживание", "Scheduled maintenance could not be restored"), ex.Message); return Task.FromResult(false); }
    }
}

/// <summary>
/// Releases working sets of safe background apps under a high physical-memory load, keeping their
/// pages on the standby list instead of disk. Reversible and no settings change: working sets
/// grow back on demand, and the cooldown prevents any trim loop.
/// </summary>
public sealed class MemoryPressureTrimRunner : IBoostRunner
{
    /// <summary>
    /// The cooldown is measured from the last ApplyAsync. The initial MinValue makes CanRunAgain
    /// true before the first run.
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(5);
    private DateTime _lastRunUtc = DateTime.MinValue;

    public string ActionId => "boost.memory.pressure-trim";
    public bool CanRunAgain => DateTime.UtcNow - _lastRunUtc >= MinimumInterval;

    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var pressure = context.Boost.RamPressurePercent;
        // Trimming is only allowed at 82 percent physical memory load or above; below that the No
        // carries the measured percentage.
        return Task.FromResult(pressure >= 82
            ? BoostEligibility.Yes("")
            : BoostEligibility.No(Lang.T($"Памяти хватает — занято {pressure:0}%. Вмешательство только навредит.", $"There is enough memory — {pressure:0}% used. Interfering would only hurt.")));
    }

    public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        int trimmed = 0;
        double freedMb = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // When encoder protection is on, any process whose name starts with obs is
                    // skipped, whatever its classification.
                    if (context.Policy.ProtectEncoder && process.ProcessName.StartsWith("obs", StringComparison.OrdinalIgnoreCase)) continue;
                    if (BoostProcessTools.Classify(process, context.GameExecutable) != BoostProcessClass.SafeBackground) continue;
                    var before = process.WorkingSet64;
                    // Working sets under 48 MiB (50,331,648 bytes) are not worth trimming and are
                    // skipped.
                    if (before < 48L * 1024 * 1024) continue;
                    if (!BoostProcessTools.TryTrimWorkingSet(process)) continue;
                    // Process caches WorkingSet64, so without Refresh the after-value would equal
                    // the before-value and nothing would count as freed.
                    process.Refresh();
                    // Math.Max keeps a working set that grew during the trim from subtracting from
                    // the total.
                    freedMb += Math.Max(0, before - process.WorkingSet64) / 1024.0 / 1024.0;
                    trimmed++;
                }
                catch { continue; }
            }
        }
        // The cooldown starts even when nothing was trimmed.
        _lastRunUtc = DateTime.UtcNow;
        var snapshot = new System.Text.Json.Nodes.JsonObject { ["trimmed"] = trimmed, ["freedMb"] = Math.Round(freedMb, 1) };
        // With zero trimmed processes the outcome reports no system change, but it still carries
        // the counts snapshot.
        return Task.FromResult(trimmed == 0
            ? new BoostApplyOutcome(false, Lang.T("Подходящих фоновых рабочих наборов не нашлось.", "No suitable background working sets were found."), snapshot)
            : new BoostApplyOutcome(true, Lang.T($"Разгружено рабочих наборов: {trimmed}. Давление памяти снижено, страницы остались в резервном списке.", $"{trimmed} working sets were relieved. Memory pressure is lower and the pages stay on the standby list."), snapshot));
    }

    /// <summary>
    /// Nothing is read back here; the result is always Ok.
    /// </summary>
    public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
        => Task.FromResult(BoostVerifyResult.Ok(Lang.T("Результат подтверждает Proof Engine на замере «после».", "Proof Engine confirms the result on the after run.")));

    /// <summary>
    /// There is no setting to restore, because trimmed pages come back on demand, so rollback
    /// always succeeds.
    /// </summary>
    public Task<bool> RollbackAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
        => Task.FromResult(true);
}

/// <summary>
/// Switches the whole machine to the validated high-performance plan for the session. Unlike
/// component slices it always prepares the plan: without a proven restore target nothing is
/// switched, because the machine must never be left in a modified state without rollback.
/// </summary>
public sealed class AdaptivePowerRunner : IBoostRunner
{
    public string ActionId => "boost.power.session-plan";

    public async Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        // Refuses without admin rights, and also when the active plan GUID cannot be read, since
        // that GUID is the restore target.
        if (!context.Admin.IsAdministrator) return BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required."));
        return string.IsNullOrWhiteSpace(await context.PowerPlan.GetActiveGuidAsync(cancellationToken))
            ? BoostEligibility.No(Lang.T("Текущую схему питания определить не удалось — без неё нет гарантированного отката.", "The active power plan could not be read, so a guaranteed rollback is impossible."))
            : BoostEligibility.Yes("");
    }

    public async Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var profile = ProfilePolicyService.Resolve(context.Boost.Settings.SelectedProfileId);
        // The profile comes from the selected settings profile; the power plan service decides
        // whether anything actually switches.
        var outcome = await context.PowerPlan.ApplyGamingPlanAsync(profile, false, cancellationToken);
        // If the service reports no change, Nothing is returned and no snapshot is stored for
        // rollback.
        if (!outcome.ChangedSystem) return BoostApplyOutcome.Nothing(outcome.Message);
        return new BoostApplyOutcome(true, outcome.Message,
            new System.Text.Json.Nodes.JsonObject { ["previous"] = outcome.Snapshot.PreviousGuid, ["applied"] = outcome.Snapshot.AppliedGuid, ["created"] = outcome.Snapshot.CreatedByAlveRex });
    }

    public async Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        var expected = snapshot["applied"]?.GetValue<string>();
        // With no applied GUID recorded there is nothing to compare, so verification passes
        // without a read.
        if (string.IsNullOrWhiteSpace(expected)) return BoostVerifyResult.Ok("");
        var actual = await context.PowerPlan.GetActiveGuidAsync(cancellationToken);
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
            ? BoostVerifyResult.Ok(Lang.T("Схема питания активна.", "The power plan is active."))
            : BoostVerifyResult.Fail(Lang.T("Windows не переключилась на игровую схему.", "Windows did not switch to the gaming plan."));
    }

    public async Task<bool> RollbackAsync(BoostRunContext context, System.Text.Json.Nodes.JsonObject snapshot, CancellationToken cancellationToken)
    {
        var previous = snapshot["previous"]?.GetValue<string>();
        var applied = snapshot["applied"]?.GetValue<string>();
        // A missing previous or applied GUID means there is no proven restore target, so rollback
        // reports failure without acting.
        if (string.IsNullOrWhiteSpace(previous) || string.IsNullOrWhiteSpace(applied)) return false;
        bool created = snapshot["created"]?.GetValue<bool>() == true;
        // The snapshot is rebuilt from the stored fields, and the created flag defaults to false
        // when absent.
        var restored = await context.PowerPlan.RestoreAsync(new PowerPlanSnapshot(previous, applied, created), cancellationToken);
        return restored.Success;
    }
}
