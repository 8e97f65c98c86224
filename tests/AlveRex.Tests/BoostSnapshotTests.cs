using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Optimization.Boost;
using AlveRex.Services;

namespace AlveRex.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and every test touching the boost journal
/// must share this name.
/// </summary>
[Collection("boost journal")]
public class BoostSnapshotTests
{
    /// <summary>
    /// Runner whose every step succeeds, so the run can only fail in the guard's own journal and
    /// read-back logic.
    /// </summary>
    private sealed class TrialRunner : IBoostRunner, IBoostPreparedRunner
    {
        public string ActionId => "boost.test.trial";
        public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(BoostEligibility.Yes());
        /// <summary>
        /// Prepare and Apply return equal snapshots, so the read-back taken at apply time matches
        /// the journaled one.
        /// </summary>
        public Task<JsonObject?> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult<JsonObject?>(new JsonObject { ["original"] = 1 });
        public Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken) => Task.FromResult(new BoostApplyOutcome(true, "", new JsonObject { ["original"] = 1 }));
        public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken) => Task.FromResult(BoostVerifyResult.Ok());
        public Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken) => Task.FromResult(true);
    }

    [Fact]
    public async Task AJournaledTrialIsConfirmedByTheApplyTimeReadBackFromTheJournal()
    {
        var log = new LogService();
        var guard = new StabilityGuardService(log);
        var context = new BoostRunContext(new BoostContext { Hardware = new(), Settings = new(), Metrics = new(), Bottleneck = new() }, new(), log, new RegistryService(log), new PowerPlanService(log), new AdminService(log));
        var action = new BoostAction
        {
            Id = "boost.test.trial", Category = BoostCategory.Session, Title = "trial", Description = "", Conditions = "",
            Contraindications = "", ExpectedEffect = "", RollbackText = "", Evaluate = _ => BoostEligibility.Yes()
        };
        // A fresh session id keeps entries from other runs out of the Single lookups below.
        var session = "test-" + Guid.NewGuid().ToString("N");

        // verificationPending leaves the entry committed but waiting for MarkVerified.
        var result = await guard.RunAsync(action, new TrialRunner(), context, session, verificationPending: true);

        Assert.True(result.Applied);
        var entry = Assert.Single(guard.Pending, item => item.SessionId == session);
        Assert.True(entry.Committed);
        // MarkVerified needs the action id, the session and the entry's exact AppliedUtc;
        // afterwards the entry stays in Pending but no longer waits for verification.
        Assert.True(guard.MarkVerified(action.Id, session, entry.AppliedUtc));
        Assert.False(Assert.Single(guard.Pending, item => item.SessionId == session).VerificationPending);
    }
}
