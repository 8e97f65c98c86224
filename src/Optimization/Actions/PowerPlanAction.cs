/*
 * Delegates to the power plan service. ApplyAsync asks context.PowerPlan to apply the gaming plan
 * for the current profile and stores the returned snapshot as JSON. RestoreAsync reads it back and
 * passes it to context.PowerPlan.RestoreAsync.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class PowerPlanAction : IOptimizationAction
{
    public string Id => "windows-power-plan";

    public string DisplayName => "Игровой профиль питания";

    public async Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        var result = await context.PowerPlan.ApplyGamingPlanAsync(context.Profile, cancellationToken);
        // A null serialization falls back to an empty object.
        var snapshot = JsonSerializer.SerializeToNode(result.Snapshot)?.AsObject()
                       ?? new JsonObject();

        return new ActionApplyResult(
            result.Success,
            result.ChangedSystem,
            result.Message,
            snapshot);
    }

    public async Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default)
    {
        // A snapshot that deserializes to null throws InvalidDataException. Neither that nor
        // errors from the service are caught here.
        var previous = JsonSerializer.Deserialize<PowerPlanSnapshot>(snapshot)
                        ?? throw new InvalidDataException("Не удалось прочитать снимок схемы питания.");
        var result = await context.PowerPlan.RestoreAsync(previous, cancellationToken);

        return new ActionRestoreResult(result.Success, result.Message);
    }
}
