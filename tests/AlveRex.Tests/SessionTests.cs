using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;
using AlveRex.Services;

namespace AlveRex.Tests;

/// <summary>
/// The Boost journal (Boost/boost-journal.json) is one file per data root, so the tests that write
/// it run apart from every other collection.
/// </summary>
[CollectionDefinition("boost journal", DisableParallelization = true)]
public class BoostJournalCollection;

[Collection("boost journal")]
public class SessionTests
{
    /// <summary>
    /// One log is shared by every service these tests build.
    /// </summary>
    private static readonly LogService Log = new();

    [Fact]
    public async Task TheFirstCommitsLiveAdaptiveChecksPass()
    {
        // The list holds the checks that failed; empty means all held.
        Assert.Empty(await LiveAdaptiveChecks.RunAsync(Log));
    }

    /// <summary>
    /// Each contended sample holds 2000 frames at 15 ms (about 67 FPS) over the 30 s before 'at',
    /// and names process 42 as a background-CPU candidate.
    /// </summary>
    private static LivePcSample Contended(double at) => new(at, 1, 5, true, true, true,
        ProofEngineService.MetricsFromFrames(Enumerable.Repeat(15d, 2000).ToArray()), 95, 70, 8, 60, 0, 1,
        new StutterRescueTarget("OneDrive", 42, StutterCause.BackgroundCpu, 9, 0.8, "test"))
    { WindowStartSeconds = at - 30, WindowEndSeconds = at };

    [Fact]
    public void AnApplyTheCallerRefusedWaitsThreeMinutesAndTwoRefusalsEndTheProcesssChances()
    {
        var controller = new LiveAdaptiveController();
        Assert.Equal(LiveAdaptiveAction.Apply, controller.Step(Contended(100), true).Action);
        controller.Rejected("OneDrive", 100);
        // The refusal came at 100 s, and 100 s later the controller still only observes.
        Assert.Equal(LiveAdaptiveAction.Observe, controller.Step(Contended(200), true).Action);
        // 281 s is 181 s after the refusal, past the three-minute wait, so Apply returns.
        Assert.Equal(LiveAdaptiveAction.Apply, controller.Step(Contended(281), true).Action);
        controller.Rejected("OneDrive", 281);
        // After the second refusal the process gets no more applies, even 1719 s later, and the
        // reason names it.
        var later = controller.Step(Contended(2000), true);
        Assert.Equal(LiveAdaptiveAction.Observe, later.Action);
        Assert.Contains("OneDrive", later.Reason);
    }

