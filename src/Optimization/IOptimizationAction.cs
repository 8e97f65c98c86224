/*
 * Declares a reversible change: ApplyAsync reports its outcome with a JSON snapshot, which
 * RestoreAsync later receives to undo it.
 */
using System.Text.Json.Nodes;

namespace AlveRex.Optimization;

public interface IOptimizationAction
{
    string Id { get; }
    string DisplayName { get; }

    Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default);

    Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default);
}
