using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.Stubs;

namespace AlveRex.Tests;

/// <summary>The broadcast pipeline read from OBS over its WebSocket server (the stand-in in stubs/) and from its logs.</summary>
public sealed class ObsInsightTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("obs-").FullName;
    /// <summary>
    /// Every stage starts at 6000 frames, so only the later changes to one stage's totals or drops
    /// decide which stage is named.
    /// </summary>
    private readonly ObsWebSocketServer _obs = new("hunter2") { Streaming = true, RenderTotal = 6000, EncodeTotal = 6000, SendTotal = 6000 };

    public void Dispose()
    {
        _obs.Dispose();
        // The recursive delete also removes the config, logs and replay files the tests write
        // under the root.
        Directory.Delete(_root, true);
    }

    /// <summary>The pipeline as the program builds it, over <see cref="Obs"/>.</summary>
    private StreamPipelineService Pipeline(string password) => new(Obs(password));

    /// <summary>The OBS link as the program builds it, pointed at the stand-in through OBS's own config file.</summary>
    private ObsInsightService Obs(string password)
    {
        // The service reads port and password from OBS's own
        // plugin_config/obs-websocket/config.json under the root, so the password written here
        // decides whether the server accepts it.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "plugin_config", "obs-websocket")).FullName;
        File.WriteAllText(Path.Combine(folder, "config.json"), new JsonObject
        {
            ["server_enabled"] = true, ["server_port"] = _obs.Port, ["auth_required"] = true, ["server_password"] = password,
        }.ToJsonString());
        return new ObsInsightService(new LogService(), _root, "127.0.0.1");
    }

    [Fact]
    public async Task ADroppedFramesRiseIsNamedAsTheChannel()
    {
        var pipeline = Pipeline("hunter2");
        // A first sample on its own reports nothing available.
        Assert.False((await pipeline.SampleAsync(null)).Available);

        // The wait keeps the two samples over a second apart.
        await Task.Delay(1100);
        _obs.RenderTotal = _obs.EncodeTotal = _obs.SendTotal = 12000;
        // Each stage moved 6000 frames between samples, and 120 dropped while sending is 2%. That
        // is the only loss, so transmit is named.
        _obs.SendDropped = 120;
        var report = await pipeline.SampleAsync(null);

        Assert.Equal((StreamPipelineSource.Live, StreamStage.Transmit), (report.Source, report.Weakest));
    }

    [Fact]
    public async Task ARefusedPasswordFallsBackToTheLastBroadcastInTheLog()
    {
        Directory.CreateDirectory(Path.Combine(_root, "logs"));
        // The rendering-lag line gives 6324 of 400982 attempted frames (394658 drawn + 6324),
        // which is 1.6%, so render is named.
        File.WriteAllLines(Path.Combine(_root, "logs", "2026-01-01 20-00-00.txt"),
        [
            "23:05:57.423: Output 'simple_stream': Total frames output: 400867",
            "23:05:57.423: Output 'simple_stream': Total drawn frames: 394658 (400982 attempted)",
            "23:05:57.423: Output 'simple_stream': Number of lagged frames due to rendering lag/stalls: 6324 (1.6%)",
        ]);

        // With the password refused there is no live sample, so the report comes from the log.
        var report = await Pipeline("wrong").SampleAsync(null);

        Assert.Equal((StreamPipelineSource.Log, StreamStage.Render), (report.Source, report.Weakest));
    }

    [Fact]
    public async Task TheReplayBufferStartsSavesAFileIntoTheRecordFolderAndStops()
    {
        _obs.RecordDirectory = Directory.CreateDirectory(Path.Combine(_root, "videos")).FullName;
        var obs = Obs("hunter2");
        async Task<bool?> Active() => (await obs.CallAsync("GetReplayBufferStatus"))?["outputActive"]?.GetValue<bool>();

        Assert.False(await Active());
        Assert.NotNull(await obs.CallAsync("StartReplayBuffer"));
        Assert.True(await Active());
        // Starting a buffer that is already active returns null instead of a response.
        Assert.Null(await obs.CallAsync("StartReplayBuffer"));

        Assert.NotNull(await obs.CallAsync("SaveReplayBuffer"));
        // The saved replay must exist and sit in the record folder the server reports.
        var folder = (await obs.CallAsync("GetRecordDirectory"))?["recordDirectory"]?.GetValue<string>();
        var saved = (await obs.CallAsync("GetLastReplayBufferReplay"))?["savedReplayPath"]?.GetValue<string>();
        Assert.True(File.Exists(saved));
        Assert.Equal(folder, Path.GetDirectoryName(saved));

        Assert.NotNull(await obs.CallAsync("StopReplayBuffer"));
        // Saving once the buffer has stopped also returns null.
        Assert.Null(await obs.CallAsync("SaveReplayBuffer"));
    }
}
