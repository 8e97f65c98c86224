// Stand-in for a public speed test server, for tests only: serves GET /__down?bytes=N (N bytes)
// and POST /__up (reads and discards the body) on http://127.0.0.1:<free port>/, and counts the
// bytes it sent and received so a test can check the rates the client computed.
using System.Net;
using System.Net.Sockets;

namespace AlveRex.Stubs;

public sealed class SpeedTestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private long _sent;
    private long _received;

    public SpeedTestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }
    public long BytesSent => Interlocked.Read(ref _sent);
    public long BytesReceived => Interlocked.Read(ref _received);

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            if (context.Request.Url!.AbsolutePath == "/__down" && long.TryParse(context.Request.QueryString["bytes"], out var length))
            {
                context.Response.ContentLength64 = length;
                for (long sent = 0; sent < length;)
                {
                    var size = (int)Math.Min(buffer.Length, length - sent);
                    await context.Response.OutputStream.WriteAsync(buffer.AsMemory(0, size));
                    sent += size;
                    Interlocked.Add(ref _sent, size);
                }
            }
            else if (context.Request.Url.AbsolutePath == "/__up" && context.Request.HttpMethod == "POST")
            {
                int read;
                while ((read = await context.Request.InputStream.ReadAsync(buffer)) > 0) Interlocked.Add(ref _received, read);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
    }
}
