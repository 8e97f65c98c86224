using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Checks which often-blocked services open: a TLS handshake with each host's own name, as a
/// browser makes it, so blocking by host name (SNI) shows up as a cut handshake.
/// </summary>
public sealed class AccessProbeService(LogService log)
{
    private static readonly (string Host, string Name)[] Services =
        [("discord.com", "Discord"), ("gateway.discord.gg", "Discord Gateway"), ("www.youtube.com", "YouTube"), ("i.ytimg.com", "YouTube Media")];

    private static readonly (string Host, string Name)[] Telegram =
        [("web.telegram.org", "Telegram Web"), ("telegram.org", "Telegram"), ("t.me", "t.me")];

    public Task<AccessCheck> CheckAsync(CancellationToken cancellationToken = default) => CheckAllAsync(Services, cancellationToken);

    public Task<AccessCheck> CheckTelegramAsync(CancellationToken cancellationToken = default) => CheckAllAsync(Telegram, cancellationToken);

    private async Task<AccessCheck> CheckAllAsync((string Host, string Name)[] targets, CancellationToken cancellationToken)
    {
        var probes = await Task.WhenAll(targets.Select(item => ProbeAsync(item.Host, item.Name, 443, cancellationToken)));
        var check = AccessCheck.From(probes);
        log.Info("Проверка доступа: " + check.Title, check.ShortText);
        return check;
    }

    /// <summary>
    /// Up to 6 s per host. A reset or an aborted handshake reads as Reset, silence as Timeout, a
    /// failed lookup as NameNotResolved; a substituted certificate or anything else as Unknown.
    /// </summary>
    private static async Task<AccessProbe> ProbeAsync(string host, string name, int port, CancellationToken cancellationToken)
    {
        AccessProbe Failed(AccessFailure failure) => new() { Host = host, DisplayName = name, Failure = failure };
        if (!NetworkInterface.GetIsNetworkAvailable()) return Failed(AccessFailure.NoNetwork);
        var watch = Stopwatch.StartNew();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, limit.Token);
            using var client = new TcpClient(addresses[0].AddressFamily);
            await client.ConnectAsync(addresses.Where(item => item.AddressFamily == addresses[0].AddressFamily).ToArray(), port, limit.Token);
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, limit.Token);
            return new AccessProbe { Host = host, DisplayName = name, Reachable = true, Milliseconds = watch.Elapsed.TotalMilliseconds };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return Failed(AccessFailure.Timeout); }
        catch (SocketException ex) { return Failed(Classify(ex)); }
        catch (IOException ex) { return Failed(ex.InnerException is SocketException inner ? Classify(inner) : AccessFailure.Reset); }
        catch (AuthenticationException) { return Failed(AccessFailure.Unknown); }
    }

    private static AccessFailure Classify(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => AccessFailure.NameNotResolved,
        SocketError.NetworkUnreachable or SocketError.NetworkDown or SocketError.HostUnreachable => AccessFailure.NoNetwork,
        SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.ConnectionRefused => AccessFailure.Reset,
        SocketError.TimedOut => AccessFailure.Timeout,
        _ => AccessFailure.Unknown,
    };
}
