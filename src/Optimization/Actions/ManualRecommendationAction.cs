/*
 * Represents advice the user carries out by hand. Applying only logs the instruction and returns
 * it as a successful result that changed nothing, with a snapshot marked manual. Restoring has
 * nothing to undo, so it always succeeds.
 */
using AlveRex.Optimization;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class ManualRecommendationAction(string id, string displayName, string instruction) : IOptimizationAction
{
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        context.Log.Info(DisplayName, instruction);
        return Task.FromResult(new ActionApplyResult(true, false, instruction, new JsonObject { ["manual"] = true }));
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
        => Task.FromResult(new ActionRestoreResult(true, "Ручная рекомендация не изменяла Windows."));
}
