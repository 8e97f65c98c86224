using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Measures the connection: the active adapter and VPN, ICMP ping statistics, the route hop by hop
/// (TTL-limited echoes), the path MTU (don't-fragment echoes), Fortnite region pings, and the game
/// server endpoints a running game names in its own log.
/// </summary>
public sealed class NetworkDiagnosticsService(LogService log, NetworkTuningService tuning)
{
    /// <summary>Public anycast resolvers used as the internet reference; the first is the fallback target.</summary>
    private static readonly string[] InternetHosts = ["1.1.1.1", "8.8.8.8", "9.9.9.9"];

    private static readonly FortniteRegionDefinition[] FortniteRegions =
    [
        new("nae", "NA East", "NAE", "ping-nae.ds.on.epicgames.com"),
        new("nac", "NA Central", "NAC", "ping-nac.ds.on.epicgames.com"),
        new("naw", "NA West", "NAW", "ping-naw.ds.on.epicgames.com"),
        new("eu", "Europe", "EU", "ping-eu.ds.on.epicgames.com"),
        new("me", "Middle East", "ME", "ping-me.ds.on.epicgames.com"),
        new("asia", "Asia", "ASIA", "ping-asia.ds.on.epicgames.com"),
        new("oce", "Oceania", "OCE", "ping-oce.ds.on.epicgames.com"),
        new("br", "Brazil", "BR", "ping-br.ds.on.epicgames.com"),
    ];

