/*
 * Holds a record of captured system settings: power plan, registry values, scheduled-task enabled
 * flags, service and held-service states, optional-feature states, network settings and the ids of
 * applied tweaks. The keyed collections made by the constructor compare keys by ordinal rules
 * ignoring case. Every property has a public getter and setter, and the collections start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlveRex.Services;

namespace AlveRex.Models;

public sealed class ProStateSnapshot
{
    /// <summary>
    /// A new snapshot starts at 1 and gets its CreatedUtc from the moment it is constructed.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public PowerPlanSnapshot? PowerPlan
    {
        get;
        set;
    }

    /// <summary>
    /// Each entry is a free-form JsonObject, so its shape is fixed by the code that fills it, not
    /// by this class.
    /// </summary>
    public Dictionary<string, System.Text.Json.Nodes.JsonObject> RegistryValues { get; set; }
        = new Dictionary<string, System.Text.Json.Nodes.JsonObject>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, bool> ScheduledTaskEnabled { get; set; }
        = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> ServiceStates { get; set; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> HeldServiceStates { get; set; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> OptionalFeatureStates { get; set; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Being a set, adding an id twice, even in different case, keeps a single entry.
    /// </summary>
    public HashSet<string> AppliedTweakIds { get; set; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public NetworkTuningSnapshot? NetworkTuning { get; set; }
    public NetworkChecksumOffloadSnapshot? NetworkChecksumOffload { get; set; }
    public NetworkInterruptModerationSnapshot? NetworkInterruptModeration { get; set; }
}
