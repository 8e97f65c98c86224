/*
 * Runner step that prepares a nullable JsonObject from a run context.
 */
using System.Text.Json.Nodes;
using AlveRex.Models;

namespace AlveRex.Optimization.Boost;

public interface IBoostPreparedRunner
{
    Task<JsonObject?> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken);
}
