/*
 * Adds and removes /32 host routes on Windows: game endpoints through the tunnel gateway, and the
 * relay server through the physical uplink. Each route is first tried with route.exe by interface
 * index and checked through NativeRoute. When no index resolves or that step fails, PowerShell
 * route cmdlets act by interface alias instead. Removal targets the same interface and prefixes
 * that adding creates, so passing the same list undoes them.
 */
using System.Net;
using AlveRex.Core;

namespace AlveRex.Services;

internal sealed class SplitTunnelManager
{
    private LogService _log;

    public SplitTunnelManager(LogService log) { _log = log; }

    /// <summary>Pins the game endpoints to the Route gateway.</summary>
    public async Task<(bool Success, string Message)> AddAsync(string iface, string gateway,
        IReadOnlyList<string> endpoints, CancellationToken ct)
    {
        // Zero or less means the alias did not resolve, so every endpoint goes straight to the
        // PowerShell path.
        int interfaceIndex = NetworkDiagnosticsService.ResolveInterfaceIndex(iface);
        foreach (string endpoint in endpoints)
        {
            // Validation happens inside the loop, so a bad entry returns failure while routes for
            // earlier endpoints stay installed.
            if (!IPAddress.TryParse(endpoint, out IPAddress? ip) ||
                ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return (false, Lang.T("Некорректный адрес игрового сервера.", "Invalid game endpoint."));
            if (interfaceIndex > 0 && NativeRoute.TryParseIpv4(endpoint, out uint destination))
            {
                // A host route already on this interface counts as done, so repeated calls add
                // nothing.
                if (NativeRoute.HasHostRoute(destination, (uint)interfaceIndex)) continue;
                if (await AddHostRouteAsync(endpoint, gateway, interfaceIndex, 5, ct)) continue;
            }
            // Single quotes are stripped from alias and gateway before they go into single-quoted
            // strings; the endpoint already parsed as an IP. The Get-NetRoute check makes the
            // command a no-op for an existing route, and ActiveStore keeps the route out of the
            // persistent store, so it is gone after a reboot.
            string command = $"$existing = Get-NetRoute -DestinationPrefix '{ip}/32' -InterfaceAlias '{iface.Replace("'", "")}' -ErrorAction SilentlyContinue; " +
                             $"if (-not $existing) {{ New-NetRoute -DestinationPrefix '{ip}/32' -InterfaceAlias '{iface.Replace("'", "")}' -NextHop '{gateway.Replace("'", "")}' -RouteMetric 5 -PolicyStore ActiveStore -ErrorAction Stop | Out-Null }}";
            ProcessResult result = await ProcessRunner.RunAsync("powershell.exe",
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                ProcessRunner.EncodePowerShell(command),
                TimeSpan.FromSeconds(8), ct);
            if (!result.Success)
            {
                _log.Warning("Route /32 install failed", $"{ip}; {result.StandardError}".Trim());
                return (false, Lang.T("Не удалось добавить временный маршрут /32 для игры.",
                    "Could not add a temporary game /32 route."));
            }
        }
        return (true, Lang.T("Маршруты только для игры установлены.", "Game-only routes installed."));
    }

    /// <summary>
    /// Best-effort: nothing is reported. Any parseable address is accepted, but the native path
    /// runs only when TryParseIpv4 succeeds.
    /// </summary>
    public async Task RemoveAsync(string iface, IEnumerable<string> endpoints, CancellationToken ct)
    {
        int interfaceIndex = NetworkDiagnosticsService.ResolveInterfaceIndex(iface);
        foreach (string endpoint in endpoints.Where(
                     x => IPAddress.TryParse(x, out _)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (interfaceIndex > 0 && NativeRoute.TryParseIpv4(endpoint, out uint destination))
            {
                await DeleteHostRouteAsync(endpoint, interfaceIndex, ct);
                // The table is re-checked after DELETE, and only a route still present falls
                // through to PowerShell removal.
                if (!NativeRoute.HasHostRoute(destination, (uint)interfaceIndex)) continue;
            }
            string command = $"Get-NetRoute -DestinationPrefix '{endpoint}/32' -InterfaceAlias '{iface.Replace("'", "")}' -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue";
            await ProcessRunner.RunAsync("powershell.exe",
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                ProcessRunner.EncodePowerShell(command),
                TimeSpan.FromSeconds(8), ct);
        }
    }

    /// <summary>
    /// True when the relay host is already pinned to the passthrough interface.
    /// </summary>
    public static bool IsRelayHostPinned(int physicalInterfaceIndex, string relayHost)
    {
        return NativeRoute.TryParseIpv4(relayHost, out uint destination) &&
               NativeRoute.HasHostRoute(destination, (uint)physicalInterfaceIndex);
    }

    /// <summary>
    /// Pins the relay endpoint to the current physical uplink with a metric-1 /32
    /// route via the original gateway, so the tunnel keeps carrying its own transport.
    /// </summary>
    public bool PinRelayHost(int physicalInterfaceIndex, string physicalGateway, string relayHost)
    {
        if (!NativeRoute.TryParseIpv4(relayHost, out uint destination)) return false;
        if (NativeRoute.HasHostRoute(destination, (uint)physicalInterfaceIndex)) return true;
        // Blocks the caller until route.exe finishes or its 8-second timeout ends; Task.Run keeps
        // the await off the caller's synchronization context. Metric 1 sits below the 5 used for
        // game routes.
        bool added = Task.Run(() => AddHostRouteAsync(
                relayHost, physicalGateway, physicalInterfaceIndex, 1, CancellationToken.None)).GetAwaiter().GetResult();
        if (!added)
            _log.Warning("Route relay-host pin failed", $"{relayHost} via {physicalGateway} on if{physicalInterfaceIndex}");
        return added;
    }

    public void RemoveRelayHostPin(int physicalInterfaceIndex, string relayHost)
    {
        if (!NativeRoute.TryParseIpv4(relayHost, out _)) return;
        // Deletes by destination and interface without checking that the pin existed; errors are
        // ignored.
        Task.Run(() => DeleteHostRouteAsync(
            relayHost, physicalInterfaceIndex, CancellationToken.None)).GetAwaiter().GetResult();
    }

    private static async Task<bool> AddHostRouteAsync(
        string destination, string gateway, int interfaceIndex, int metric, CancellationToken ct)
    {
        string args = $"ADD {destination} MASK 255.255.255.255 {gateway} METRIC {metric} IF {interfaceIndex}";
        ProcessResult result = await ProcessRunner.RunAsync("route.exe", args,
            TimeSpan.FromSeconds(8), ct);
        // Counts as added on a successful exit, on OK anywhere in standard output, or when
        // standard error contains 183.
        return result.Success || result.StandardOutput.Contains("OK", StringComparison.OrdinalIgnoreCase) ||
               result.StandardError.Contains("183", StringComparison.Ordinal);
    }

    private static async Task DeleteHostRouteAsync(string destination, int interfaceIndex, CancellationToken ct)
    {
        // No gateway is given, so the /32 for that destination on that interface is removed
        // whatever its next hop.
        string args = $"DELETE {destination} MASK 255.255.255.255 IF {interfaceIndex}";
        await ProcessRunner.RunAsync("route.exe", args, TimeSpan.FromSeconds(8), ct);
    }
}