    [Fact]
    public void AnExternalRestoreRequestHoldsUntilTheCallerConfirmsIt()
    {
        var controller = new LiveAdaptiveController();
        var sample = Contended(100);
        controller.Applied(sample, sample.Candidate!, 100);
        controller.RequestRestore("stream mode started");
        // 10 ms frames (100 FPS) beat the contended 15 ms, yet the pending request still restores,
        // with its own reason.
        var improved = sample with { AtSeconds = 136, WindowStartSeconds = 106, WindowEndSeconds = 136, Frames = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(10d, 3000).ToArray()) };
        Assert.Equal(new LiveAdaptiveDecision(LiveAdaptiveAction.Restore, "stream mode started"), controller.Step(improved, true));
        // Only the caller's Restored call ends the hold.
        controller.Restored(136);
        Assert.False(controller.Holding);
        Assert.Equal(LiveAdaptiveAction.Observe, controller.Step(Contended(150), true).Action);
    }

    private sealed class CountingRunner(string id, List<string> rolledBack, bool succeeds = true) : IBoostRunner
    {
        public string ActionId => id;
        public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(BoostEligibility.Yes());
        public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(BoostApplyOutcome.Nothing(""));
        public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken) => Task.FromResult(BoostVerifyResult.Ok());
        public Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
        {
            // Recording each rolled-back tag lets tests check which entries were undone and in
            // what order.
            rolledBack.Add(snapshot["tag"]!.GetValue<string>());
            return Task.FromResult(succeeds);
        }
    }

    private sealed class FailingCheckRunner(List<string> rolledBack) : IBoostRunner
    {
        public string ActionId => "boost.test.failing";
        public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(BoostEligibility.Yes());
        /// <summary>
        /// Apply reports a change with snapshot tag "changed", and the check that follows throws.
        /// </summary>
        public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(new BoostApplyOutcome(true, "", new JsonObject { ["tag"] = "changed" }));
        public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken) => throw new InvalidOperationException("read-back failed");
        public Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
        {
            rolledBack.Add(snapshot["tag"]!.GetValue<string>());
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task AChangeWhoseCheckThrowsIsRolledBackEvenWithoutAPrepareStep()
    {
        var rolledBack = new List<string>();
        var guard = new StabilityGuardService(Log);
        var action = new BoostAction
        {
            Id = "boost.test.failing", Category = BoostCategory.Session, Title = "failing", Description = "", Conditions = "",
            Contraindications = "", ExpectedEffect = "", RollbackText = "", Evaluate = _ => BoostEligibility.Yes()
        };

        // The throwing check must still lead to rollback and leave no pending entry for this
        // session.
        var result = await guard.RunAsync(action, new FailingCheckRunner(rolledBack), Context(), "failing-check");

        Assert.False(result.Applied);
        Assert.Equal(["changed"], rolledBack);
        Assert.DoesNotContain(guard.Pending, entry => entry.SessionId == "failing-check");
    }

    /// <summary>
    /// Owner 0 differs from this test's process id, so such entries belong to an owner no longer
    /// running. 'trial' marks an entry still awaiting verification.
    /// </summary>
    private static BoostSnapshot Entry(string id, string scope, string tag, int owner, bool trial = false) => new()
    {
        ActionId = id, Scope = scope, SessionId = "recover-" + tag, OwnerProcessId = owner,
        Payload = new JsonObject { ["tag"] = tag }, Committed = true, VerificationPending = trial
    };

    private static BoostRunContext Context() => new(new BoostContext { Hardware = new(), Settings = new(), Metrics = new(), Bottleneck = new() },
        new(), Log, new RegistryService(Log), new PowerPlanService(Log), new AdminService(Log));

    [Fact]
    public async Task StartupRecoveryRollsBackADeadOwnersSessionAndTrialEntriesNewestFirstAndKeepsTheRest()
    {
        var journal = new List<BoostSnapshot>
        {
            Entry("boost.test.session", "Session", "dead-session", 0),
            Entry("boost.test.persistent", "Persistent", "accepted", 0),
            Entry("boost.test.trial", "Persistent", "dead-trial", 0, trial: true),
            Entry("boost.test.live", "Session", "own-session", Environment.ProcessId)
        };
        Directory.CreateDirectory(AppPaths.Boost);
        File.WriteAllText(AppPaths.BoostJournalFile, JsonSerializer.Serialize(journal));
        var rolledBack = new List<string>();
        var runners = new[] { "boost.test.session", "boost.test.persistent", "boost.test.trial", "boost.test.live" }
            .ToDictionary(id => id, id => (IBoostRunner)new CountingRunner(id, rolledBack));
        var guard = new StabilityGuardService(Log);

        Assert.True(guard.HasUnresolvedRecovery);
        // Two entries are undone: the dead owner's session and the trial. The accepted persistent
        // entry and this process's own session stay.
        Assert.Equal(2, await guard.RecoverAsync(runners, Context()));

        // The trial was journalled after the dead session, so it is rolled back first.
        Assert.Equal(["dead-trial", "dead-session"], rolledBack);
        Assert.Equal(["accepted", "own-session"], guard.Pending.Select(entry => entry.Payload["tag"]!.GetValue<string>()));
        Assert.False(guard.HasUnresolvedRecovery);
    }

    [Fact]
    public async Task AFailedRecoveryKeepsItsEntryAndBlocksAutomationUntilARetrySucceeds()
    {
        Directory.CreateDirectory(AppPaths.Boost);
        File.WriteAllText(AppPaths.BoostJournalFile, JsonSerializer.Serialize(new[] { Entry("boost.test.trial", "Persistent", "stuck", 0, trial: true) }));
        var rolledBack = new List<string>();
        var guard = new StabilityGuardService(Log);

        // A rollback that returns false recovers nothing and keeps the entry, so automation stays
        // blocked.
        Assert.Equal(0, await guard.RecoverAsync(new Dictionary<string, IBoostRunner> { ["boost.test.trial"] = new CountingRunner("boost.test.trial", rolledBack, succeeds: false) }, Context()));
        Assert.Single(guard.Pending);
        Assert.True(guard.HasUnresolvedRecovery);
        // With no runner for the entry, nothing is recovered and the block holds.
        Assert.Equal(0, await guard.RecoverAsync(new Dictionary<string, IBoostRunner>(), Context()));
        Assert.True(guard.HasUnresolvedRecovery);

        // A retry that succeeds recovers the one entry and clears the block.
        Assert.Equal(1, await guard.RecoverAsync(new Dictionary<string, IBoostRunner> { ["boost.test.trial"] = new CountingRunner("boost.test.trial", rolledBack) }, Context()));
        Assert.Empty(guard.Pending);
        Assert.False(guard.HasUnresolvedRecovery);
    }

    private static SmartCoreService SmartCore() => new(Log, new StabilityGuardService(Log), new BoostLearningService(Log),
        new RegistryService(Log), new PowerPlanService(Log), new AdminService(Log), new StutterHunterService(Log));

    private static HardwareProfile Hardware() => new()
    {
        CpuName = "Test CPU " + Guid.NewGuid().ToString("N"), GpuName = "Test GPU", CpuScore = 40, GpuScore = 70, RamGb = 16, CpuCores = 6, CpuThreads = 12
    };

    private static readonly GameProcessCandidate Game = new() { ProcessId = 4242, ProcessName = "cs2", DisplayName = "Counter-Strike 2", GameId = "cs2", OptimizationClass = "esports" };

    /// <summary>
    /// 14 of 16 GB used (87.5%) with the CPU at 60%.
    /// </summary>
    private static readonly SystemMetricsSnapshot BusyMemory = new() { Available = true, CpuUsagePercent = 60, TotalRamGb = 16, UsedRamGb = 14 };

    [Fact]
    public void TheSmartCorePlanFollowsTheHardwareProfileAndTheMachinesLoad()
    {
        var smart = SmartCore();
        var plan = smart.BuildPlan(smart.BuildContext(Hardware(), new AppSettings(), BusyMemory, Game, false, null, null, false, false, false));

        // The busy machine reads as CPU-bound and takes the memory trim, while the stream and VRAM
        // actions stay out.
        Assert.Equal(BottleneckKind.CpuBound, plan.Bottleneck.Primary);
        var included = plan.Included.Select(item => item.Id).ToArray();
        Assert.Contains(BoostIds.GamePriority, included);
        Assert.Contains(BoostIds.GameMemoryPriority, included);
        Assert.Contains(BoostIds.MemoryPressureTrim, included);
        Assert.DoesNotContain(BoostIds.StreamEncoderGuard, included);
        Assert.DoesNotContain(BoostIds.VramPressure, included);

        // Streaming with 8 of 32 GB used makes streaming primary: the encoder guard comes in and
        // the memory trim drops out.
        var streaming = smart.BuildPlan(smart.BuildContext(Hardware(), new AppSettings(), new SystemMetricsSnapshot { Available = true, TotalRamGb = 32, UsedRamGb = 8 }, Game, true, null, null, false, false, false));
        Assert.Equal(BottleneckKind.Streaming, streaming.Bottleneck.Primary);
        Assert.Contains(BoostIds.StreamEncoderGuard, streaming.Included.Select(item => item.Id));
        Assert.DoesNotContain(BoostIds.MemoryPressureTrim, streaming.Included.Select(item => item.Id));
        Assert.True(smart.BuildSessionPolicy().ProtectEncoder);
    }

    private static ProofRun Run(ProofPhase phase, double frameMs) => new()
    {
        Phase = phase, Outcome = ProofRunOutcome.Completed, GameExecutable = "cs2.exe", GameName = "Counter-Strike 2",
        Metrics = ProofEngineService.MetricsFromFrames(Enumerable.Repeat(frameMs, 2000).ToArray())
    };

    [Fact]
    public async Task AnActionThatRegressedTwiceLeavesThePlanUntilTheDriverChangesThenComesBackAlone()
    {
        var smart = SmartCore();
        var hardware = Hardware();
        var context = smart.BuildContext(hardware, new AppSettings(), BusyMemory, Game, false, null, null, false, false, false);
        smart.BuildPlan(context);
        var regressed = new ProofComparison { Baseline = Run(ProofPhase.Baseline, 10), After = Run(ProofPhase.After, 20), Verdict = ProofVerdict.Regressed };
        var trial = new SmartCoreTrial { ActionId = BoostIds.MemoryPressureTrim, Changed = true };

        Assert.Equal(ProofVerdict.Regressed, (await smart.EvaluateIncrementalTrialAsync(trial, regressed)).Verdict);
        // After one regression the action is still in the plan.
        Assert.Contains(BoostIds.MemoryPressureTrim, smart.BuildPlan(context).Included.Select(item => item.Id));
        await smart.EvaluateIncrementalTrialAsync(trial, regressed);
        // The second regression takes it out: two bad runs mark it proven bad.
        var blocked = smart.BuildPlan(context).Items.Single(item => item.Id == BoostIds.MemoryPressureTrim);
        Assert.True(blocked is { BlockedByHistory: true, Included: false, BadRuns: 2, Status: BoostProofStatus.ProvenBad });

        hardware.GpuDriverVersion = "999.99";
        // A new driver version lets the blocked action back in as a retry.
        var retried = smart.BuildPlan(smart.BuildContext(hardware, new AppSettings(), BusyMemory, Game, false, null, null, false, false, false));
        Assert.True(retried.Items.Single(item => item.Id == BoostIds.MemoryPressureTrim) is { Retrying: true, Included: true });
        // It is the only action retried.
        Assert.Single(retried.Items, item => item.Retrying);
    }

    [Theory]
    [InlineData(new[] { 900, 50, 20 }, true, 0.9)]
    [InlineData(new[] { 950, 950, 950, 950, 950, 950, 950, 950 }, false, 0.95)]
    [InlineData(new[] { 600, 600, 5 }, false, 0.6)]
    public void OneSaturatedGameThreadIsToldApartFromAProcessThatFillsTheCpu(int[] threadMs, bool saturated, double topShare)
    {
        var delta = threadMs.Select((ms, index) => (index, ms)).ToDictionary(item => item.index, item => TimeSpan.FromMilliseconds(item.ms));
        // Each row is a thread index mapped to CPU time over a 1 s window on 8 cores. Row one: the
        // top thread used 900 of 1000 ms, so it is saturated. Row two: eight threads at 950 ms
        // fill 7600 of 8000 ms, which counts as the whole CPU being busy instead. Row three: a 0.6
        // share is not saturated.
        var load = GameSessionService.ReadThreadLoad(delta, TimeSpan.FromSeconds(1), 8);
        Assert.Equal(saturated, load.FrameThreadSaturated);
        Assert.Equal(topShare, load.TopCoreShare, 3);
        // Threads count as active from 10 ms up, giving 3, 8 and 2 in the three rows.
        Assert.Equal(threadMs.Count(ms => ms >= 10), load.ActiveThreads);
    }
}
