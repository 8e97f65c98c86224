/*
 * Keeps the journal of a routing session on disk. RouteJournalStore saves it as JSON at
 * AppPaths.RouteJournalFile, loads it back and clears it. Load and Clear swallow errors, while
 * Save lets them propagate to the caller.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

internal sealed record RouteRuntimeTelemetry(
    bool Healthy,
    DateTimeOffset? LastHandshakeUtc,
    long ReceivedBytes,
    long SentBytes);

/// <summary>
/// When loaded JSON omits a property, the property keeps the initializer value shown here.
/// </summary>
internal sealed class RouteJournal
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string InterfaceName { get; set; } = "MelbeVelRoute";
    public int BypassInterfaceIndex { get; set; }
    public string Gateway { get; set; } = "10.77.0.1";
    public List<string> Endpoints { get; set; } = [];

    public string BypassRelayHost { get; set; } = "";
}

internal static class RouteJournalStore
{
    public static void Save(RouteJournal journal)
    {
        Directory.CreateDirectory(AppPaths.Route);
        File.WriteAllText(AppPaths.RouteJournalFile, JsonSerializer.Serialize(journal));
    }

    /// <summary>
    /// A missing, unreadable or malformed file all yield null, so callers cannot tell these cases
    /// apart.
    /// </summary>
    public static RouteJournal? Load()
    {
        try
        {
            return File.Exists(AppPaths.RouteJournalFile)
                ? JsonSerializer.Deserialize<RouteJournal>(File.ReadAllText(AppPaths.RouteJournalFile))
                : null;
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(AppPaths.RouteJournalFile)) File.Delete(AppPaths.RouteJournalFile); }
        catch { }
    }
}
