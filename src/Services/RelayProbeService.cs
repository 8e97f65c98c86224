/*
 * Brings up a WireGuard tunnel to a relay server and reports on its state. EnsureTunnelAsync reads
 * relay settings through LoadConfig and reuses or creates a client key. It then writes a config
 * whose AllowedIPs hold only the gateway and the game endpoints, reinstalls the tunnel service,
 * and polls ReadTelemetryAsync until a recent handshake appears. UpdateAllowedIpsAsync changes the
 * routed set on a live tunnel without rewriting the file, and StopTunnelAsync uninstalls the
 * service. All work runs wireguard.exe, wg.exe and sc.exe through ProcessRunner, so the only state
 * shared between calls is the config file, the key file and the fixed names.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlveRex.Core;

namespace AlveRex.Services;

/// <summary>
/// Apart from the logger nothing is cached: every method re-reads the JSON config and queries the
/// tools again on each call.
/// </summary>
internal sealed class RelayProbeService
{
    private LogService _log;
    /// <summary>
    /// EnsureTunnelAsync fails early when this or wg.exe is absent, and StopTunnelAsync then does
    /// nothing.
    /// </summary>
    private static readonly string WireGuard = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "WireGuard",
        "wireguard.exe");
    /// <summary>
    /// Used for key generation, live AllowedIPs changes and the handshake and transfer queries;
    /// ReadTelemetryAsync reports unhealthy when it is missing.
    /// </summary>
    private static readonly string Wg = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "WireGuard",
        "wg.exe");
    private const string Interface = "MelbeVelRoute";
    /// <summary>
    /// ServiceExistsAsync, IsServiceRunningAsync and the start command in EnsureTunnelAsync all
    /// query sc.exe by this exact name.
    /// </summary>
    private const string ServiceName = "WireGuardTunnel$MelbeVelRoute";

    public RelayProbeService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Every path returns a gateway, either the config's or the default one when no config loaded.
    /// Steps run in a fixed order: check prerequisites, obtain the key, build the config text,
    /// remove any existing service, write the file, install or start, then wait up to about eight
    /// seconds for a handshake.
    /// </summary>
    public async Task<(bool Success, string Message, string InterfaceName, string Gateway)> EnsureTunnelAsync(
        IReadOnlyCollection<string> gameEndpoints,
        CancellationToken ct)
    {
        RouteRelayConfig? config = LoadConfig();
        if (config is null || string.IsNullOrWhiteSpace(config.ServerPublicKey))
            return (false, Lang.T("Конфигурация relay ещё не подготовлена.",
                "Relay configuration is not provisioned yet."), Interface, "10.77.0.1");
        if (!File.Exists(WireGuard) || !File.Exists(Wg))
            return (false, Lang.T("WireGuard для Windows не установлен.",
                "WireGuard for Windows is not installed."), Interface, config.Gateway);

        string[] destinations = gameEndpoints
            .Where(address => IPAddress.TryParse(address, out IPAddress? ip) &&
                              ip.AddressFamily == AddressFamily.InterNetwork)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(address => address, StringComparer.Ordinal)
            .ToArray();
        if (destinations.Length == 0)
            return (false, Lang.T("Не найден безопасный IPv4-адрес игрового сервера.",
                "No safe IPv4 game endpoint was found."), Interface, config.Gateway);

        Directory.CreateDirectory(AppPaths.Route);
        string privateKey;
        // Reusing the stored key keeps one client identity across runs; wg genkey runs only when
        // the key file is absent, and its output is saved.
        if (File.Exists(AppPaths.RouteClientPrivateKeyFile))
        {
            privateKey = File.ReadAllText(AppPaths.RouteClientPrivateKeyFile).Trim();
        }
        else
        {
            ProcessResult generated = await ProcessRunner.RunAsync(
                Wg, "genkey", TimeSpan.FromSeconds(5), ct);
            // A WireGuard private key prints as 44 base64 characters, so output shorter than 40 is
            // taken as failure.
            if (!generated.Success || generated.StandardOutput.Length < 40)
                return (false, Lang.T("Не удалось создать локальный ключ WireGuard.",
                    "Could not create local WireGuard identity."), Interface, config.Gateway);
            privateKey = generated.StandardOutput.Trim();
            File.WriteAllText(AppPaths.RouteClientPrivateKeyFile, privateKey);
        }
        // Also rejects a key file that exists but is empty or truncated.
        if (privateKey.Length < 40)
            return (false, Lang.T("Локальный ключ WireGuard недействителен.",
                "Local WireGuard identity is invalid."), Interface, config.Gateway);

        string allowedIps = string.Join(", ", new[] { config.Gateway + "/32" }
            .Concat(destinations.Select(address => address + "/32")));
        string desired = $"""
[Interface]
PrivateKey = {privateKey}
Address = {config.ClientAddress}
MTU = {config.Mtu}

[Peer]
PublicKey = {config.ServerPublicKey}
Endpoint = {config.ServerEndpoint}
AllowedIPs = {allowedIps}
PersistentKeepalive = 25
""";
        if (await ServiceExistsAsync(ct))
        {
            // An existing tunnel registration is removed before the config is rewritten.
            await StopTunnelAsync(Interface, ct);
            // Uninstall can finish after the command returns, so existence is re-checked up to ten
            // times at 250 ms intervals, about 2.5 seconds, before giving up.
            for (int attempt = 0; attempt < 10 && await ServiceExistsAsync(ct); attempt++)
                await Task.Delay(250, ct);
            if (await ServiceExistsAsync(ct))
                return (false,
                    Lang.T("Не удалось остановить старую службу Route. Перезапустите MelbeVel от администратора.",
                        "The old Route service could not be stopped. Restart MelbeVel as administrator."),
                    Interface,
                    config.Gateway);
        }
        if (!TryWriteFreshConfig(desired, out string writeError))
        {
            _log.Warning("Route config rebuild failed", writeError);
            return (false,
                Lang.T("Не удалось безопасно обновить конфигурацию Route. Перезапустите MelbeVel от администратора.",
                    "Route configuration could not be updated safely. Restart MelbeVel as administrator."),
                Interface,
                config.Gateway);
        }

        // Installer output that reports the tunnel already exists, in English or Russian, still
        // counts as success.
        bool serviceExists = await ServiceExistsAsync(ct);
        if (!serviceExists)
        {
            ProcessResult install = await ProcessRunner.RunAsync(WireGuard,
                $"/installtunnelservice \"{AppPaths.RouteConfigFile}\"", TimeSpan.FromSeconds(20), ct);
            string installText = install.StandardOutput + "\n" + install.StandardError;
            if (!install.Success &&
                !installText.Contains("already exists", StringComparison.OrdinalIgnoreCase) &&
                !installText.Contains("уже существует", StringComparison.OrdinalIgnoreCase))
            {
                // Lines starting at a PrivateKey label are masked before the installer text
                // reaches the log.
                _log.Warning("Route WireGuard install failed", Redact(installText));
                return (false,
                    Lang.T("Не удалось запустить туннель WireGuard. Проверьте запуск MelbeVel от администратора.", "WireGuard tunnel could not start. Run MelbeVel as administrator."),
                    Interface,
                    config.Gateway);
            }
        }
        else if (!await IsServiceRunningAsync(ct))
        {
            // Output mentioning already running or containing 1056 is accepted as a started
            // service.
            ProcessResult started = await ProcessRunner.RunAsync("sc.exe",
                $"start \"{ServiceName}\"", TimeSpan.FromSeconds(10), ct);
            string startText = started.StandardOutput + "\n" + started.StandardError;
            if (!started.Success &&
                !startText.Contains("already running", StringComparison.OrdinalIgnoreCase) &&
                !startText.Contains("1056", StringComparison.OrdinalIgnoreCase))
            {
                return (false, Lang.T("Служба WireGuard не запустилась.", "WireGuard service did not start."),
                    Interface, config.Gateway);
            }
        }

        // The first fresh handshake returns success; after eight checks one second apart the
        // method reports failure.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            if (await IsHealthyAsync(Interface, ct))
                return (true, Lang.T("Handshake relay готов.", "Relay handshake ready."), Interface, config.Gateway);
            await Task.Delay(1000, ct);
        }
        return (false, Lang.T("Handshake relay не завершён.", "Relay handshake did not complete."), Interface,
            config.Gateway);
    }

    public async Task<bool> IsHealthyAsync(string name, CancellationToken ct)
    {
        return (await ReadTelemetryAsync(name, ct)).Healthy;
    }

    /// <summary>
    /// Both wg show queries run concurrently with five-second timeouts. Healthy means a handshake
    /// newer than 70 seconds: one 30 s old is healthy, one 90 s old is not, and a zero timestamp
    /// gives null and unhealthy. A failed handshake query returns all zeros even if the transfer
    /// query succeeded.
    /// </summary>
    public async Task<RouteRuntimeTelemetry> ReadTelemetryAsync(string name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name) || !File.Exists(Wg))
            return new RouteRuntimeTelemetry(false, null, 0, 0);
        // Query handshake time and byte counters together.
        var handshakeTask = ProcessRunner.RunAsync(Wg, $"show {name} latest-handshakes",
            TimeSpan.FromSeconds(5), ct);
        var transferTask = ProcessRunner.RunAsync(Wg, $"show {name} transfer",
            TimeSpan.FromSeconds(5), ct);
        await Task.WhenAll(handshakeTask, transferTask);

        ProcessResult handshake = await handshakeTask;
        if (!handshake.Success)
            return new RouteRuntimeTelemetry(false, null, 0, 0);
        // A null separator array splits on any whitespace; the last field is read as Unix seconds,
        // which fits a single-peer line of public key then timestamp.
        string[] fields = handshake.StandardOutput.Split(
            (char[])null!, StringSplitOptions.RemoveEmptyEntries);
        DateTimeOffset? timestamp = fields.Length >= 2 &&
                                    long.TryParse(fields[^1], out long unix) &&
                                    unix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unix)
            : null;
        long received = 0;
        long sent = 0;
        ProcessResult transfer = await transferTask;
        if (transfer.Success)
        {
            // For one peer the fields are key, received bytes, sent bytes, so the last two are
            // read; unparsable values stay 0 and negatives are clamped below.
            string[] tf = transfer.StandardOutput.Split(
                (char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (tf.Length >= 3)
            {
                long.TryParse(tf[^2], out received);
                long.TryParse(tf[^1], out sent);
            }
        }
        return new RouteRuntimeTelemetry(
            timestamp is not null && DateTimeOffset.UtcNow - timestamp.Value < TimeSpan.FromSeconds(70),
            timestamp, Math.Max(0, received), Math.Max(0, sent));
    }

    /// <summary>
    /// Replaces the running peer's allowed-ips through wg set, leaving the config file and service
    /// untouched. The gateway comes from the argument, entries are not sorted, and at most 24
    /// endpoints are kept, so the comma-joined list has up to 25 /32 entries. Returns false for a
    /// missing config, empty server key or blank name, otherwise wg's result.
    /// </summary>
    public async Task<bool> UpdateAllowedIpsAsync(
        string name,
        string gateway,
        IReadOnlyCollection<string> endpoints,
        CancellationToken ct)
    {
        RouteRelayConfig? config = LoadConfig();
        if (config is null || string.IsNullOrWhiteSpace(config.ServerPublicKey) ||
            string.IsNullOrWhiteSpace(name)) return false;
        IEnumerable<string> routes = endpoints
            .Where(value => IPAddress.TryParse(value, out IPAddress? ip) &&
                            ip.AddressFamily == AddressFamily.InterNetwork)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .Select(value => value + "/32");
        string values = string.Join(",", new[] { gateway + "/32" }.Concat(routes));
        ProcessResult result = await ProcessRunner.RunAsync(Wg,
            $"set {name} peer {config.ServerPublicKey} allowed-ips {values}",
            TimeSpan.FromSeconds(8), ct);
        return result.Success;
    }

    /// <summary>
    /// The result is discarded, so callers cannot tell whether removal happened; EnsureTunnelAsync
    /// polls ServiceExistsAsync itself afterwards.
    /// </summary>
    public async Task StopTunnelAsync(string name, CancellationToken ct)
    {
        if (!File.Exists(WireGuard) || string.IsNullOrWhiteSpace(name)) return;
        await ProcessRunner.RunAsync(WireGuard, $"/uninstalltunnelservice {name}",
            TimeSpan.FromSeconds(15), ct);
    }

    /// <summary>
    /// Any failed query, including a timeout, reads as the service being absent.
    /// </summary>
    private static async Task<bool> ServiceExistsAsync(CancellationToken ct)
    {
        ProcessResult result = await ProcessRunner.RunAsync(
            "sc.exe", $"query \"{ServiceName}\"", TimeSpan.FromSeconds(5), ct);
        return result.Success;
    }

    /// <summary>
    /// Running is detected only by the RUNNING state text in sc.exe output.
    /// </summary>
    private static async Task<bool> IsServiceRunningAsync(CancellationToken ct)
    {
        // Validate the precisely named WireGuard tunnel service.
        ProcessResult result = await ProcessRunner.RunAsync(
            "sc.exe", $"query \"{ServiceName}\"", TimeSpan.FromSeconds(5), ct);
        return result.Success && result.StandardOutput.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes <see cref="AppPaths.RouteConfigFile"/> as a complete snapshot through a temporary file.
    /// </summary>
    private static bool TryWriteFreshConfig(string desired, out string error)
    {
        error = string.Empty;
        try
        {
            // Clearing attributes such as read-only is best-effort; a delete refused for access is
            // retried once after taking ownership and full control, and a second failure falls to
            // the catch.
            if (File.Exists(AppPaths.RouteConfigFile))
            {
                try { File.SetAttributes(AppPaths.RouteConfigFile, FileAttributes.Normal); } catch { }
                try { File.Delete(AppPaths.RouteConfigFile); }
                catch (UnauthorizedAccessException)
                {
                    GrantCurrentUserControl(AppPaths.RouteConfigFile);
                    File.Delete(AppPaths.RouteConfigFile);
                }
            }
            // Content goes to a .new sibling and is then moved over the target, so the config file
            // is never left half-written.
            string temporary = AppPaths.RouteConfigFile + ".new";
            File.WriteAllText(temporary, desired);
            File.Move(temporary, AppPaths.RouteConfigFile, overwrite: true);
            // GrantTunnelServiceRead ignores its own errors, so a failed ACL change still returns
            // true here.
            GrantTunnelServiceRead(AppPaths.RouteConfigFile);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from delete, write, move or ownership change becomes false plus its
            // message, which EnsureTunnelAsync logs.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Gives the current user ownership and full control of an access-denied config
    /// so it can be replaced; SYSTEM read access is granted afterward for the service.
    /// </summary>
    private static void GrantCurrentUserControl(string path)
    {
        SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("Current Windows SID is unavailable.");
        var info = new FileInfo(path);
        FileSecurity acl = info.GetAccessControl();
        acl.SetOwner(currentUser);
        acl.AddAccessRule(new FileSystemAccessRule(
            currentUser, FileSystemRights.FullControl, AccessControlType.Allow));
        // Owner and the added full-control rule are written together in one SetAccessControl call.
        info.SetAccessControl(acl);
    }

    private static string Redact(string value)
    {
        // Case-insensitive, from the label to end of line: "PrivateKey = abc" becomes
        // "[redacted-key-label]".
        return Regex.Replace(value, @"PrivateKey[^\r\n]*", "[redacted-key-label]", RegexOptions.IgnoreCase);
    }

    public static string? ReadRelayServerHost()
    {
        string? endpoint = LoadConfig()?.ServerEndpoint;
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        int separator = endpoint.LastIndexOf(':');
        string host = separator > 0 ? endpoint[..separator] : endpoint;
        return IPAddress.TryParse(host, out _) ? host : null;
    }

    /// <summary>
    /// Properties missing from the JSON keep these defaults; an empty ServerPublicKey makes
    /// EnsureTunnelAsync and UpdateAllowedIpsAsync refuse to proceed.
    /// </summary>
    private sealed class RouteRelayConfig
    {
        public string ServerEndpoint { get; set; } = "";
        public string ServerPublicKey { get; set; } = "";
        public string ClientAddress { get; set; } = "10.77.0.2/32";
        public string Gateway { get; set; } = "10.77.0.1";
        public int Mtu { get; set; } = 1380;
    }

    /// <summary>
    /// Reads the file beside the executable on each call, matching property names
    /// case-insensitively; a missing file, read error or malformed JSON all return null.
    /// </summary>
    private static RouteRelayConfig? LoadConfig()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Data", "game-route-beta.json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<RouteRelayConfig>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Adds a read-and-execute allow rule for LocalSystem, the account the tunnel service runs
    /// under, so it can read the config; failures are ignored.
    /// </summary>
    private static void GrantTunnelServiceRead(string path)
    {
        try
        {
            var info = new FileInfo(path);
            FileSecurity acl = info.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.ReadAndExecute,
                AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch { }
    }
}
