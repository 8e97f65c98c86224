using System.Text.Json.Nodes;

namespace AlveRex.Models;

/// <summary>
/// Registry preferences of an executable as found before any change.
/// </summary>
public sealed class InitialRegistryPreferenceSnapshot
{
    public string Executable { get; set; } = "";

    public string RegistryPath { get; set; } = "";

    /// <summary>
    /// Holds the raw registry values as JSON; starts empty, never null unless assigned.
    /// </summary>
    public JsonObject Registry { get; set; } = new JsonObject();
}
