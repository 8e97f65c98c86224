using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Reads OBS's live pipeline counters over its WebSocket server (protocol v5), with the port and
/// password OBS keeps in its own config, and the totals of the last broadcast from OBS's logs.
/// <paramref name="obsRoot"/> is OBS's settings folder and <paramref name="host"/> the machine OBS
/// runs on.
/// </summary>
public sealed class ObsInsightService(LogService log, string? obsRoot = null, string host = "localhost")
{
    private readonly string _root = obsRoot ?? AppPaths.ObsStudio;
    // One exchange at a time: a WebSocket allows a single pending send and receive.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ClientWebSocket? _socket;
    private ObsLinkState _link;
    private int _port;
    private int _requestId;

    /// <summary>What the link to OBS is, and what to do to get its readings.</summary>
    public string LinkText => _link switch
    {
        ObsLinkState.Connected => Lang.T("OBS подключён: счётчики эфира читаются напрямую", "OBS is linked: the broadcast counters are read directly"),
        ObsLinkState.ServerOff => Lang.T("Включите в OBS: Сервис → Настройки сервера WebSocket → «Включить сервер WebSocket»",
            "In OBS, turn on Tools → WebSocket Server Settings → “Enable WebSocket server”"),
        ObsLinkState.NeedsPassword => Lang.T("OBS не принял пароль из своих настроек WebSocket: нажмите «Применить» в настройках сервера WebSocket или перезапустите OBS",
            "OBS refused the password from its own WebSocket settings: press Apply in the WebSocket server settings or restart OBS"),
        ObsLinkState.Unreachable => Lang.T($"OBS не отвечает на порту {_port}: запустите OBS Studio", $"OBS does not answer on port {_port}: start OBS Studio"),
        _ => Lang.T("OBS Studio 28 или новее не найден: без него эфир разбирается только по кадрам игры",
            "OBS Studio 28 or newer was not found: without it the broadcast is judged by the game frames alone"),
    };

    /// <summary>One reading of OBS's counters, or null when OBS does not answer.</summary>
    public Task<ObsPipelineCounters?> ReadAsync(CancellationToken cancellationToken = default) => OverLinkAsync(async token =>
    {
        var stats = await RequestAsync("GetStats", token);
        var stream = await RequestAsync("GetStreamStatus", token);
        var video = await RequestAsync("GetVideoSettings", token);
        var camera = await RequestAsync("GetVirtualCamStatus", token);
        var streaming = stream?["outputActive"]?.GetValue<bool>() == true;
        var denominator = Read(video, "fpsDenominator");
        return new ObsPipelineCounters(
            (long)Read(stats, "renderSkippedFrames"), (long)Read(stats, "renderTotalFrames"),
            (long)Read(stats, "outputSkippedFrames"), (long)Read(stats, "outputTotalFrames"),
            (long)Read(stream, "outputSkippedFrames"), (long)Read(stream, "outputTotalFrames"),
            Read(stream, "outputCongestion"), Read(stats, "activeFps"),
            denominator > 0 ? Read(video, "fpsNumerator") / denominator : 0, Read(stats, "averageFrameRenderTime"),
            // Handed off: the virtual camera feeds another app that encodes and sends the broadcast.
            streaming, !streaming && camera?["outputActive"]?.GetValue<bool>() == true);
    }, cancellationToken);

    /// <summary>One request to OBS (the replay buffer window's calls): its answer's data (an empty object for a success without
    /// data), or null when OBS does not answer or refuses.</summary>
    public Task<JsonNode?> CallAsync(string requestType, CancellationToken cancellationToken = default)
        => OverLinkAsync(token => RequestAsync(requestType, token), cancellationToken);

