// Stand-in for OBS Studio's WebSocket server (protocol v5), for the tests only. It listens on
// 127.0.0.1 on a free port, performs the HTTP upgrade and the Hello/Identify handshake with the
// password challenge, and answers GetStats, GetStreamStatus, GetVideoSettings and
// GetVirtualCamStatus from the counters the test sets, and GetReplayBufferStatus, GetRecordDirectory,
// StartReplayBuffer, StopReplayBuffer, SaveReplayBuffer and GetLastReplayBufferReplay from its own
// replay buffer state (saving writes a small file into the record folder).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlveRex.Stubs;

public sealed class ObsWebSocketServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly string _password;

    // The counters OBS would report; every answer reads them when the request arrives.
    public long RenderSkipped, RenderTotal, EncodeSkipped, EncodeTotal, SendDropped, SendTotal;
    public double Congestion, ActiveFps = 60, FrameRenderMs = 2, FpsNumerator = 60, FpsDenominator = 1;
    public bool Streaming, VirtualCam;

    // The replay buffer: whether it runs, the folder OBS records into, and the last file it saved.
    public bool ReplayBuffer;
    public string RecordDirectory = Path.GetTempPath();
    public string? LastReplay;

    public ObsWebSocketServer(string password)
    {
        _password = password;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => ServeAsync(client));
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            // The upgrade request is read byte by byte up to its blank line, so no frame is consumed.
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n") && stream.ReadByte() is var value and >= 0) head.Append((char)value);
            var key = head.ToString().Split("\r\n").First(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: obswebsocket.json\r\n\r\n"));
            using var socket = WebSocket.CreateFromStream(stream, true, "obswebsocket.json", Timeout.InfiniteTimeSpan);

            var (salt, challenge) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            await SendAsync(socket, 0, new JsonObject { ["rpcVersion"] = 1, ["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt } });
            var identify = await ReceiveAsync(socket);
            if (identify?["d"]?["authentication"]?.GetValue<string>() != Hash(Hash(_password + salt) + challenge))
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", _stop.Token);
                return;
            }
            await SendAsync(socket, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });

            while (await ReceiveAsync(socket) is { } request)
            {
                var type = request["d"]?["requestType"]?.GetValue<string>();
                var (code, data) = Answer(type);
                var status = new JsonObject { ["result"] = code == 100, ["code"] = code };
                if (code != 100) status["comment"] = code switch
                {
                    500 => "The replay buffer is already active.",
                    501 => "The replay buffer is not active.",
                    600 => "No replay has been saved.",
                    _ => $"Unknown request type: {type}",
                };
                var answer = new JsonObject { ["requestType"] = type, ["requestId"] = request["d"]?["requestId"]?.GetValue<string>(), ["requestStatus"] = status };
                // A success without data, as OBS sends it, carries no responseData at all.
                if (data is not null) answer["responseData"] = data;
                await SendAsync(socket, 7, answer);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (WebSocketException) { }
        catch (IOException) { }
    }

    /// <summary>A request's status code and data: 100 is success, 204 an unknown request type.</summary>
    private (int Code, JsonObject? Data) Answer(string? type)
    {
        switch (type)
        {
            case "GetStats":
                return (100, new() { ["activeFps"] = ActiveFps, ["averageFrameRenderTime"] = FrameRenderMs, ["renderSkippedFrames"] = RenderSkipped,
                    ["renderTotalFrames"] = RenderTotal, ["outputSkippedFrames"] = EncodeSkipped, ["outputTotalFrames"] = EncodeTotal });
            case "GetStreamStatus":
                return (100, new() { ["outputActive"] = Streaming, ["outputCongestion"] = Congestion,
                    ["outputSkippedFrames"] = SendDropped, ["outputTotalFrames"] = SendTotal });
            case "GetVideoSettings": return (100, new() { ["fpsNumerator"] = FpsNumerator, ["fpsDenominator"] = FpsDenominator });
            case "GetVirtualCamStatus": return (100, new() { ["outputActive"] = VirtualCam });
            case "GetReplayBufferStatus": return (100, new() { ["outputActive"] = ReplayBuffer });
            case "GetRecordDirectory": return (100, new() { ["recordDirectory"] = RecordDirectory });
            // OBS refuses to start an output that runs (500 OutputRunning) and to stop, save or
            // report on one that does not (501 OutputNotRunning).
            case "StartReplayBuffer" when ReplayBuffer: return (500, null);
            case "StopReplayBuffer" or "SaveReplayBuffer" or "GetLastReplayBufferReplay" when !ReplayBuffer: return (501, null);
            case "StartReplayBuffer" or "StopReplayBuffer":
                ReplayBuffer = type == "StartReplayBuffer";
                return (100, null);
            case "SaveReplayBuffer":
                // Named like OBS's default replay file name, "Replay %CCYY-%MM-%DD %hh-%mm-%ss".
                var path = Path.Combine(RecordDirectory, $"Replay {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mkv");
                File.WriteAllBytes(path, new byte[4096]);
                LastReplay = path;
                return (100, null);
            // Nothing saved yet: 600 ResourceNotFound.
            case "GetLastReplayBufferReplay" when LastReplay is null: return (600, null);
            case "GetLastReplayBufferReplay": return (100, new() { ["savedReplayPath"] = LastReplay });
            default: return (204, null);
        }
    }

    private Task SendAsync(WebSocket socket, int op, JsonObject data)
        => socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = data }.ToJsonString()), WebSocketMessageType.Text, true, _stop.Token);

    private async Task<JsonNode?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonNode.Parse(message.ToArray());
        }
    }

    private static string Hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
