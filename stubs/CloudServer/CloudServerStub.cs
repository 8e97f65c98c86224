// Stand-in of the licence, community and update server that the program reaches through
// MelbeVelCloudBridge (the real one cannot be had). It listens on 127.0.0.1 on a free port and
// refuses every licence: activation answers invalid_key, status license_not_found, a trial is
// refused. It serves the community overview and an update manifest with its file from the data
// it is given, and keeps the proof telemetry it receives.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlveRex.Stubs;

public sealed class CloudServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly int _activatedUsers;
    private readonly string _discordUrl;
    private readonly string? _updateVersion;
    private readonly string _updateTitle;
    private readonly IReadOnlyList<string> _updateChanges;
    private readonly byte[] _updateFile;
    private readonly List<JsonElement> _telemetry = [];

    public CloudServerStub(int activatedUsers = 0, string discordUrl = "", string? updateVersion = null,
        string updateTitle = "", IReadOnlyList<string>? updateChanges = null, byte[]? updateFile = null)
    {
        (_activatedUsers, _discordUrl, _updateVersion, _updateTitle) = (activatedUsers, discordUrl, updateVersion, updateTitle);
        _updateChanges = updateChanges ?? [];
        _updateFile = updateFile ?? [];
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public IReadOnlyList<JsonElement> Telemetry { get { lock (_telemetry) return [.. _telemetry]; } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { await HandleAsync(context); }
            catch (JsonException) { await ReplyAsync(context, 400, new { ok = false, errorCode = "bad_request", message = "Malformed JSON." }); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
        JsonElement body = default;
        if (request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
        }
        switch (route)
        {
            case "POST /api/v1/license/activate":
                await ReplyAsync(context, 404, new { ok = false, errorCode = "invalid_key", message = "Key not found." });
                break;
            case "POST /api/v1/license/status":
                await ReplyAsync(context, 404, new { ok = false, status = "not_found", errorCode = "license_not_found", message = "No such licence." });
                break;
            case "POST /api/v1/license/trial":
                await ReplyAsync(context, 403, new { ok = false, errorCode = "trial_unavailable", message = "No trial is offered." });
                break;
            case "GET /public/v1/overview":
                await ReplyAsync(context, 200, new { activatedUsers = _activatedUsers, discordUrl = _discordUrl, updatedAt = DateTimeOffset.UtcNow });
                break;
            case "GET /api/v1/updates/latest" when _updateVersion is not null:
                await ReplyAsync(context, 200, new
                {
                    version = _updateVersion, title = _updateTitle, changes = _updateChanges, url = "/api/v1/updates/file",
                    sizeBytes = _updateFile.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(_updateFile)),
                });
                break;
            case "GET /api/v1/updates/file" when _updateVersion is not null:
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = _updateFile.LongLength;
                await context.Response.OutputStream.WriteAsync(_updateFile);
                context.Response.Close();
                break;
            case "POST /api/v1/proof/telemetry":
                lock (_telemetry) _telemetry.Add(body);
                await ReplyAsync(context, 200, new { ok = true });
                break;
            default:
                context.Response.StatusCode = 404;
                context.Response.Close();
                break;
        }
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