    /// <summary>Runs requests one caller at a time over the link, connecting first when needed; null when OBS does not answer.</summary>
    private async Task<T?> OverLinkAsync<T>(Func<CancellationToken, Task<T?>> requests, CancellationToken cancellationToken) where T : class
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            if (_socket?.State != WebSocketState.Open && !await ConnectAsync(timeout.Token)) return null;
            return await requests(timeout.Token);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A dropped link, a timeout or a malformed answer: the next reading connects afresh.
            Drop();
            Link(ObsLinkState.Unreachable, exception.Message);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The totals of the newest broadcast found in OBS's logs, newest log first.</summary>
    public (DateTime At, ObsPipelineCounters Counters)? ReadLastBroadcast()
    {
        try
        {
            var logs = new DirectoryInfo(Path.Combine(_root, "logs"));
            if (!logs.Exists) return null;
            foreach (var file in logs.GetFiles("*.txt").OrderByDescending(file => file.LastWriteTimeUtc))
            {
                // OBS keeps its current log open for writing, so the file is opened sharing writes.
                using var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                var lines = new List<string>();
                while (reader.ReadLine() is { } line) lines.Add(line);
                if (StreamPipelineRules.FromLog(lines) is { } counters) return (file.LastWriteTime, counters);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Warning(Lang.T("Не удалось прочитать журнал OBS", "The OBS log could not be read"), exception.Message);
        }
        return null;
    }

    /// <summary>Closes the link to OBS; the next reading connects again.</summary>
    public void Disconnect() => Drop();

    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        Drop();
        var path = Path.Combine(_root, "plugin_config", "obs-websocket", "config.json");
        var config = File.Exists(path) ? ObsWebSocketConfig.Parse(File.ReadAllText(path)) : ObsWebSocketConfig.Missing;
        _port = config.Port;
        if (config.Port == 0) return Link(ObsLinkState.NotInstalled);
        if (!config.Enabled) return Link(ObsLinkState.ServerOff);

        // A refused connection throws, and the caller records OBS as unreachable.
        var socket = _socket = new ClientWebSocket();
        socket.Options.AddSubProtocol("obswebsocket.json");
        await socket.ConnectAsync(new Uri($"ws://{host}:{config.Port}"), cancellationToken);

        // Hello carries the challenge when the server wants a password; Identify answers it and
        // subscribes to no events, so only request answers arrive.
        var hello = await ReceiveAsync(cancellationToken);
        var identify = new JsonObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
        if (hello?["d"]?["authentication"] is JsonObject auth)
            identify["authentication"] = Hash(Hash(config.Password + auth["salt"]?.GetValue<string>()) + auth["challenge"]?.GetValue<string>());
        await SendAsync(new JsonObject { ["op"] = 1, ["d"] = identify }, cancellationToken);
        if (await ReceiveAsync(cancellationToken) is { } identified && identified["op"]?.GetValue<int>() == 2)
            return Link(ObsLinkState.Connected);

        // OBS closes with 4009 when the password does not match.
        var (status, reason) = (socket.CloseStatus, socket.CloseStatusDescription);
        Drop();
        return Link(status == (WebSocketCloseStatus)4009 ? ObsLinkState.NeedsPassword : ObsLinkState.Unreachable, reason);
    }

    /// <summary>The answer's data, an empty object when a success carries none, or null when OBS reports the request failed.</summary>
    private async Task<JsonNode?> RequestAsync(string type, CancellationToken cancellationToken)
    {
        var id = (++_requestId).ToString();
        await SendAsync(new JsonObject { ["op"] = 6, ["d"] = new JsonObject { ["requestType"] = type, ["requestId"] = id } }, cancellationToken);
        while (await ReceiveAsync(cancellationToken) is { } message)
        {
            if (message["op"]?.GetValue<int>() != 7 || message["d"]?["requestId"]?.GetValue<string>() != id) continue;
            return message["d"]?["requestStatus"]?["result"]?.GetValue<bool>() == true ? message["d"]?["responseData"] ?? new JsonObject() : null;
        }
        throw new WebSocketException(Lang.T("OBS закрыл соединение", "OBS closed the connection"));
    }

    private async Task SendAsync(JsonObject message, CancellationToken cancellationToken)
        => await _socket!.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, cancellationToken);

    /// <summary>The next whole message, or null when the server closed the link.</summary>
    private async Task<JsonNode?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket!.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonNode.Parse(message.ToArray());
        }
    }

    private static double Read(JsonNode? data, string name) => data?[name]?.GetValue<double>() ?? 0;

    private static string Hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private void Drop()
    {
        _socket?.Dispose();
        _socket = null;
    }

    /// <summary>Records the link state, logging only its changes, so a closed OBS is not logged every poll.</summary>
    private bool Link(ObsLinkState state, string? details = null)
    {
        var changed = state != _link;
        _link = state;
        if (changed && state == ObsLinkState.Connected) log.Info(LinkText, $"{host}:{_port}");
        else if (changed) log.Warning(LinkText, details);
        return state == ObsLinkState.Connected;
    }
}
