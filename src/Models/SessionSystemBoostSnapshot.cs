using System.Text.Json.Nodes;
using AlveRex.Services;

namespace AlveRex.Models;

/// <summary>
/// What the session system boost changed, holding only the entries it actually applied, so a
/// restore undoes exactly those. Null registry and power entries mean nothing was changed there.
/// </summary>
public sealed class SessionSystemBoostSnapshot
{
    public PowerPlanSnapshot? PowerPlan { get; init; }

    public JsonObject? GameModeRegistry { get; init; }

    public JsonObject? GpuPreferenceRegistry { get; init; }

    /// <summary>
    /// The executable whose GPU preference value GpuPreferenceRegistry holds.
    /// </summary>
    public string GpuPreferenceExecutable { get; init; } = "";

    public IReadOnlyList<BackgroundPrioritySnapshot> BackgroundPriorities { get; init; } = [];

    public IReadOnlyList<BackgroundPowerQosSnapshot> BackgroundPowerQos { get; init; } = [];

    public IReadOnlyList<ProcessMemoryPrioritySnapshot> BackgroundMemoryPriorities { get; init; } = [];

    public IReadOnlyList<BackgroundCpuSetSnapshot> BackgroundCpuSets { get; init; } = [];

    public string StatusText { get; init; } = "";
}
