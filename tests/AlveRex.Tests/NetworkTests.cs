using System.Net;
using System.Net.Sockets;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.Stubs;

namespace AlveRex.Tests;

public class NetworkTests
{
    [Fact]
    public async Task InternetTestRatesAndLoadedLatencyComeFromRealTransfers()
    {
        using var server = new SpeedTestServer();
        // Short phases keep the test quick while still moving real bytes through the local server.
        var service = new InternetTestService(new LogService()) { PhaseDuration = TimeSpan.FromSeconds(2) };
        var target = new InternetTestTarget("local", "Local", "127.0.0.1", server.Port);
        var progress = new InternetTestProgress();
        var samples = new List<double>();

        var result = await service.RunAsync(target, progress, samples.Add);

        Assert.Equal(InternetTestPhase.Finished, progress.Phase);
        Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0);
        // A rate counts the bytes of at least the last second of its phase, and those crossed the server.
        Assert.True(server.BytesSent >= result.DownloadMbps * 1e6 / 8, $"{server.BytesSent} sent for {result.DownloadMbps} Mbps");
        Assert.True(server.BytesReceived >= result.UploadMbps * 1e6 / 8 * 0.9, $"{server.BytesReceived} received for {result.UploadMbps} Mbps");
        Assert.All(new[] { result.Unloaded, result.Download, result.Upload }, phase => Assert.True(phase.Received > 0 && phase.MedianMs > 0));
        // Each loaded phase must have sent at least 5 latency probes.
        Assert.True(result.Download.Sent >= 5 && result.Upload.Sent >= 5);
        Assert.Contains(samples, value => value > 0);
        Assert.Equal(4, result.Verdicts.Count);
    }

    [Fact]
    public async Task ServerThatRefusesEveryHandshakeIsNotRankedAndFailsTheTest()
    {
        // The listener is stopped at once, so nothing listens on the port and every connection is
        // refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var service = new InternetTestService(new LogService()) { PhaseDuration = TimeSpan.FromSeconds(1) };
        var target = new InternetTestTarget("gone", "Gone", "127.0.0.1", port);

        // With no answers a ranking counts 0, a single probe gives null, and a full run throws
        // instead of reporting zero rates.
        Assert.Equal(0, (await service.RankTargetAsync(target)).Answered);
        Assert.Null(await service.ProbeOnceAsync(target));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunAsync(target, new InternetTestProgress(), null));
    }

    [Fact]
    public void RouteSelectionEndpointLogsPathAnalysisAndTunnelDetection() => Assert.Empty(GameRouteService.SelfCheck());

    [Fact]
    public void TraceRouteThatLosesTheTargetOrOnlyShakesMidwayIsNotBlamed()
    {
        double?[] steady = [10, 10, 11, 10, 10, 11, 10, 10];
        double?[] shaky = [10, 40, 12, 45, 11, 38, 10, 42];
        double?[] silent = new double?[8];

        // The last hop is silent and unnamed: the trace completes without reaching the target, and
        // 0 means no hop is blamed.
        var unreached = NetworkDiagnosticsService.AnalyzePath("example", "9.9.9.9", [("192.168.0.1", steady), ("81.2.3.4", steady), ("", silent)]);
        Assert.True(unreached.Completed);
        Assert.False(unreached.DestinationReached);
        Assert.Equal(0, unreached.FirstProblemHop);

        // Jitter on a middle hop that calms by the target is not blamed.
        var calmed = NetworkDiagnosticsService.AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.0.1", steady), ("81.2.3.4", shaky), ("9.9.9.9", steady)]);
        Assert.Equal(0, calmed.FirstProblemHop);

        // Loss at the target itself blames hop 2, which is Hops[1].
        var lostAtTarget = NetworkDiagnosticsService.AnalyzePath("9.9.9.9", "9.9.9.9", [("192.168.0.1", steady), ("9.9.9.9", [10, null, 10, null, 10, 10, 10, 10])]);
        Assert.Equal(2, lostAtTarget.FirstProblemHop);
        Assert.True(lostAtTarget.Hops[1].LossConfirmed);
    }

    [Fact]
    public async Task PathMtuSearchFindsTheBoundaryAndDistrustsAFlakyOne()
    {
        // A path that carries 1400 bytes: bigger echoes come back as "too big".
        var path = await NetworkDiagnosticsService.SearchPathMtuAsync("t", 1420, (payload, _) => Task.FromResult<bool?>(payload + 28 <= 1400));
        // The lambda adds 28 bytes of IPv4 and ICMP headers to the payload, so 1400 is the largest
        // whole packet that passes.
        Assert.True(path.Reliable);
        Assert.Equal(1400, path.PathMtuBytes);
        Assert.True(path.SuggestChange);

        // Every second echo is lost: a boundary is found but it never repeats twice in a row.
        var calls = 0;
        // Echoes alternate between answered and lost.
        var flaky = await NetworkDiagnosticsService.SearchPathMtuAsync("t", 1420, (_, _) => Task.FromResult<bool?>(calls++ % 2 == 0 ? true : null));
        Assert.True(flaky.Completed);
        Assert.False(flaky.Reliable);
        Assert.False(flaky.SuggestChange);

        // With every echo lost no boundary is found and the search does not complete.
        var silent = await NetworkDiagnosticsService.SearchPathMtuAsync("t", 1420, (_, _) => Task.FromResult<bool?>(null));
        Assert.False(silent.Completed);
    }

    /// <summary>
    /// Each manifest breaks one rule: a 64-character hash, an https download, at least one
    /// strategy, readable JSON; issue is the fragment expected, null meaning none.
    /// </summary>
    [Theory]
    [InlineData("""{"Version":"1","Archive":"z.zip","Sha256":"0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef","Download":"https://host/z.zip","Strategies":[{"Id":"a","Script":"a.bat"}]}""", null)]
    [InlineData("""{"Version":"1","Archive":"z.zip","Sha256":"abc","Download":"https://host/z.zip","Strategies":[{"Id":"a","Script":"a.bat"}]}""", "вместо 64")]
    [InlineData("""{"Version":"1","Archive":"z.zip","Sha256":"0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef","Download":"http://host/z.zip","Strategies":[{"Id":"a","Script":"a.bat"}]}""", "https")]
    [InlineData("""{"Version":"1","Archive":"z.zip","Sha256":"0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef","Download":"https://host/other.zip","Strategies":[]}""", "стратегии")]
    [InlineData("not json", "не читается")]
    public void ZapretManifestCheckRejectsWhatCouldNotInstallSafely(string manifest, string? issue)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, manifest);
            var issues = DpiBypassService.SelfCheck(path);
            if (issue is null) Assert.Empty(issues);
            else Assert.Contains(issues, item => item.Contains(issue));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