    /// <summary>Unreal (Browse/RemoteAddr), Source 2 (Connected to) and Roblox (UDMUX) server lines.</summary>
    private static readonly Regex EndpointLine = new(
        @"(?:Browse:\s*|RemoteAddr:\s*|Connect(?:ed|ing) to\s+)(?<ip>\d{1,3}(?:\.\d{1,3}){3}):(?<port>\d{1,5})\b|UDMUX Address = (?<ip>\d{1,3}(?:\.\d{1,3}){3}), Port = (?<port>\d{1,5})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A bare "tun" counts only as a separate token. It may be followed by a digit, so "tun0"
    /// matches.
    /// </summary>
    private static readonly Regex VpnWords = new(
        @"vpn|wireguard|wintun|openvpn|nordlynx|tap-windows|tun2socks|sing-tun|tailscale|zerotier|hamachi|radmin|amnezia|outline|anyconnect|globalprotect|fortinet|(^|[\s\-_.])tun($|[\s\-_\d])|tunnel",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SystemTunnels = new(@"teredo|isatap|6to4|ip-?https", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Guards _live and the three _live* fields below.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>Rolling window of the live measurement; null is a lost echo. It restarts when the target or process changes.</summary>
    private readonly List<double?> _live = [];
    /// <summary>
    /// Empty until the first live measurement.
    /// </summary>
    private string _liveTarget = "";
    private int _liveProcessId;
    private bool _liveIsGame;

    public async Task<NetworkConnectionSnapshot> AnalyzeConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // With no active adapter, an empty snapshot is returned.
            var name = NetworkTuningService.FindActiveAdapterName();
            var adapter = name is null ? null : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Name == name);
            if (adapter is null) return new NetworkConnectionSnapshot();
            var properties = adapter.GetIPProperties();
            var wireless = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            var dns = properties.DnsAddresses.Where(item => item.AddressFamily == AddressFamily.InterNetwork).Select(item => item.ToString()).ToArray();
            return new NetworkConnectionSnapshot
            {
                AdapterName = adapter.Name,
                Description = adapter.Description,
                ConnectionType = wireless ? "Wi-Fi" : adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet" : adapter.NetworkInterfaceType.ToString(),
                IsWireless = wireless,
                Connected = adapter.OperationalStatus == OperationalStatus.Up,
                IpAddress = FirstIpv4(properties.UnicastAddresses.Select(item => item.Address)) ?? "—",
                GatewayAddress = FirstIpv4(properties.GatewayAddresses.Select(item => item.Address)) ?? "—",
                DnsServers = dns.Length > 0 ? string.Join(", ", dns) : "—",
                LinkSpeedBitsPerSecond = adapter.Speed,
                Tuning = await tuning.CaptureAsync(adapter.Name, cancellationToken),
                Traffic = ReadTraffic(adapter),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, so it reaches the caller.
            log.Warning(Lang.T("Не удалось прочитать сетевой адаптер", "Could not read the network adapter"), ex.Message);
            return new NetworkConnectionSnapshot();
        }
    }

    public Task<VpnConnectionSnapshot> AnalyzeVpnAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var adapter = FindVpnAdapter();
        if (adapter is null) return new VpnConnectionSnapshot();
        var properties = adapter.GetIPProperties();
        var mtu = 0;
        // The MTU stays 0 when IPv4 properties are missing or cannot be read.
        try { mtu = properties.GetIPv4Properties()?.Mtu ?? 0; } catch (NetworkInformationException) { }
        var text = adapter.Name + " " + adapter.Description;
        return new VpnConnectionSnapshot
        {
            Detected = true,
            AdapterName = adapter.Name,
            Description = adapter.Description,
            ProtocolHint = Regex.IsMatch(text, "wireguard|wintun|nordlynx|amnezia", RegexOptions.IgnoreCase) ? "WireGuard"
                : Regex.IsMatch(text, "openvpn|tap-windows|ovpn", RegexOptions.IgnoreCase) ? "OpenVPN"
                : Regex.IsMatch(text, "ikev2|l2tp|sstp|pptp", RegexOptions.IgnoreCase) ? "Windows VPN (IKEv2/L2TP/SSTP)"
                : Regex.IsMatch(text, "tun2socks|sing-tun|-tun", RegexOptions.IgnoreCase) ? "TUN proxy"
                : "—",
            IpAddress = FirstIpv4(properties.UnicastAddresses.Select(item => item.Address)) ?? "—",
            Ipv4Mtu = mtu,
            Traffic = ReadTraffic(adapter),
        };
    }, cancellationToken);

    /// <summary>
    /// A TUN-mode proxy answers echo requests itself, so public hosts seem to reply in under 2 ms.
    /// Then no probe measures the real path. Hosts that do not answer at all say nothing either way.
    /// </summary>
    public static async Task<ProbeTrust> CheckProbeTrustAsync(CancellationToken cancellationToken = default)
    {
        var replies = new List<long>();
        using var ping = new Ping();
        foreach (var host in InternetHosts.Take(2))
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var reply = await SendAsync(ping, host, 1000, null, null, cancellationToken);
                if (reply?.Status == IPStatus.Success) replies.Add(reply.RoundtripTime);
            }
        // Up to six echoes are sent, two hosts three times each. At least three must reply and
        // even the slowest must come back in under 2 ms.
        return replies.Count >= 3 && replies.Max() < 2
            ? new ProbeTrust(false, Lang.T(
                $"Публичные узлы «отвечают» за {replies.Max()} мс — так отвечает туннель VPN или прокси на этом ПК, а не сеть.",
                $"Public hosts 'answer' in {replies.Max()} ms — that is a VPN or proxy tunnel on this PC answering, not the network."))
            : new ProbeTrust(true, "");
    }

    /// <summary>The first working adapter that looks like a VPN or proxy tunnel, or null.</summary>
    public static NetworkInterface? FindVpnAdapter()
    {
        try
        {
            // Adapters with an IPv4 address come first. Among equals, the stable sort keeps
            // enumeration order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(LooksLikeVpn)
                .OrderByDescending(item => FirstIpv4(item.GetIPProperties().UnicastAddresses.Select(address => address.Address)) is not null)
                .FirstOrDefault();
        }
        catch (NetworkInformationException) { return null; }
    }

    /// <summary>The live game server when one is known, so the MTU is tested on the path the game uses.</summary>
    public string GetPreferredMtuTestTarget()
    {
        // _live and its fields are shared with MeasureRealtimeAsync, so they are read under the
        // lock.
        lock (_gate) return _liveIsGame && _liveTarget.Length > 0 ? _liveTarget : InternetHosts[0];
    }

    public static bool LooksLikeVpn(NetworkInterface adapter) =>
        LooksLikeVpn(adapter.Name, adapter.Description, adapter.NetworkInterfaceType, adapter.Speed);

    /// <summary>
    /// Windows' own IPv6 transition pseudo-interfaces are never VPNs; any other tunnel or PPP
    /// adapter is, and so is an adapter whose name or description names a VPN or proxy tunnel.
    /// </summary>
    public static bool LooksLikeVpn(string name, string description, NetworkInterfaceType type, long speed)
    {
        var text = name + " " + description;
        // Teredo and similar are of Tunnel type, so they must be ruled out before the type check.
        if (SystemTunnels.IsMatch(text)) return false;
        return type is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp || VpnWords.IsMatch(text);
    }

    public async Task<PathMtuResult> MeasurePathMtuAsync(VpnConnectionSnapshot vpn, string target, CancellationToken cancellationToken = default)
    {
        using var ping = new Ping();
        async Task<bool?> Probe(int payload, CancellationToken token)
        {
            // Don't-fragment set with TTL 64: a router that cannot forward the size answers
            // PacketTooBig instead of splitting it.
            var reply = await SendAsync(ping, target, 1000, new byte[payload], new PingOptions(64, true), token);
            return reply?.Status switch { IPStatus.Success => true, IPStatus.PacketTooBig => false, _ => null };
        }
        var result = await SearchPathMtuAsync(target, vpn.Ipv4Mtu, Probe, cancellationToken);
        log.Info(Lang.T("Тест MTU маршрута", "Path MTU test"), $"{target}: {result.PathMtuText}; reliable={result.Reliable}; {result.Error}");
        return result;
    }

    /// <summary>
    /// Finds the largest don't-fragment echo that crosses the path (payload + 28 header bytes =
    /// MTU). A size passes when one of two echoes returns; the result is reliable only when small
    /// echoes return, the boundary repeats, and the next size up fails again. Probe: true = reply,
    /// false = "packet too big", null = lost.
    /// </summary>
    public static async Task<PathMtuResult> SearchPathMtuAsync(string target, int currentMtu, Func<int, CancellationToken, Task<bool?>> probe, CancellationToken cancellationToken = default)
    {
        // 28 bytes are the IPv4 header (20) plus the ICMP echo header (8), so a 1472-byte payload
        // is a 1500-byte packet. A final good payload of 1392, for example, reports a path MTU of
        // 1420.
        const int Header = 28, MaxPayload = 1500 - Header;
        // An MTU of 0 means unknown (see AnalyzeVpnAsync) and is reported as null.
        int? current = currentMtu > 0 ? currentMtu : null;
        var baseline = 0;
        for (var i = 0; i < 3; i++) if (await probe(64, cancellationToken) == true) baseline++;
        if (baseline == 0)
            return new PathMtuResult { Target = target, CurrentVpnMtuBytes = current, Error = Lang.T("Узел не отвечает на эхо-запросы.", "The host does not answer echo requests.") };

        // The second echo is sent only when the first brings no reply, whether it was lost or
        // refused as too big. One lost echo therefore does not shrink the result.
        async Task<bool> Passes(int payload) => await probe(payload, cancellationToken) == true || await probe(payload, cancellationToken) == true;
        // Invariant: good is a payload that passed and bad one that failed. 64 counts as passed
        // because the baseline just got replies at that size. 1473 is a bound that is never sent.
        int good = 64, bad = MaxPayload + 1;
        // When the full 1472 passes, bad - good is already 1 and the search loop is skipped.
        if (await Passes(MaxPayload)) good = MaxPayload;
        while (bad - good > 1)
        {
            // Each step halves the gap. 64..1473 takes about 11 steps of up to two echoes each.
            var middle = (good + bad) / 2;
            if (await Passes(middle)) good = middle; else bad = middle;
        }
        // The boundary must reply twice in a row, and one byte more must fail again, so a lucky
        // pass during the search is not taken as the MTU. At 1472 there is no larger size to test.
        var confirmed = await probe(good, cancellationToken) == true && await probe(good, cancellationToken) == true
            && (good == MaxPayload || !await Passes(good + 1));
        var pathMtu = good + Header;
        // A path under 1280 bytes is treated as loss, not MTU, and gets no recommendation. At
        // least two of the three 64-byte baseline echoes must also have replied.
        var reliable = baseline >= 2 && confirmed && pathMtu >= 1280;
        return new PathMtuResult
        {
            Completed = true,
            Reliable = reliable,
            PathMtuBytes = pathMtu,
            RecommendedMtuBytes = pathMtu >= 1280 ? pathMtu : null,
            CurrentVpnMtuBytes = current,
            Target = target,
            Error = reliable ? "" : pathMtu < 1280
                ? Lang.T("Путь пропускает меньше 1280 байт — это не похоже на MTU, а на потери.", "The path carries less than 1280 bytes — that looks like loss, not MTU.")
                : Lang.T("Граница MTU не повторилась при перепроверке.", "The MTU boundary did not repeat on recheck."),
        };
    }

    public async Task<RealtimeLatencySnapshot> MeasureRealtimeAsync(GameProcessCandidate? candidate, GameCatalogEntry? game, CancellationToken cancellationToken = default)
    {
        // ParseLogEndpoints lists the newest endpoint first, so this is the server the log named
        // last.
        var endpoint = candidate is null ? null : ResolveEndpoints(game?.Id ?? candidate.GameId, candidate).FirstOrDefault();
        var target = endpoint?.Address ?? InternetHosts[0];
        var burst = new List<double?>();
        using (var ping = new Ping())
            for (var i = 0; i < 3; i++)
            {
                var reply = await SendAsync(ping, target, 900, null, null, cancellationToken);
                burst.Add(reply?.Status == IPStatus.Success ? reply.RoundtripTime : null);
            }
        lock (_gate)
        {
            var processId = candidate?.ProcessId ?? 0;
            // The window restarts whenever the target or the process changes. With no candidate
            // the process id is 0.
            if (target != _liveTarget || processId != _liveProcessId)
            {
                _live.Clear();
                (_liveTarget, _liveProcessId, _liveIsGame) = (target, processId, endpoint is not null);
            }
            _live.AddRange(burst);
            // Keeps the newest 120 samples, which is 40 bursts of three.
            if (_live.Count > 120) _live.RemoveRange(0, _live.Count - 120);
            var stats = BuildStatistics(target, target, _live, "");
            var replies = _live.OfType<double>().OrderBy(value => value).ToArray();
            // Null when the whole burst was lost.
            var current = burst.LastOrDefault(value => value.HasValue);
            // The median takes the upper middle on even counts: 4 replies give index 2. A spike is
            // a reply above median + max(20, median / 2): median 40 allows up to 60, median 100 up
            // to 150.
            var median = replies.Length > 0 ? replies[replies.Length / 2] : 0;
            // Queue delay is the latest reply minus the fastest reply in the window.
            return new RealtimeLatencySnapshot
            {
                Target = target,
                Transport = endpoint is null ? "" : "UDP",
                TargetPort = endpoint?.Port ?? 0,
                IsGameEndpoint = endpoint is not null,
                CurrentMs = current,
                AverageMs = stats.AverageMs,
                MinimumMs = stats.MinimumMs,
                Percentile95Ms = stats.Percentile95Ms,
                JitterMs = stats.JitterMs,
                QueueDelayMs = current is { } now && replies.Length > 0 ? Math.Max(0, now - replies[0]) : null,
                MeasurementMethod = "ICMP",
                PacketLossPercent = stats.PacketLossPercent,
                LossAvailable = true,
                SampleCount = _live.Count,
                SuccessfulSamples = replies.Length,
                SpikeCount = replies.Count(value => value > median + Math.Max(20, median * 0.5)),
                IsFallback = endpoint is null,
                ObservedUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>Pings every reference host at once and keeps the one that answered most, then fastest.</summary>
    public async Task<PingStatistics> PingBestInternetAsync(string displayName, int count, int timeoutMs, CancellationToken cancellationToken = default)
    {
        var all = await Task.WhenAll(InternetHosts.Select(host => PingHostAsync(host, displayName, count, timeoutMs, cancellationToken)));
        // Most replies wins. Ties go to the lower average, and a missing average sorts last.
        return all.OrderByDescending(item => item.Received).ThenBy(item => item.AverageMs ?? double.MaxValue).First();
    }

    public async Task<PingStatistics> PingHostAsync(string host, string displayName, int count, int timeoutMs, CancellationToken cancellationToken = default)
    {
        var samples = new List<double?>();
        var error = "";
        using var ping = new Ping();
        // At least one echo is sent even when count is 0 or negative. Echoes are spaced 120 ms
        // apart.
        for (var i = 0; i < Math.Max(1, count); i++)
        {
            if (i > 0) await Task.Delay(120, cancellationToken);
            try
            {
                var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs), null, null, cancellationToken);
                samples.Add(reply.Status == IPStatus.Success ? reply.RoundtripTime : null);
            }
            catch (PingException ex)
            {
                samples.Add(null);
                // The inner exception carries the actual cause, such as an unknown host.
                error = ex.InnerException?.Message ?? ex.Message;
            }
        }
        return BuildStatistics(host, displayName, samples, error);
    }

    /// <summary>
    /// The live session's samples to this game's server, once there are at least five of them; the
    /// game itself exposes no ping, so these stand for what the game sees.
    /// </summary>
    public RouteMetric ReadGameReportedRouteMetric(GameProcessCandidate game, GameRouteEndpoint endpoint)
    {
        lock (_gate)
        {
            // Samples are used only if they belong to this process and this server and there are
            // at least five of them.
            if (_liveProcessId != game.ProcessId || _liveTarget != endpoint.Address || _live.Count < 5)
                return new RouteMetric { Method = Lang.T("сессия ещё не набрала замеров до этого сервера", "the session has no samples to this server yet") };
            var stats = BuildStatistics(endpoint.Address, game.DisplayName, _live, "");
            return new RouteMetric
            {
                AverageMs = stats.AverageMs, P95Ms = stats.Percentile95Ms, JitterMs = stats.JitterMs,
                LossPercent = stats.PacketLossPercent, Samples = stats.Received,
                Method = Lang.T("замеры сессии до сервера игры", "session samples to the game server"),
            };
        }
    }

    /// <summary>IPv4 interface index of the adapter with this name; 0 when it is not found.</summary>
    public static int ResolveInterfaceIndex(string name)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
        }
        catch (NetworkInformationException) { return 0; }
    }

    /// <summary>
    /// The physical uplink (not a VPN): its IPv4 interface index and the
    /// default gateway traffic leaves through there. Null without such an adapter.
    /// </summary>
    public static (int InterfaceIndex, string GatewayAddress)? ResolvePhysicalGateway()
    {
        try
        {
            var name = NetworkTuningService.FindActiveAdapterName();
            // A null name matches no adapter.
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Name == name);
            var properties = adapter?.GetIPProperties();
            var index = properties?.GetIPv4Properties()?.Index ?? 0;
            var gateway = properties is null ? null : FirstIpv4(properties.GatewayAddresses.Select(item => item.Address));
            // A result needs both a valid IPv4 index and a gateway.
            return index > 0 && gateway is not null ? (index, gateway) : null;
        }
        catch (NetworkInformationException) { return null; }
    }

    public IReadOnlyList<GameRouteEndpoint> ResolveRouteEndpoints(GameProcessCandidate game) => ResolveEndpoints(game.GameId, game);

    public async Task<LatencyScanResult> RunFullScanAsync(int samplesPerRegion, CancellationToken cancellationToken = default)
    {
        // Both tasks start before either is awaited, so they run at the same time.
        var connectionTask = AnalyzeConnectionAsync(cancellationToken);
        var vpnTask = AnalyzeVpnAsync(cancellationToken);
        var connection = await connectionTask;
        var vpn = await vpnTask;
        // Each target gets between 3 and 50 echoes.
        var samples = Math.Clamp(samplesPerRegion, 3, 50);
        // "—" is the snapshot's placeholder for no gateway.
        var gatewayTask = connection.Connected && connection.GatewayAddress != "—"
            ? PingHostAsync(connection.GatewayAddress, Lang.T("Шлюз", "Gateway"), samples, 700, cancellationToken)
            : Task.FromResult(PingStatistics.NotRun("", Lang.T("Шлюз", "Gateway")));
        var baselineTask = PingBestInternetAsync(Lang.T("Интернет-база", "Internet baseline"), samples, 900, cancellationToken);
        var regionTasks = FortniteRegions.Select(region => PingHostAsync(region.Host, region.DisplayName, samples, 1000, cancellationToken)).ToArray();
        // All region, gateway and baseline pings run at the same time. After WhenAll, Result no
        // longer blocks.
        await Task.WhenAll(regionTasks.Append(gatewayTask).Append(baselineTask));
        var ranked = FortniteRegions.Zip(regionTasks, (region, task) => (region, stats: task.Result))
            .OrderByDescending(item => item.stats.HasReplies).ThenBy(item => item.stats.AverageMs ?? double.MaxValue).ToArray();
        // Regions that answered are sorted first, so their ranks run 1, 2, 3 without gaps. Regions
        // that never answered get rank 0.
        var regions = ranked.Select((item, index) => new FortniteRegionResult
        {
            Region = item.region, Statistics = item.stats,
            Rank = item.stats.HasReplies ? index + 1 : 0,
            IsBest = index == 0 && item.stats.HasReplies,
        }).ToArray();
        // The MTU test runs only with a VPN, and only after the other pings have finished, so it
        // does not compete with them. The target is the live game server when one is known.
        var mtu = vpn.Detected ? await MeasurePathMtuAsync(vpn, GetPreferredMtuTestTarget(), cancellationToken) : new PathMtuResult();
        var gateway = await gatewayTask;
        var baseline = await baselineTask;
        return new LatencyScanResult
        {
            Connection = connection, Vpn = vpn, PathMtu = mtu, Gateway = gateway, Baseline = baseline, Regions = regions,
            Diagnosis = Diagnose(connection, vpn, mtu, gateway, baseline),
        };
    }

    /// <summary>
    /// Finds the hops with TTL-limited echoes sent all at once, then probes every hop
    /// <paramref name="samplesPerHop"/> times and hands the samples to <see cref="AnalyzePath"/>.
    /// </summary>
    public async Task<RoutePathScan> ScanRouteAsync(string target, int samplesPerHop, CancellationToken cancellationToken = default)
    {
        IPAddress? address;
        try
        {
            address = IPAddress.TryParse(target, out var parsed) ? parsed
                : (await Dns.GetHostAddressesAsync(target, AddressFamily.InterNetwork, cancellationToken)).FirstOrDefault();
        }
        catch (SocketException) { address = null; }
        if (address is null)
            return new RoutePathScan { Target = target, Error = Lang.T($"Адрес {target} не разрешается.", $"{target} does not resolve.") };

        const int MaxHops = 30;
        var destination = address.ToString();
        var found = new string?[MaxHops];
        // Two passes fill in hops that stayed silent the first time. The first address seen at a
        // TTL is kept.
        for (var pass = 0; pass < 2; pass++)
        {
            // All 30 TTLs are sent at once. Each probe has its own Ping because one Ping instance
            // cannot run two requests at the same time.
            var replies = await Task.WhenAll(Enumerable.Range(1, MaxHops).Select(ttl => ProbeHopAsync(address, ttl, cancellationToken)));
            for (var i = 0; i < MaxHops; i++) found[i] ??= replies[i].Address;
        }
        // The route ends at the destination if it answered, otherwise at the last hop that
        // answered. Later TTLs are not sampled.
        var last = Array.IndexOf(found, destination);
        if (last < 0) last = Array.FindLastIndex(found, item => item is not null);
        if (last < 0)
            return new RoutePathScan { Target = target, Error = Lang.T("Ни один узел маршрута не ответил: эхо-запросы закрыты.", "No hop of the route answered: echo requests are blocked.") };

        var samples = Enumerable.Range(0, last + 1).Select(_ => new double?[Math.Max(1, samplesPerHop)]).ToArray();
        for (var round = 0; round < samples[0].Length; round++)
        {
            if (round > 0) await Task.Delay(200, cancellationToken);
            var replies = await Task.WhenAll(Enumerable.Range(1, last + 1).Select(ttl => ProbeHopAsync(address, ttl, cancellationToken)));
            // A sample counts as a reply whenever any router answers at that TTL, even if it is
            // not the address stored in found.
            for (var i = 0; i <= last; i++) samples[i][round] = replies[i].Address is null ? null : replies[i].Ms;
        }
        // Hops that never answered get an empty address.
        var scan = AnalyzePath(target, destination, found.Take(last + 1).Select((hop, i) => (hop ?? "", samples[i])).ToArray());
        log.Info(Lang.T("Маршрут пройден", "Route traced"), $"{target}: {scan.Hops.Count} hops; {scan.Title}");
        return scan;
    }

    /// <summary>
    /// Turns per-hop echo samples (null = lost) into a verdict. Hops are home while private before
    /// the first public hop, provider for carrier-grade/private hops after it and the first public
    /// /16, external beyond. Loss or jitter (&gt; 10 ms) at a hop counts only when every later
    /// answering hop shows it too: a router that merely rate-limits its own replies does not. The
    /// first hop where a counted problem starts is where the route goes wrong.
    /// </summary>
    public static RoutePathScan AnalyzePath(string target, string destination, IReadOnlyList<(string Address, double?[] Samples)> hops)
    {
        var stats = hops.Select(hop => BuildStatistics(hop.Address, hop.Address, hop.Samples, "")).ToArray();
        var zones = new RouteZone[hops.Count];
        string? providerPrefix = null;
        var zone = RouteZone.Home;
        for (var i = 0; i < hops.Count; i++)
        {
            // An unanswered hop has an empty address that does not parse, so it inherits the zone
            // of the hop before it. So does a private hop after the first public one.
            if (IPAddress.TryParse(hops[i].Address, out var ip))
            {
                var bytes = ip.GetAddressBytes();
                if (IsPublicIpv4(ip))
                {
                    var prefix = $"{bytes[0]}.{bytes[1]}";
                    providerPrefix ??= prefix;
                    zone = zone == RouteZone.External || prefix != providerPrefix ? RouteZone.External : RouteZone.Provider;
                }
                else if (zone == RouteZone.Home && bytes[0] == 100 && bytes[1] is >= 64 and < 128) zone = RouteZone.Provider;
            }
            zones[i] = zone;
        }

        bool Answers(int i) => stats[i].Received > 0;
        bool Lossy(int i) => stats[i].PacketLossPercent >= 10;
        bool Jittery(int i) => stats[i].JitterMs > 10;
        // A hop keeps its problem only if the rule holds there and at every later hop that
        // answered. Silent hops are skipped. For the last hop the range is empty, so only its own
        // value counts.
        bool Persists(int i, Func<int, bool> rule) => rule(i) && Enumerable.Range(i + 1, hops.Count - i - 1).Where(Answers).All(rule);
        var confirmedLoss = Enumerable.Range(0, hops.Count).Select(i => Answers(i) && Persists(i, Lossy)).ToArray();
        // -1 when no hop has a persisting problem. Loss is checked together with jitter, and the
        // first index that has either wins.
        var first = Enumerable.Range(0, hops.Count).FirstOrDefault(i => confirmedLoss[i] || (Answers(i) && Persists(i, Jittery)), -1);

        var routeHops = hops.Select((hop, i) => new RouteHop
        {
            Number = i + 1, Address = hop.Address, Sent = stats[i].Sent, Received = stats[i].Received,
            AverageMs = stats[i].AverageMs, JitterMs = stats[i].JitterMs, LossPercent = stats[i].PacketLossPercent,
            Zone = zones[i], IsDestination = hop.Address == destination, LossConfirmed = confirmedLoss[i], IsFirstProblem = i == first,
        }).ToArray();
        if (!routeHops.Any(hop => hop.Responded))
            return new RoutePathScan { Target = target, Hops = routeHops, Error = Lang.T("Ни один узел маршрута не ответил.", "No hop of the route answered.") };
        if (first < 0)
        {
            var reached = routeHops[^1].IsDestination;
            return new RoutePathScan
            {
                Completed = true, Target = target, Hops = routeHops,
                Title = Lang.T("Маршрут чистый", "The route is clean"),
                Summary = reached
                    ? Lang.T("До цели нет ни подтверждённых потерь, ни скачков задержки.", "There is no confirmed loss and no latency jitter all the way to the target.")
                    : Lang.T("Цель не отвечает на эхо-запросы, но узлы по пути идут без потерь и скачков.", "The target does not answer echo requests, but the hops on the way show no loss or jitter."),
                AccentHex = reached ? "#53F2C2" : "#61D9FF",
            };
        }
        var hopAt = routeHops[first];
        var what = hopAt.LossConfirmed ? Lang.T("потери", "loss") : Lang.T("скачки задержки", "latency jitter");
        var (title, advice) = hopAt.Zone switch
        {
            RouteZone.Home => (Lang.T("Проблема в домашней сети", "The problem is in the home network"),
                Lang.T("Это роутер или Wi-Fi: кабель, другой канал Wi-Fi или перезагрузка роутера обычно это убирают.", "That is the router or Wi-Fi: a cable, another Wi-Fi channel or a router restart usually clears it.")),
            RouteZone.Provider => (Lang.T("Проблема у провайдера", "The problem is at the provider"),
                Lang.T("Это участок провайдера: покажите ему номер узла и адрес из этого отчёта.", "That is the provider's segment: show them the hop number and address from this report.")),
            _ => (Lang.T("Проблема на внешнем маршруте", "The problem is on the outer route"),
                Lang.T("Это уже за провайдером: помочь может другой сервер или другой маршрут (relay).", "That is beyond the provider: another server or another route (relay) can help.")),
        };
        return new RoutePathScan
        {
            Completed = true, Target = target, Hops = routeHops, FirstProblemHop = hopAt.Number, ProblemZone = hopAt.Zone,
            Title = title,
            Summary = Lang.T($"С узла {hopAt.Number} ({hopAt.Address}) {what} держатся до самой цели. ", $"From hop {hopAt.Number} ({hopAt.Address}) on, {what} holds all the way to the target. ") + advice,
            AccentHex = "#FF6685",
        };
    }

    public static IReadOnlyList<string> SelfCheckPathAnalysis()
    {
        var issues = new List<string>();
        static double?[] Steady(double ms) => Enumerable.Repeat<double?>(ms, 8).ToArray();
        // The first lost samples are null and the rest reply.
        static double?[] Losing(double ms, int lost) => Enumerable.Range(0, 8).Select(i => i < lost ? null : (double?)ms).ToArray();
        double?[] shaky = [1, 30, 2, 45, 3, 28, 2, 40];
        // 192.168 is Home, 100.64 Provider, 81.2 is the first public /16 and so Provider, and 9.9
        // is External.
        var clean = AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.1.1", Steady(1)), ("100.64.0.1", Steady(4)), ("81.2.3.4", Steady(6)), ("9.9.9.9", Steady(12))]);
        if (!clean.Completed || clean.FirstProblemHop != 0 || !clean.DestinationReached) issues.Add("a clean path reported a problem");
        if (clean.Hops[0].Zone != RouteZone.Home || clean.Hops[1].Zone != RouteZone.Provider || clean.Hops[2].Zone != RouteZone.Provider || clean.Hops[3].Zone != RouteZone.External)
            issues.Add("home, provider and external zones");
        // 50 % loss at hop 2 alone, with a clean destination, must not count.
        var limited = AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.1.1", Steady(1)), ("81.2.3.4", Losing(6, 4)), ("9.9.9.9", Steady(12))]);
        if (limited.FirstProblemHop != 0 || limited.Hops[1].LossConfirmed) issues.Add("a hop that rate-limits its replies was taken for loss");
        var lossy = AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.1.1", Steady(1)), ("81.2.3.4", Steady(6)), ("62.1.1.1", Losing(20, 2)), ("", Losing(0, 8)), ("9.9.9.9", Losing(25, 3))]);
        if (lossy.FirstProblemHop != 3 || !lossy.Hops[2].LossConfirmed || lossy.ProblemZone != RouteZone.External) issues.Add("loss held to the target is not pinned to the hop where it starts");
        // The mean change between these samples is 33 ms, which holds at every hop from the first.
        var wifi = AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.1.1", shaky), ("81.2.3.4", shaky), ("9.9.9.9", shaky)]);
        if (wifi.FirstProblemHop != 1 || wifi.ProblemZone != RouteZone.Home) issues.Add("jitter from the first hop is not blamed on the home network");
        if (AnalyzePath("9.9.9.9", "9.9.9.9", [("", Losing(0, 8))]).Completed) issues.Add("a route with no answering hop counts as traced");
        return issues;
    }

    /// <summary>
    /// Game server endpoints named in log lines, newest first: public IPv4 only (a LAN, relay-side
    /// or carrier-grade address cannot be routed elsewhere), valid ports, at most 24.
    /// </summary>
    public static IReadOnlyList<GameRouteEndpoint> ParseLogEndpoints(IReadOnlyList<string> lines, string source)
    {
        var result = new List<GameRouteEndpoint>();
        // The log is read from the end, so the newest lines come first. An address that is already
        // listed keeps its newest port.
        for (var i = lines.Count - 1; i >= 0 && result.Count < 24; i--)
            foreach (Match match in EndpointLine.Matches(lines[i]))
                if (IPAddress.TryParse(match.Groups["ip"].Value, out var ip) && IsPublicIpv4(ip)
                    && int.TryParse(match.Groups["port"].Value, out var port) && port is > 0 and <= 65535
                    && !result.Any(item => item.Address == ip.ToString()))
                    result.Add(new GameRouteEndpoint(ip.ToString(), port, source));
        return result;
    }

    public static IReadOnlyList<string> SelfCheckRouteEndpointParsing()
    {
        var issues = new List<string>();
        var found = ParseLogEndpoints(
        [
            "[2024.05.01-18.00.00:000][  0]LogNet: Browse: 18.198.10.20:7777//Game/Athena/Maps/Athena_Terrain",
            "2024-05-01T18:01:00Z,1.0,abc,6 [FLog::Network] UDMUX Address = 128.116.5.6, Port = 56112 | RCC Server Address = 10.1.2.3, Port = 61000",
            "Connected to 192.168.1.50:27015",
            "Connecting to 8.8.4.4:99999",
            "[2024.05.01-18.20.00:000][  0]LogNet: UNetConnection::Close: [UNetConnection] RemoteAddr: 18.198.10.20:7777, Name: IpConnection_1",
        ], "test");
        if (found.Count != 2) issues.Add($"expected 2 public endpoints, got {found.Count}");
        if (found.ElementAtOrDefault(0) is not { Address: "18.198.10.20", Port: 7777 }) issues.Add("the newest Unreal endpoint is not first");
        if (found.ElementAtOrDefault(1) is not { Address: "128.116.5.6", Port: 56112 }) issues.Add("the Roblox UDMUX endpoint was not read");
        if (found.Any(item => item.Address.StartsWith("10.") || item.Address.StartsWith("192.168."))) issues.Add("a private address was taken for a game server");
        if (ParseLogEndpoints(["Connected to =[A:1:123456:789]:0"], "test").Count != 0) issues.Add("a relay id was taken for an address");
        return issues;
    }

    private IReadOnlyList<GameRouteEndpoint> ResolveEndpoints(string gameId, GameProcessCandidate game)
    {
        try
        {
            var path = GameLogPath(gameId, game.ExecutablePath);
            if (path is null || !File.Exists(path)) return [];
            // A log last written before the game started belongs to an earlier session.
            DateTime? started = null;
            // The process may have exited or be inaccessible. Then started stays null and the log
            // is used regardless of its age.
            try { using var process = Process.GetProcessById(game.ProcessId); started = process.StartTime; } catch (Exception) { }
            if (started is { } start && File.GetLastWriteTime(path) < start) return [];
            // The game keeps writing to its log; sharing ReadWrite and Delete lets it go on
            // writing and rotating while this reads.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads only the last 512 KiB. A line cut at the seek point has lost its prefix, so
            // the pattern cannot match it.
            stream.Seek(Math.Max(0, stream.Length - 512 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var lines = reader.ReadToEnd().Split('\n');
            return ParseLogEndpoints(lines, Lang.T("лог игры", "game log") + " " + Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string? GameLogPath(string gameId, string executablePath)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Source 2 games run from game\bin\win64; -condebug writes console.log into the mod folder.
        var gameRoot = string.IsNullOrEmpty(executablePath) ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(executablePath)!, "..", ".."));
        return gameId.ToLowerInvariant() switch
        {
            "fortnite" => Path.Combine(local, "FortniteGame", "Saved", "Logs", "FortniteGame.log"),
            "roblox" => Directory.Exists(Path.Combine(local, "Roblox", "logs"))
                ? new DirectoryInfo(Path.Combine(local, "Roblox", "logs")).EnumerateFiles("*.log").MaxBy(file => file.LastWriteTimeUtc)?.FullName
                : null,
            "cs2" when gameRoot is not null => Path.Combine(gameRoot, "csgo", "console.log"),
            "dota2" when gameRoot is not null => Path.Combine(gameRoot, "dota", "console.log"),
            _ => null,
        };
    }

    private static LatencyDiagnosis Diagnose(NetworkConnectionSnapshot connection, VpnConnectionSnapshot vpn, PathMtuResult mtu, PingStatistics gateway, PingStatistics baseline)
    {
        if (!connection.Connected)
            return new LatencyDiagnosis
            {
                Title = Lang.T("Нет подключения", "No connection"),
                Summary = Lang.T("Рабочий сетевой адаптер со шлюзом не найден.", "No working network adapter with a gateway was found."),
                Recommendation = Lang.T("Проверьте кабель или Wi-Fi и запустите тест снова.", "Check the cable or Wi-Fi and run the test again."),
                AccentHex = "#FF6685",
            };
        // Any gateway loss at all, more than 10 ms average, or more than 5 ms jitter puts the
        // problem at home.
        var localBad = gateway.HasReplies && (gateway.AverageMs > 10 || gateway.JitterMs > 5 || gateway.PacketLossPercent > 0);
        var score = 100.0;
        // Gateway penalty: 2 points per ms above 3 ms (at most 25), 2 per percent of loss (no
        // cap), and jitter in ms (at most 15). Example: 8 ms, no loss, 2 ms jitter costs 12.
        if (gateway.HasReplies) score -= Math.Min(25, Math.Max(0, (gateway.AverageMs ?? 0) - 3) * 2) + gateway.PacketLossPercent * 2 + Math.Min(15, gateway.JitterMs ?? 0);
        // Baseline penalty: 0.3 per ms above 30 ms (at most 30), 2 per ms of jitter (at most 20),
        // 1.5 per percent of loss (at most 30). Example: 60 ms with 3 ms jitter costs 15. No reply
        // at all costs 60.
        if (baseline.HasReplies) score -= Math.Min(30, Math.Max(0, (baseline.AverageMs ?? 0) - 30) * 0.3) + Math.Min(20, (baseline.JitterMs ?? 0) * 2) + Math.Min(30, baseline.PacketLossPercent * 1.5);
        else score -= 60;
        if (vpn.Detected) score -= 5;
        if (mtu.SuggestChange) score -= 10;
        // The first matching case wins: no internet, then a bad home link, then an unstable route,
        // then MTU, then fine.
        var (title, summary, recommendation) = !baseline.HasReplies
            ? (Lang.T("Интернет не отвечает", "The internet does not answer"), Lang.T("Контрольные узлы не ответили ни на один эхо-запрос.", "The reference hosts answered no echo request."), Lang.T("Проверьте подключение, VPN и брандмауэр.", "Check the connection, VPN and firewall."))
            : localBad
                ? (Lang.T("Задержка рождается дома", "The latency starts at home"), Lang.T($"Уже до роутера {gateway.AverageText}, скачки {gateway.JitterText}, потери {gateway.LossText}.", $"Already {gateway.AverageText} to the router, jitter {gateway.JitterText}, loss {gateway.LossText}."), connection.IsWireless
                    ? Lang.T("Подключите ПК кабелем или смените канал Wi-Fi.", "Connect the PC by cable or change the Wi-Fi channel.")
                    : Lang.T("Перезагрузите роутер и проверьте кабель.", "Restart the router and check the cable."))
                : baseline.PacketLossPercent > 1 || baseline.JitterMs > 10
                    ? (Lang.T("Нестабильный интернет-маршрут", "An unstable internet route"), Lang.T($"Дома ровно, а до интернета скачки {baseline.JitterText} и потери {baseline.LossText}.", $"Home is steady, but towards the internet jitter is {baseline.JitterText} and loss {baseline.LossText}."), Lang.T("Пройдите маршрут, чтобы увидеть, где начинаются потери.", "Trace the route to see where the loss starts."))
                    : mtu.SuggestChange
                        ? (Lang.T("VPN дробит пакеты", "The VPN fragments packets"), mtu.StatusText, Lang.T("Включите VPN MTU Guard или снизьте MTU туннеля.", "Turn on VPN MTU Guard or lower the tunnel MTU."))
                        : (Lang.T("Сеть в порядке", "The network is fine"), Lang.T($"Интернет-база {baseline.AverageText}, скачки {baseline.JitterText}, потери {baseline.LossText}.", $"Internet baseline {baseline.AverageText}, jitter {baseline.JitterText}, loss {baseline.LossText}."), vpn.Detected ? vpn.ProtocolAdvice : "");
        // The score is clamped to 1..100. 85 and above is green, 65 and above yellow, the rest
        // red.
        var final = (int)Math.Round(Math.Clamp(score, 1, 100));
        return new LatencyDiagnosis
        {
            Score = final, Title = title, Summary = summary, Recommendation = recommendation,
            AccentHex = final >= 85 ? "#53F2C2" : final >= 65 ? "#FFD166" : "#FF6685",
        };
    }

    /// <summary>Average, p95, jitter (mean change between consecutive replies) and loss of a sample list, with a grade.</summary>
    private static PingStatistics BuildStatistics(string target, string displayName, IReadOnlyCollection<double?> samples, string error)
    {
        var replies = samples.OfType<double>().ToArray();
        var sorted = replies.OrderBy(value => value).ToArray();
        double? average = replies.Length > 0 ? replies.Average() : null;
        // Jitter is the mean change between consecutive replies. Lost samples are skipped, so the
        // replies on either side of a gap are compared.
        double? jitter = replies.Length > 1 ? replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average() : null;
        // Loss is taken over all samples. An empty list reports 0 % with no replies.
        var loss = samples.Count > 0 ? (samples.Count - replies.Length) * 100.0 / samples.Count : 0;
        var (grade, accent) = replies.Length == 0 ? (Lang.T("Нет ответа", "No reply"), "#FF6685")
            : average <= 30 && jitter.GetValueOrDefault() <= 4 && loss == 0 ? (Lang.T("Отлично", "Excellent"), "#53F2C2")
            : average <= 60 && jitter.GetValueOrDefault() <= 10 && loss <= 1 ? (Lang.T("Хорошо", "Good"), "#61D9FF")
            : average <= 100 && jitter.GetValueOrDefault() <= 20 && loss <= 3 ? (Lang.T("Средне", "Fair"), "#FFD166")
            : (Lang.T("Плохо", "Poor"), "#FF8A72");
        // p95 index is ceil(n * 0.95) - 1: 20 replies give index 18, and 8 replies give index 7,
        // the maximum.
        return new PingStatistics
        {
            Target = target, DisplayName = displayName, Sent = samples.Count, Received = replies.Length,
            MinimumMs = sorted.Length > 0 ? sorted[0] : null, AverageMs = average,
            Percentile95Ms = sorted.Length > 0 ? sorted[(int)Math.Ceiling(sorted.Length * 0.95) - 1] : null,
            MaximumMs = sorted.Length > 0 ? sorted[^1] : null, JitterMs = jitter, PacketLossPercent = loss,
            Grade = grade, AccentHex = accent, Error = error,
        };
    }

    private static async Task<(string? Address, double Ms)> ProbeHopAsync(IPAddress address, int ttl, CancellationToken cancellationToken)
    {
        // A new Ping per call lets ScanRouteAsync run every TTL in parallel.
        using var ping = new Ping();
        // The clock starts before the send, so a TTL-expired time also includes the call overhead.
        var started = Stopwatch.GetTimestamp();
        var reply = await SendAsync(ping, address.ToString(), 1000, new byte[32], new PingOptions(ttl, true), cancellationToken);
        // A TTL-expired reply carries no round trip time, so the time is taken here.
        return reply?.Status is IPStatus.Success or IPStatus.TtlExpired
            ? (reply.Address.ToString(), reply.Status == IPStatus.Success ? reply.RoundtripTime : Stopwatch.GetElapsedTime(started).TotalMilliseconds)
            : (null, 0);
    }

    /// <summary>An echo that cannot be sent at all (no route, unknown host) counts as lost; only cancellation throws.</summary>
    private static async Task<PingReply?> SendAsync(Ping ping, string host, int timeoutMs, byte[]? buffer, PingOptions? options, CancellationToken cancellationToken)
    {
        try { return await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs), buffer, options, cancellationToken); }
        catch (PingException) { return null; }
    }

    private static string? FirstIpv4(IEnumerable<IPAddress> addresses) =>
        addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork && !item.Equals(IPAddress.Any))?.ToString();

    private static AdapterTrafficSnapshot ReadTraffic(NetworkInterface adapter)
    {
        try
        {
            var stats = adapter.GetIPStatistics();
            return new AdapterTrafficSnapshot
            {
                BytesReceived = stats.BytesReceived, BytesSent = stats.BytesSent,
                IncomingPacketsDiscarded = stats.IncomingPacketsDiscarded, IncomingPacketsWithErrors = stats.IncomingPacketsWithErrors,
                OutgoingPacketsDiscarded = stats.OutgoingPacketsDiscarded, OutgoingPacketsWithErrors = stats.OutgoingPacketsWithErrors,
            };
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { return new AdapterTrafficSnapshot(); }
    }

    private static bool IsPublicIpv4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        // Excluded: 0/8, 10/8, 127/8, 224 and up, 100.64/10, 169.254/16, 172.16/12, 192.168/16 and
        // 198.18/15.
        return !(b[0] is 0 or 10 or 127 || b[0] >= 224 || (b[0] == 100 && b[1] is >= 64 and < 128) || (b[0] == 169 && b[1] == 254)
                 || (b[0] == 172 && b[1] is >= 16 and < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 198 && b[1] is 18 or 19));
    }
}
