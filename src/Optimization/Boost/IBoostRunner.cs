/*
 * Contract for one boost action, identified by ActionId: validate eligibility and apply, while
 * verify and rollback both take a JsonObject snapshot, and rollback reports success as a bool.
 */
using System.Text.Json.Nodes;
using AlveRex.Models;

namespace AlveRex.Optimization.Boost;

public interface IBoostRunner
{
    string ActionId { get; }

    Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken);
    Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken);
    Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken);
    
    Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken);
}
