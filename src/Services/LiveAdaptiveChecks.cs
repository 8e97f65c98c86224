/*
 * Runs a self-check of the live adaptive path and returns the message of each assertion that
 * failed, so an empty list means every check passed. A LiveAdaptiveController is driven through
 * scripted samples. Apply records a change at the sample's own second, Step stamps a 30-second
 * window ending at that second, and Reset between scenarios clears the controller's memory. Later
 * sections call static helpers of the stutter, stability-guard, frame-timing and rollback services
 * directly. The last section runs the stability guard against an in-memory runner to check
 * journalling around apply, rollback, failure and cancellation.
 */
using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Services;

internal static class LiveAdaptiveChecks
{
    /// <summary>
    /// Scripted runner for the rescue action. It prepares a snapshot holding 17 and, during apply,
    /// records whether the guard has already journalled that snapshot for its session. It can throw
    /// after the simulated write, and it reports rollback success from CanRestore.
    /// </summary>
    private sealed class FakeRunner : IBoostRunner, IBoostPreparedRunner
    {
        private readonly StabilityGuardService guard;
        private readonly string session;
        /// <summary>
        /// Set in ApplyAsync. True only if a pending guard entry for this session carries the
        /// prepared value 17, so the snapshot was journalled before apply ran.
        /// </summary>
        public bool SawPreparedJournal;
        /// <summary>
        /// Cleared by PrepareAsync and set by RollbackAsync, so after a run it tells whether that
        /// run's rollback reported success.
        /// </summary>
        public bool Restored;
        public bool FailAfterWrite;
        /// <summary>
        /// ApplyAsync checks this before FailAfterWrite, so with both set, as in the last check,
        /// cancellation is what gets thrown.
        /// </summary>
        public bool CancelAfterWrite;
        public bool CanRestore = true;
        public FakeRunner(StabilityGuardService guard, string session) { this.guard = guard; this.session = session; }
        public string ActionId => "boost.stutter.rescue";
        public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken token) => Task.FromResult(BoostEligibility.Yes());
        public Task<JsonObject> PrepareAsync(BoostRunContext context, CancellationToken token)
        {
            // Resets the flag so a later assert sees only the rollback of the current run, not one
            // left over from an earlier run.
            Restored = false;
            return Task.FromResult(new JsonObject { ["original"] = 17 });
        }
        public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken token)
        {
            // Runs before either injected throw, so the journal check is recorded even on the
            // failing and cancelled runs.
            SawPreparedJournal = guard.Pending.Any(item => item.SessionId == session && item.Payload["original"]?.GetValue<int>() == 17);
            if (CancelAfterWrite) throw new OperationCanceledException();
            if (FailAfterWrite) throw new InvalidOperationException("Injected partial-write failure");
            return Task.FromResult(new BoostApplyOutcome(true, string.Empty, new JsonObject { ["original"] = 17 }));
        }
        public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken token) => Task.FromResult(BoostVerifyResult.Ok());
        /// <summary>
        /// Reports whatever CanRestore holds, which lets the checks make rollback fail and then
        /// succeed on retry.
        /// </summary>
        public Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken token) { Restored = CanRestore; return Task.FromResult(CanRestore); }
    }

    /// <summary>
    /// Collects failures instead of stopping at the first one. The log is only needed by the
    /// services built in the final section.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync(LogService log)
    {
        var failures = new List<string>();
        void Assert(bool condition, string message) { if (!condition) failures.Add(message); }
        var controller = new LiveAdaptiveController();
        // Frame times are in milliseconds, since a 12 FPS window is built from 1000/12 below. 2000
        // × 15 ms, 3000 × 10 ms and 1500 × 20 ms each fill exactly 30 seconds, one Step window.
        // Against the 15 ms baseline, 10 ms is the faster, improved case and 20 ms the slower,
        // regressed one.
        var baseline = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(15d, 2000).ToArray());
        var changed = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(10d, 3000).ToArray());
        var regressed = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(20d, 1500).ToArray());
        var target = new StutterRescueTarget("OneDrive", 42, StutterCause.BackgroundCpu, 9, 0.8, "test");
        // The base sample sits at second 100, carries the baseline frames and offers target as its
        // candidate. Most scenarios derive from it with "with" expressions.
        var sample = new LivePcSample(100, 1, 5, true, true, true, baseline, 95, 70, 8, 60, 0, 1, target);
        void Apply(LivePcSample s) => controller.Applied(s, target, s.AtSeconds);
        // Wraps controller.Step and stamps a window [AtSeconds − 30, AtSeconds]. The defaults mean
        // adaptive mode is on, a match is running, and no stream or proof run is active. Calls
        // that pass window bounds themselves go straight to controller.Step.
        LiveAdaptiveDecision Step(LivePcSample s, bool enabled = true, bool? match = true, bool stream = false, bool proof = false)
            => controller.Step(s with { WindowStartSeconds = s.AtSeconds - 30d, WindowEndSeconds = s.AtSeconds }, enabled, match, stream, proof);
        Assert(Step(sample).Action == LiveAdaptiveAction.Apply, "Sustained pressure must be actionable");
        var frameLimited = sample with { FrameThreadSaturated = true, GpuPercent = 28 };
        // The same saturated-thread sample must report the 28% GPU figure while in the foreground,
        // and must not report it once Foreground is false.
        Assert(AppServices.DescribeGameCoreLimit(frameLimited, 0.98, 0d, false, 144).Contains("28%"), "The observed Fortnite thread limit must be visible even with GPU headroom");
        Assert(!AppServices.DescribeGameCoreLimit(frameLimited with { Foreground = false }, 0.98, 0d, false, 144).Contains("28%"), "An inactive game must not be diagnosed from stale or background telemetry");
        Apply(sample);
        // At 110 the window [80, 110] still spans the change made at 100, so no verdict may be
        // formed yet.
        Assert(Step(sample with { AtSeconds = 110d }).Action == LiveAdaptiveAction.Observe, "Must settle before comparing");
        // The window [105, 135] lies wholly after the change, and its 10 ms frames beat the 15 ms
        // baseline.
        Assert(Step(sample with { AtSeconds = 135d, Frames = changed }).Action == LiveAdaptiveAction.Observe, "Improvement keeps the lease");
        Assert(controller.LastComparison?.Verdict == ProofVerdict.Improved, "Must reuse the Proof Engine verdict");

        // Separate controller whose change is recorded at 110 while the sample itself says 100.
        // This checks that settling and the lease count from the recorded apply time. By these
        // asserts a window starting at 114 is rejected and one starting at 115 counts, so settling
        // lasts five seconds.
        var plateauGate = new LiveAdaptiveController();
        plateauGate.Applied(sample, target, 110d);
        var settling = sample with { AtSeconds = 144d, WindowStartSeconds = 114d, WindowEndSeconds = 144d, Frames = changed };
        Assert(plateauGate.Step(settling, true, true).Action == LiveAdaptiveAction.Observe && plateauGate.LastComparison == null, "Verification must exclude the full settling interval after actual apply");
        plateauGate.Step(settling with { AtSeconds = 145d, WindowStartSeconds = 115d, WindowEndSeconds = 145d }, true, true);
        Assert(plateauGate.LastComparison?.Verdict == ProofVerdict.Improved, "A window entirely after actual settling must count");
        plateauGate.Reset();
        plateauGate.Applied(sample, target, 110d);
        // Relative to the recorded apply at 110, second 280 (170 s later) still observes and 290
        // (180 s later) restores. This matches the three-minute lease that the sample's own time
        // of 100 would have ended at 280.
        Assert(plateauGate.Step(sample with { AtSeconds = 280d, WindowReady = false }, true, true).Action == LiveAdaptiveAction.Observe && plateauGate.Step(sample with { AtSeconds = 290d, WindowReady = false }, true, true).Action == LiveAdaptiveAction.Restore, "The base lease must start when the operation actually completes");

        // The controller still holds the lease from the change at 100. The window [140, 170] of 20
        // ms frames regresses, so it must restore.
        Assert(Step(sample with { AtSeconds = 170d, Frames = regressed }).Action == LiveAdaptiveAction.Restore, "Later regression must restore");
        // Restored has not been called yet, so the pending restore must be asked for again even
        // though these frames would look better.
        Assert(Step(sample with { AtSeconds = 171d, Frames = changed }).Action == LiveAdaptiveAction.Restore, "Failed restoration must keep retrying even if metrics improve");
        // Acknowledges the restore; from here the regressed target must stay blocked.
        controller.Restored(170d);
        Assert(Step(sample with { AtSeconds = 220d }).Action == LiveAdaptiveAction.Observe, "Regressed target must not reapply");

        controller.Reset(); Apply(sample);
        // The window [105, 135] carries the unchanged 15 ms frames, so the change is neither
        // better nor worse and must be undone.
        Assert(Step(sample with { AtSeconds = 135d }).Action == LiveAdaptiveAction.Restore, "Unproven change must restore");

        // Each sample breaks one live condition after the change is in place: stale data, lost
        // foreground, a new capture generation, or a different rendering process.
        foreach (var bad in new[] { sample with { Fresh = false }, sample with { Foreground = false }, sample with { CaptureGeneration = 2 }, sample with { RenderingProcessId = 9 } })
        {
            controller.Reset(); Apply(sample);
            Assert(Step(bad).Action == LiveAdaptiveAction.Restore, "Lost capture/foreground/renderer must restore");
        }
        // Each label turns off one condition through Step's flags: enabled false, match false,
        // stream true or proof true.
        foreach (var due in new[] { "disabled", "lobby", "stream", "proof" })
        {
            controller.Reset(); Apply(sample);
            Assert(Step(sample, due != "disabled", due != "lobby", due == "stream", due == "proof").Action == LiveAdaptiveAction.Restore, due + " must restore");
        }
        controller.Reset(); Apply(sample);
        // The first low CPU reading at 110 only starts the release. The assert expects the restore
        // on the second low reading, 15 seconds later.
        Step(sample with { AtSeconds = 110d, CpuPercent = 40 });
        Assert(Step(sample with { AtSeconds = 125d, CpuPercent = 40 }).Action == LiveAdaptiveAction.Restore, "Pressure release needs hysteresis");
        controller.Reset(); Apply(sample);
        // No window has proven the change before 280, so improved frames at that point cannot stop
        // the lease from ending.
        Assert(Step(sample with { AtSeconds = 280d, Frames = changed }).Action == LiveAdaptiveAction.Restore, "Every change has a bounded lease");

        // Each sample lacks one piece of evidence or shows one blocking reading, checked on a
        // fresh controller so no earlier state can mask it.
        foreach (var unsafeSample in new[] { sample with { Fresh = false }, sample with { WindowReady = false }, sample with { GpuPercent = null }, sample with { GpuPercent = 99 }, sample with { AvailableRamGb = null }, sample with { AvailableRamGb = 0.5 }, sample with { Candidate = null } })
        {
            controller.Reset();
            Assert(Step(unsafeSample).Action == LiveAdaptiveAction.Observe, "Missing/unsafe evidence must prevent apply");
        }

        // Low free RAM by itself is normal modern-Windows behaviour and must not
        // disable the otherwise-live adaptive path.
        controller.Reset();
        var lowRamOnly = sample with { AvailableRamGb = 0.8, PagesInPerSecond = 0 };
        Assert(Step(lowRamOnly).Action == LiveAdaptiveAction.Apply, "Low free RAM without paging must not disable the live path");

        // Real paging must still block, and say which process was the cause.
        controller.Reset();
        // The reason text must carry the holder's name, a figure for its roughly 4.7 GB, and the
        // 4525 paging rate.
        var paging = sample with { AvailableRamGb = 0.8, PagesInPerSecond = 4525, MemoryHolderName = "claude", MemoryHolderBytes = 4_700_000_000 };
        var pagingVerdict = Step(paging);
        Assert(pagingVerdict.Action == LiveAdaptiveAction.Observe, "Real paging must block intervention");
        Assert(pagingVerdict.Reason.Contains("claude", StringComparison.OrdinalIgnoreCase), "Memory verdict must name the heaviest background app");
        Assert(pagingVerdict.Reason.Contains("4", StringComparison.Ordinal), "Memory verdict must say how much that app holds");
        Assert(pagingVerdict.Reason.Contains("4525", StringComparison.Ordinal), "Memory verdict must say how hard the machine is paging");
        controller.Reset();
        Assert(Step(sample with { AvailableRamGb = 0.8, PagesInPerSecond = null }).Action == LiveAdaptiveAction.Observe, "Unknown paging must fall back to the conservative RAM rule");

        // After a restore at 100, second 140 is still in cooldown and 146 may apply again. The
        // cooldown therefore ends between 40 and 46 seconds after a restore.
        controller.Reset(); controller.Restored(100d); Assert(Step(sample with { AtSeconds = 140d }).Action == LiveAdaptiveAction.Observe, "Cooldown prevents oscillation"); Assert(Step(sample with { AtSeconds = 146d }).Action == LiveAdaptiveAction.Apply, "Cooldown eventually permits new evidence");

        controller.Reset(); Apply(sample);
        // Window [106, 136] starts after the five-second settle that follows the change at 100.
        var comparedSample = sample with { AtSeconds = 136d, WindowStartSeconds = 106d, WindowEndSeconds = 136d, Frames = changed };
        // Moving the start to 99 pulls in frames from before the change at 100, so no comparison
        // may be stored.
        Assert(controller.Step(comparedSample with { WindowStartSeconds = 99d }, true, true).Action == LiveAdaptiveAction.Observe && controller.LastComparison == null, "A window containing pre-change frames cannot validate the change");
        controller.Step(comparedSample, true, true);
        var firstComparison = controller.LastComparison;
        // Window [110, 140] overlaps the compared [106, 136]. The stored comparison must stay the
        // same object even though these frames regress.
        controller.Step(comparedSample with { AtSeconds = 140d, WindowStartSeconds = 110d, WindowEndSeconds = 140d, Frames = regressed }, true, true);
        Assert(ReferenceEquals(controller.LastComparison, firstComparison), "Overlapping windows must not count as independent evidence");
        // Window [136, 166] shares no span with [106, 136], so its regression counts and forces a
        // restore.
        Assert(controller.Step(comparedSample with { AtSeconds = 166d, WindowStartSeconds = 136d, WindowEndSeconds = 166d, Frames = regressed }, true, true).Action == LiveAdaptiveAction.Restore, "The next disjoint window must still detect regression");

        controller.Reset(); Apply(sample);
        // 200 frames of 40 ms fill the 8-second quick windows used below, at 25 FPS.
        var severe = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(40d, 200).ToArray());
        var quickSample = sample with { AtSeconds = 114d, WindowReady = false, QuickWindowStartSeconds = 106d, QuickWindowEndSeconds = 114d, QuickFrames = severe };
        Assert(Step(quickSample).Action == LiveAdaptiveAction.Observe, "A single short-window alarm must not trigger oscillation");
        // A second consecutive severe quick window at 116 restores, well before a full window
        // first becomes comparable at 135.
        Assert(Step(quickSample with { AtSeconds = 116d, QuickWindowStartSeconds = 108d, QuickWindowEndSeconds = 116d }).Action == LiveAdaptiveAction.Restore, "Sustained severe degradation should restore before the 35s verification");
        controller.Reset(); Apply(sample);
        Step(quickSample with { QuickWindowStartSeconds = 101d }); // contains at least one pre-change frame
        // Both quick windows start at 101, inside the five-second settle after the change at 100,
        // so they cannot revoke it.
        Assert(Step(quickSample with { AtSeconds = 116d, QuickWindowStartSeconds = 101d }).Action == LiveAdaptiveAction.Observe, "Fast rollback must not use pre-settle frames");
        controller.Reset(); Apply(sample);
        // Frames improved, but the GPU reading jumped to 95. Under these asserts that counts as a
        // different scene, so the result is a restore rather than a kept change.
        Assert(Step(sample with { AtSeconds = 135d, Frames = changed, GpuPercent = 95 }).Action == LiveAdaptiveAction.Restore, "A changed scene must trigger fresh baseline collection rather than claim success");
        controller.Reset(); Apply(sample);
        Step(sample with { AtSeconds = 110d, CpuPercent = 40, FrameThreadSaturated = true });
        // With the frame thread saturated, the two low CPU readings that restored in the
        // hysteresis check above must not release the change.
        Assert(Step(sample with { AtSeconds = 125d, CpuPercent = 40, FrameThreadSaturated = true }).Action == LiveAdaptiveAction.Observe, "One saturated game thread must not be mistaken for cleared CPU pressure");
        controller.Reset();
        // Passes the raw sample without window bounds, bypassing the Step wrapper.
        Assert(controller.Step(sample, true, true).Action == LiveAdaptiveAction.Observe, "Missing window provenance must prevent apply");

        // With a share of 4 and the game-thread flag set, 16 cores counts as contention and 4
        // cores does not. Without the flag, even a second argument of 90 does not count.
        Assert(StutterHunterService.HasCpuContention(4d, 45, true, 16), "Single-thread CPU pressure should scale to core count");
        Assert(!StutterHunterService.HasCpuContention(4d, 90, false, 16), "Small background share without game-thread evidence must stay observational");
        Assert(!StutterHunterService.HasCpuContention(4d, 45, true, 4), "Small background share on a quad-core is not half a core");
        controller.Reset();
        // 360 frames of 1000/12 ms fill 30 seconds at 12 FPS.
        var moderate = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(1000d / 12d, 360).ToArray());
        Assert(Step(sample with { Frames = moderate }).Action == LiveAdaptiveAction.Apply, "A 12 FPS window must still be actionable");
        controller.Reset();
        // 200 frames of 150 ms also fill 30 seconds, but the frame count is below what the
        // controller accepts.
        var tooSmall = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(150d, 200).ToArray());
        Assert(Step(sample with { Frames = tooSmall }).Action == LiveAdaptiveAction.Observe, "A 200-frame window is too thin to decide on");

        // Both a high load (6e7) and stutter evidence are needed. Either alone must not make a
        // disk target.
        Assert(!StutterHunterService.HasDiskContention(6e7, 0), "Disk load without stutter evidence must not become a target");
        Assert(!StutterHunterService.HasDiskContention(5e6, 9), "Stutter evidence without disk load must not become a target");
        Assert(StutterHunterService.HasDiskContention(6e7, 3), "Sustained disk load implicated in stutters must be actionable");

        var noCpu = StutterHunterService.ExplainNoCpuCandidate("OneDrive", 20, 20, 95, false, 12, 3, 3);
        var idle = StutterHunterService.ExplainNoCpuCandidate("OneDrive", 1.5, 1.5, 60, false, 12, 0, 10);
        // tooShort differs from noCpu only in the last argument, so that argument alone must
        // change the message.
        var tooShort = StutterHunterService.ExplainNoCpuCandidate("OneDrive", 20, 20, 95, false, 12, 3, 10);
        Assert(idle.Contains("OneDrive"), "A refusal must name the process it measured");
        Assert(noCpu != idle && idle != tooShort && noCpu != tooShort, "Different refusals must not collapse into one message");
        Assert(StutterHunterService.ExplainNoDiskCandidate("Dropbox", 6e7, 0, 0, 10)
               != StutterHunterService.ExplainNoDiskCandidate("Dropbox", 1e6, 0, 0, 10),
            "Disk refusals must distinguish weak load from missing stutter evidence");

        controller.Reset();
        // With no candidate, the blocked reason given in the sample must appear unchanged in the
        // decision's reason.
        var deferred = Step(sample with { Candidate = null, CandidateBlockedReason = "проверочная причина" });
        Assert(deferred.Reason.Contains("проверочная причина"), "The controller must repeat why no candidate was taken");

        controller.Reset(); Apply(sample);
        // 70 frames of about 114 ms fill the 8-second quick window at 8.75 FPS. Enough frames are
        // present for two alarms to restore.
        var dipping = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(1000d / 8.75d, 70).ToArray());
        var dippingSample = sample with { AtSeconds = 114d, WindowReady = false, QuickWindowStartSeconds = 106d, QuickWindowEndSeconds = 114d, QuickFrames = dipping };
        Assert(Step(dippingSample).Action == LiveAdaptiveAction.Observe, "One short-window alarm must not restore on its own");
        Assert(Step(dippingSample with { AtSeconds = 116d, QuickWindowStartSeconds = 108d, QuickWindowEndSeconds = 116d }).Action == LiveAdaptiveAction.Restore, "Early rollback must work at low frame rates too");
        controller.Reset(); Apply(sample);
        // 50 frames of 160 ms also fill 8 seconds, but that count is below what early rollback
        // needs.
        var healthy = dippingSample with { QuickFrames = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(160d, 50).ToArray()) };
        Step(healthy);
        Assert(Step(healthy with { AtSeconds = 116d, QuickWindowStartSeconds = 108d, QuickWindowEndSeconds = 116d }).Action == LiveAdaptiveAction.Observe, "Fifty frames are too few to revoke a change");

        // A count of zero must produce a message different from that for 14 watched processes.
        Assert(StutterHunterService.ExplainIdleBackground(0) != StutterHunterService.ExplainIdleBackground(14), "An empty watch list must not read like an idle one");
        Assert(StutterHunterService.ExplainIdleBackground(14).Contains("14"), "An idle background must say how many processes were watched");

        // The decision that leaves a change in place is not an improvement and
        // must not be announced as one.
        controller.Reset();
        Apply(sample);
        var keep = sample with { AtSeconds = 136d, WindowStartSeconds = 106d, WindowEndSeconds = 136d, Frames = changed };
        controller.Step(keep, true, true);
        // Window [136, 166] follows the compared [106, 136] with no overlap. Its frames equal the
        // baseline, so the change is kept but must not be described as better.
        var heldBack = controller.Step(keep with { AtSeconds = 167d, WindowStartSeconds = 136d, WindowEndSeconds = 166d, Frames = baseline }, true, true);
        Assert(controller.LastComparison?.Verdict != ProofVerdict.Improved, "The second window here must not be an improvement");
        Assert(heldBack.Action == LiveAdaptiveAction.Observe && !heldBack.Reason.Contains("лучше") && !heldBack.Reason.Contains("improved"), "An unchanged window must not be reported as an improvement");

        controller.Reset();
        Apply(sample);
        Assert(Step(sample with { AtSeconds = 135d, Frames = baseline }).Action == LiveAdaptiveAction.Restore, "An unproven change must still be restored");
        controller.Restored(135d);
        // Second 200 is 65 seconds after this restore and still blocked. That is longer than the
        // fresh-controller cooldown checked above, so an unproven attempt waits out a longer
        // cooldown.
        Assert(Step(sample with { AtSeconds = 200d }).Action == LiveAdaptiveAction.Observe, "An unproven process must wait out its cooldown");
        // Second 320, 185 seconds after the restore, allows a second attempt.
        Assert(Step(sample with { AtSeconds = 320d }).Action == LiveAdaptiveAction.Apply, "An unproven process must get a second chance in a different scene");
        Apply(sample with { AtSeconds = 320d });
        Assert(Step(sample with { AtSeconds = 355d, Frames = baseline }).Action == LiveAdaptiveAction.Restore, "A second unproven window must restore too");
        controller.Restored(355d);
        // After two unproven attempts, even 345 seconds later must stay blocked.
        Assert(Step(sample with { AtSeconds = 700d }).Action == LiveAdaptiveAction.Observe, "Two unproven attempts must end that process's chances for the session");

        controller.Reset();
        Apply(sample);
        Assert(Step(sample with { AtSeconds = 135d, Frames = regressed }).Action == LiveAdaptiveAction.Restore, "A regression must restore");
        controller.Restored(135d);
        // A regression blocks the target for the rest of the session, here checked 765 seconds
        // after the restore.
        Assert(Step(sample with { AtSeconds = 900d }).Action == LiveAdaptiveAction.Observe, "A process that made frames worse must never come back");

        controller.Reset();
        Apply(sample);
        Assert(Step(sample with { AtSeconds = 135d, Frames = changed }).Action == LiveAdaptiveAction.Observe, "A proven window keeps the lease");
        controller.Restored(140d);
        // A pair proven earlier may be applied again 60 seconds after its restore.
        Assert(Step(sample with { AtSeconds = 200d }).Action == LiveAdaptiveAction.Apply, "A proven target may be applied again");
        Apply(sample with { AtSeconds = 200d });
        // Window [206, 236] starts after the five-second settle following the change at 200. The
        // baseline frames show no regression, so the earlier proof keeps the change.
        var keptAgain = Step(sample with { AtSeconds = 236d, Frames = baseline });
        Assert(keptAgain.Action == LiveAdaptiveAction.Observe, "A pair proven this session is kept on a measured no-regression window");
        Assert(!keptAgain.Reason.Contains("лучше") && !keptAgain.Reason.Contains("improved"), "Keeping a change on an earlier proof must not be announced as a fresh improvement");

        controller.Reset();
        Apply(sample);
        Assert(Step(sample with { AtSeconds = 135d, Frames = changed }).Action == LiveAdaptiveAction.Observe, "The first window proves the change");
        // Proven at 135, the change outlives the 280 lease end that applies to unproven changes.
        Assert(Step(sample with { AtSeconds = 290d, Frames = changed }).Action == LiveAdaptiveAction.Observe, "A proven hold must outlive the three-minute lease");
        double probeSecond = 321d;
        LiveAdaptiveAction finalAction = LiveAdaptiveAction.Observe;
        // Probes every 31 seconds so consecutive 30-second windows never overlap. The loop stops
        // at the first non-observe action or once the probe passes 1300.
        for (; probeSecond <= 1300d && finalAction == LiveAdaptiveAction.Observe; probeSecond += 31d)
            finalAction = Step(sample with { AtSeconds = probeSecond, Frames = changed }).Action;
        // The loop adds 31 after the step that ended it, so subtracting 31 gives that step's
        // second.
        var restoredAt = probeSecond - 31d;
        // Probes fall on 321 + 31k, so the accepted range covers 910, 941, 972, 1003 and 1034. If
        // no probe ever restores, finalAction stays Observe and the check fails.
        Assert(finalAction == LiveAdaptiveAction.Restore && restoredAt >= 900d && restoredAt <= 1035d, "Even a proven hold must collect a fresh baseline within fifteen minutes");

        var diskTarget = new StutterRescueTarget("Dropbox", 43, StutterCause.BackgroundDisk, 5, 0.75, "test");
        controller.Reset();
        var contended = sample with { DiskCandidate = diskTarget, GpuPercent = 99 };
        // Both candidates are present and the GPU reads 99. The decision must pick the disk target
        // rather than give up on the GPU-limited CPU one.
        Assert(Step(contended).Target == diskTarget, "A GPU-limited CPU candidate must not mask an evidenced disk candidate");

        var diskController = new LiveAdaptiveController();
        diskController.Applied(contended, diskTarget, contended.AtSeconds);
        diskController.Step(contended with { AtSeconds = 110d, CpuPercent = 20 }, true, true);
        // Low CPU readings at 110 and 126 restored a CPU change above, but must not restore a disk
        // change.
        Assert(diskController.Step(contended with { AtSeconds = 126d, CpuPercent = 20 }, true, true).Action != LiveAdaptiveAction.Restore, "Quiet CPU cannot terminate an unverified disk intervention");

        controller.Reset();
        Assert(Step(sample with { Candidate = diskTarget, GpuPercent = 99 }).Action == LiveAdaptiveAction.Apply, "A disk storm must be actionable even when the GPU is saturated");
        controller.Reset();
        Assert(Step(sample with { Candidate = diskTarget, GpuPercent = null }).Action == LiveAdaptiveAction.Apply, "A disk target must not require a GPU reading");
        controller.Reset();
        Assert(Step(sample with { Candidate = diskTarget, AvailableRamGb = null }).Action == LiveAdaptiveAction.Observe, "Incomplete memory readings must still block a disk target");
        controller.Reset();
        Assert(Step(sample with { GpuPercent = 99 }).Action == LiveAdaptiveAction.Observe, "A CPU candidate must still yield to a GPU limit");

        // Five-argument overload: by these asserts, the picked process needs a share of 6 rather
        // than 2, the background total must reach 24, and a third argument of 60 instead of 92
        // blocks it.
        Assert(!StutterHunterService.HasCpuContention(6.0, 6.0, 92, false, 12), "One small process on a busy system is not contention");
        Assert(StutterHunterService.HasCpuContention(6.0, 24.0, 92, false, 12), "A crowded background adding up to a quarter of the CPU is contention");
        Assert(!StutterHunterService.HasCpuContention(2.0, 24.0, 92, false, 12), "The process picked out of a crowded background must be a real contributor");
        Assert(!StutterHunterService.HasCpuContention(6.0, 24.0, 60, false, 12), "A crowded background on an idle system is not contention");
        Assert(StutterHunterService.ExplainNoCpuCandidate("OneDrive", 6.0, 14.0, 92, false, 12, 0, 10).Contains("14"), "A refusal must say how much the whole background takes");

        Assert(!StutterHunterService.ConfirmedEnough(10, 5), "Five confirmations out of ten are a spike, not contention");
        Assert(StutterHunterService.ConfirmedEnough(10, 6), "A background that goes quiet for a second must still be actionable");
        // Five of ten confirmations fail and six of ten pass. Six of six fail because the history
        // is too short.
        Assert(!StutterHunterService.ConfirmedEnough(6, 6), "A decision needs at least eight samples of history");
        Assert(StutterHunterService.RescueEvidenceScore(10, 7, 1.0, 0) > StutterHunterService.RescueEvidenceScore(10, 6, 0.0, 0),
               "Sustained stronger contention must carry more evidence than a marginal window");
        // A score of zero is expected for a single confirmation and for a three-sample history,
        // whatever the other inputs.
        Assert(StutterHunterService.RescueEvidenceScore(10, 1, 1.0, 0) == 0.0 && StutterHunterService.RescueEvidenceScore(3, 3, 1.0, 0) == 0.0, "A single spike or incomplete sampling must have no rescue evidence score");

        controller.Reset();
        // Each candidate differs from the sample in generation or renderer, so the fresh
        // controller must not apply it.
        var otherGeneration = target with { CaptureGeneration = 2, RenderingProcessId = 5 };
        Assert(Step(sample with { Candidate = otherGeneration }).Action == LiveAdaptiveAction.Observe, "Candidate from a different capture generation must not apply");
        var otherRenderer = target with { CaptureGeneration = 1, RenderingProcessId = 9 };
        Assert(Step(sample with { Candidate = otherRenderer }).Action == LiveAdaptiveAction.Observe, "Candidate from another rendering process must not apply");
        // Provisional persistent trial owned by process 41. Later asserts mutate this object, so
        // their order matters.
        var rollback = new BoostSnapshot { ActionId = "boost.cpu.foreground-quantum", Scope = "Persistent", SessionId = "system", OwnerProcessId = 41, Committed = true, VerificationPending = true };
        // Here the caller is process 42, so ownerTrialIsLive describes the other owner's trial.
        Assert(StabilityGuardService.ShouldRecover(rollback, ownerProcessId: 42, ownerTrialIsLive: false), "Crash recovery must restore a provisional persistent trial");
        Assert(!StabilityGuardService.ShouldRecover(rollback, ownerProcessId: 42, ownerTrialIsLive: true), "Recovery must not steal a provisional trial owned by another live copy");
        Assert(!StabilityGuardService.CanRestoreSnapshot(rollback, ownerProcessId: 42, ownerTrialIsLive: true), "Full restore must not touch a snapshot owned by another live copy");
        Assert(StabilityGuardService.CanRestoreSnapshot(rollback, ownerProcessId: 42, ownerTrialIsLive: false), "Full restore must allow the dead owner's exact journal entry");
        // Captured journal payload recording that the original value existed and was 24.
        var captured = new JsonObject { ["captured"] = true, ["exists"] = true, ["kind"] = "DWord", ["value"] = 24 };
        // A current value equal to the captured 24 needs no write, 38 must be restored, and 32
        // must be left alone.
        Assert(ForegroundQuantumRunner.DecideRollback(24, captured, trialOwned: true) == ForegroundQuantumRunner.RollbackDisposition.NoWrite, "Unchanged original value must not be written during crash recovery");
        Assert(ForegroundQuantumRunner.DecideRollback(38, captured, trialOwned: true) == ForegroundQuantumRunner.RollbackDisposition.Restore, "Owned foreground quantum must restore its captured original");
        Assert(ForegroundQuantumRunner.DecideRollback(32, captured, trialOwned: true) == ForegroundQuantumRunner.RollbackDisposition.NoWrite, "External registry change must survive trial rollback");
        // A payload not marked as captured, or an unreadable current value, yields Invalid so the
        // journal entry is kept.
        Assert(ForegroundQuantumRunner.DecideRollback(38, new JsonObject { ["captured"] = false }, trialOwned: true) == ForegroundQuantumRunner.RollbackDisposition.Invalid, "Invalid capture must retain its recovery journal");
        Assert(ForegroundQuantumRunner.DecideRollback(null, captured, trialOwned: false) == ForegroundQuantumRunner.RollbackDisposition.Invalid, "Unreadable current registry value must retain its recovery journal");
        // Arguments are the entries, the calling process, a liveness predicate and whether the
        // caller's own rollback failed.
        Assert(StabilityGuardService.UnresolvedRecoveryEntries(new[] { rollback }, 42, _ => true, ownRollbackFailed: false), "A different live owner must block further automatic changes");
        Assert(StabilityGuardService.UnresolvedRecoveryEntries(new[] { rollback }, 41, _ => true, ownRollbackFailed: true), "A failed rollback must block automation while its own trial entry remains");
        Assert(!StabilityGuardService.UnresolvedRecoveryEntries(Array.Empty<BoostSnapshot>(), 41, _ => true, ownRollbackFailed: true), "A successful restore must clear the readiness gate after journal cleanup");
        // Process 41 owns this entry, so the entry alone must not block its own run while no
        // rollback has failed.
        Assert(!StabilityGuardService.UnresolvedRecoveryEntries(new[] { rollback }, 41, _ => true, ownRollbackFailed: false), "The current active trial must not block its own verification");
        // Marks the trial accepted. The remaining snapshot checks run against this changed state.
        rollback.VerificationPending = false;
        Assert(!StabilityGuardService.UnresolvedRecoveryEntries(new[] { rollback }, 41, _ => true, ownRollbackFailed: true), "Accepted persistent entries must not keep a stale rollback failure latched");
        Assert(!StabilityGuardService.ShouldRecover(rollback, ownerProcessId: 42, ownerTrialIsLive: false), "Crash recovery must preserve accepted and legacy persistent changes");
        // A session-scoped entry is recovered even with verification no longer pending.
        rollback.Scope = "Session";
        Assert(StabilityGuardService.ShouldRecover(rollback, ownerProcessId: 42, ownerTrialIsLive: false), "Crash recovery must still restore orphaned session changes");
        Assert(FrameTimingSource.LiveStreamEnded(true, 5000, 0), "An interrupted live stream must be reported as such");
        // A live capture ended with 5000 rows and no frames, one with no rows, and a non-live
        // capture with rows must give three different answers.
        Assert(!FrameTimingSource.LiveStreamEnded(true, 0, 0), "A capture that never saw a row is not an interrupted stream");
        Assert(!FrameTimingSource.LiveStreamEnded(false, 5000, 0), "A measured capture with no frames is still a failure");
        var pathReads = 0;
        // Filter for game process 10 whose path lookup counts each call. The lookup places 11
        // beside the game, 12 in another folder, and gives an empty path for anything else.
        var frameFilter = new LiveGameFrameFilter(10, pid =>
        {
            pathReads++;
            return pid switch
            {
                10 => @"C:\game\launcher.exe",
                11 => @"C:\game\renderer.exe",
                12 => @"C:\browser\browser.exe",
                _ => string.Empty
            };
        });
        Assert(frameFilter.Accept(10) && frameFilter.Accept(11) && !frameFilter.Accept(12) && !frameFilter.Accept(13) && !frameFilter.Accept(-1), "Live frames must belong to the selected game or a verified sibling");
        var readsBefore = pathReads;
        for (var i = 0; i < 10000; i++) frameFilter.Accept(11);
        // Ten thousand repeat checks of 11 must not add a single path lookup.
        Assert(pathReads == readsBefore, "Frame filtering must cache paths instead of querying Windows per frame");
        // When no path can be read, only the game's own process id is accepted.
        Assert(new LiveGameFrameFilter(10, _ => string.Empty).Accept(10) && !new LiveGameFrameFilter(10, _ => string.Empty).Accept(11), "Unreadable game paths must not allow arbitrary processes");
        var identity = new JsonObject { ["pid"] = 42, ["path"] = @"C:\app.exe", ["startedUtcTicks"] = 100L };
        // The path is matched without regard to case, and the start ticks must match exactly.
        Assert(StutterRescueRunner.SameInstance(identity, 42, @"c:\APP.exe", 100L), "Matching process identity");
        Assert(!StutterRescueRunner.SameInstance(identity, 42, @"C:\app.exe", 101L), "PID reuse must never restore another process");
        Assert(!StutterRescueRunner.SameInstance(identity, 42, string.Empty, 100L), "Unreadable path must not be treated as identity");

        var guard = new StabilityGuardService(log);
        var context = new BoostRunContext(new BoostContext { Hardware = new(), Settings = new(), Metrics = new(), Bottleneck = new() }, new(), log, new RegistryService(log), new PowerPlanService(log), new AdminService(log));
        // Takes the real rescue action definition so the guard journals it under its registered
        // id.
        var rescue = BoostRegistry.Build().First(item => item.Id == "boost.stutter.rescue");
        // A fresh session id keeps these journal entries apart from any other session.
        var session = "live-selfcheck-" + Guid.NewGuid().ToString("N");
        var runner = new FakeRunner(guard, session);
        var applied = await guard.RunAsync(rescue, runner, context, session);
        Assert(applied.Applied && runner.SawPreparedJournal, "Recovery snapshot must exist before apply");
        runner.CanRestore = false;
        // With CanRestore false, rollback must report failure and the session's journal must
        // survive.
        Assert(!await guard.RollbackAsync(rescue.Id, runner, context, session), "Rollback failure must be reported");
        Assert(guard.HasSession(session), "Failed rollback must retain its journal");
        runner.CanRestore = true;
        Assert(await guard.RollbackAsync(rescue.Id, runner, context, session), "Rollback retry should succeed");
        Assert(!guard.HasSession(session), "Successful rollback must clear the journal");
        runner.FailAfterWrite = true;
        var failedApply = await guard.RunAsync(rescue, runner, context, session);
        // CanRestore is true again, so the guard's rollback after the throw succeeds and must
        // clear the journal.
        Assert(!failedApply.Applied && runner.Restored && !guard.HasSession(session), "Partial apply must restore");
        runner.CancelAfterWrite = true;
        // If RunAsync returns normally instead of throwing, Assert(false) records the failure.
        try { await guard.RunAsync(rescue, runner, context, session); Assert(false, "Cancellation must propagate"); }
        catch (OperationCanceledException) { Assert(runner.Restored && !guard.HasSession(session), "Cancellation must restore"); }
        return failures;
    }
}
