/*
 * Lets a runner export its current state as a JsonObject.
 */
using System.Text.Json.Nodes;

namespace AlveRex.Optimization.Boost;

public interface IBoostStatefulRunner
{
    JsonObject ExportState();
}
