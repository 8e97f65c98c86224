using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Internet quality test against a speed test server (GET /__down?bytes=N, POST /__up; https on
/// port 443, plain http on any other): idle latency, download and upload throughput, and the
/// latency while each transfer runs. Latency is the TCP handshake time to the server, which waits
/// in the same queue as the transfer on a congested link, just as game packets do.
/// </summary>
public sealed class InternetTestService(LogService log)
{
    private const int Streams = 4;
    private const long DownloadBytes = 25_000_000;
    private const long UploadBytes = 10_000_000;

    public IReadOnlyList<InternetTestTarget> Targets { get; } = [new("cloudflare", "Cloudflare", "speed.cloudflare.com", 443)];

    /// <summary>Length of each loaded phase; the idle phase takes half of it.</summary>
    public TimeSpan PhaseDuration { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Five handshakes: how many answered, how many were sent, and their median time.</summary>
    public async Task<(int Answered, int Sent, double MedianMs)> RankTargetAsync(InternetTestTarget target, CancellationToken cancellationToken = default)
    {
        var endpoint = await ResolveAsync(target, cancellationToken);
        var samples = new List<double>();
        for (var i = 0; endpoint is not null && i < 5; i++)
            if ((await ConnectAsync(endpoint, cancellationToken)).Ms is { } ms) samples.Add(ms);
        return (samples.Count, 5, samples.Count > 0 ? samples.Order().ElementAt(samples.Count / 2) : 0);
    }

    public async Task<double?> ProbeOnceAsync(InternetTestTarget target, CancellationToken cancellationToken = default)
    {
        var endpoint = await ResolveAsync(target, cancellationToken);
        return endpoint is null ? null : (await ConnectAsync(endpoint, cancellationToken)).Ms;
    }

    public async Task<InternetTestResult> RunAsync(InternetTestTarget target, InternetTestProgress progress, Action<double>? onSample, CancellationToken cancellationToken = default)
    {
        progress.Phase = InternetTestPhase.Preparing;
        progress.PhaseText = Lang.T("Подключаемся к серверу…", "Connecting to the server…");
        progress.Percent = 0;
        var endpoint = await ResolveAsync(target, cancellationToken)
            ?? throw new InvalidOperationException(Lang.T($"Адрес {target.Host} не разрешается.", $"{target.Host} does not resolve."));
        using var http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = Streams })
        {
            BaseAddress = new Uri($"{(target.Port == 443 ? "https" : "http")}://{target.Host}:{target.Port}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };

        progress.Phase = InternetTestPhase.Unloaded;
        progress.PhaseText = Lang.T("Задержка без нагрузки", "Idle latency");
        var unloaded = await MeasureLatencyAsync("unloaded", Lang.T("Без нагрузки", "Idle"), endpoint, PhaseDuration / 2, TimeSpan.FromMilliseconds(150), progress,
            fraction => progress.Percent = 20 * fraction, cancellationToken);
        if (unloaded.Received == 0)
            throw new InvalidOperationException(Lang.T($"Сервер {target.Name} не отвечает.", $"The {target.Name} server does not answer."));

        progress.Phase = InternetTestPhase.Download;
        progress.PhaseText = Lang.T("Приём и задержка под нагрузкой", "Download and latency under load");
        var (download, downMbps) = await LoadedPhaseAsync("download", Lang.T("Приём", "Download"), endpoint, progress, 20, 60, onSample,
            mbps => progress.DownloadMbps = mbps, async (count, token) =>
            {
                using var response = await http.GetAsync($"__down?bytes={DownloadBytes}", HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(token);
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, token)) > 0) count(read);
            }, cancellationToken);

        progress.Phase = InternetTestPhase.Upload;
        progress.PhaseText = Lang.T("Отдача и задержка под нагрузкой", "Upload and latency under load");
        var (upload, upMbps) = await LoadedPhaseAsync("upload", Lang.T("Отдача", "Upload"), endpoint, progress, 60, 100, onSample,
            mbps => progress.UploadMbps = mbps, async (count, token) =>
            {
                using var response = await http.PostAsync("__up", new CountingContent(UploadBytes, count), token);
                response.EnsureSuccessStatusCode();
            }, cancellationToken);

        var result = Grade(target, unloaded, download, upload, downMbps, upMbps);
        progress.Phase = InternetTestPhase.Finished;
        progress.PhaseText = Lang.T("Тест завершён", "Test finished");
        progress.Percent = 100;
        log.Success(Lang.T("Интернет-тест завершён", "Internet test finished"),
            $"{target.Name}: ↓{downMbps:0.0} ↑{upMbps:0.0} Mbps; idle {unloaded.MedianMs:0} ms; bloat +{result.DownloadBloatMs:0}/+{result.UploadBloatMs:0} ms");
        return result;
    }

    /// <summary>
    /// Runs the transfer on four streams for the phase while latency is probed. The rate counts
    /// only bytes after the first quarter of the phase, so TCP slow start does not drag it down.
    /// </summary>
    private async Task<(LatencyPhaseStats Stats, double Mbps)> LoadedPhaseAsync(string id, string title, IPEndPoint endpoint, InternetTestProgress progress,
        double from, double to, Action<double>? onSample, Action<double> report, Func<Action<int>, CancellationToken, Task> transfer, CancellationToken cancellationToken)
    {
        long bytes = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var workers = Enumerable.Range(0, Streams).Select(_ => Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested) await transfer(count => Interlocked.Add(ref bytes, count), stop.Token);
            }
            catch (Exception ex) when (stop.IsCancellationRequested && ex is OperationCanceledException or IOException or HttpRequestException) { }
            catch (Exception ex) when (ex is IOException or HttpRequestException) { log.Warning(Lang.T("Поток интернет-теста прерван", "An internet test stream broke off"), ex.Message); }
        })).ToArray();
        var latency = MeasureLatencyAsync(id, title, endpoint, PhaseDuration, TimeSpan.FromMilliseconds(200), progress, null, cancellationToken);

        var watch = Stopwatch.StartNew();
        long last = 0, warmBytes = 0;
        TimeSpan lastTick = TimeSpan.Zero, warmTime = TimeSpan.Zero;
        var mbps = 0.0;
        try
        {
            while (watch.Elapsed < PhaseDuration)
            {
                await Task.Delay(250, cancellationToken);
                var now = Interlocked.Read(ref bytes);
                var elapsed = watch.Elapsed;
                var bitsPerSecond = (now - last) * 8 / Math.Max(0.001, (elapsed - lastTick).TotalSeconds);
                (last, lastTick) = (now, elapsed);
                onSample?.Invoke(bitsPerSecond);
                if (warmTime == TimeSpan.Zero && elapsed >= PhaseDuration / 4) (warmBytes, warmTime) = (now, elapsed);
                mbps = warmTime > TimeSpan.Zero && elapsed - warmTime > TimeSpan.FromMilliseconds(200)
                    ? (now - warmBytes) * 8 / (elapsed - warmTime).TotalSeconds / 1e6
                    : now * 8 / elapsed.TotalSeconds / 1e6;
                report(mbps);
                progress.Percent = from + (to - from) * Math.Min(1, elapsed / PhaseDuration);
            }
        }
        finally
        {
            stop.Cancel();
            await Task.WhenAll(workers);
        }
        return (await latency, mbps);
    }

    /// <summary>
    /// Starts a handshake every <paramref name="interval"/> without waiting for the last one, so a
    /// slow reply cannot hold back the next probe; replies that finish before an earlier probe
    /// count as out of order. A refused handshake is the server turning probes away, not loss.
    /// </summary>
    private static async Task<LatencyPhaseStats> MeasureLatencyAsync(string id, string title, IPEndPoint endpoint, TimeSpan duration, TimeSpan interval,
        InternetTestProgress progress, Action<double>? onProgress, CancellationToken cancellationToken)
    {
        var order = new List<int>();
        async Task<(double? Ms, bool Refused)> Probe(int index)
        {
            var result = await ConnectAsync(endpoint, cancellationToken);
            lock (order) order.Add(index);
            if (result.Ms is { } ms) progress.CurrentMs = ms;
            return result;
        }
        var probes = new List<Task<(double? Ms, bool Refused)>>();
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < duration)
        {
            probes.Add(Probe(probes.Count));
            onProgress?.Invoke(Math.Min(1, watch.Elapsed / duration));
            await Task.Delay(interval, cancellationToken);
        }
        var results = await Task.WhenAll(probes);
        var replies = results.Where(item => item.Ms.HasValue).Select(item => item.Ms!.Value).ToArray();
        var sorted = replies.Order().ToArray();
        var refused = results.Count(item => item.Refused);
        var maxSeen = -1;
        var outOfOrder = 0;
        foreach (var index in order)
            if (index < maxSeen) outOfOrder++;
            else maxSeen = index;
        return new LatencyPhaseStats
        {
            PhaseId = id, Title = title, Sent = results.Length, Received = replies.Length,
            AverageMs = replies.Length > 0 ? replies.Average() : 0,
            MedianMs = sorted.Length > 0 ? sorted[sorted.Length / 2] : 0,
            MinMs = sorted.Length > 0 ? sorted[0] : 0,
            MaxMs = sorted.Length > 0 ? sorted[^1] : 0,
            JitterMs = replies.Length > 1 ? replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0,
            OutOfOrder = outOfOrder, Samples = replies,
            ThrottleBaselinePercent = results.Length > 0 ? refused * 100.0 / results.Length : 0,
            SuspectedThrottling = refused > 0 && refused == results.Length - replies.Length,
        };
    }

    private static InternetTestResult Grade(InternetTestTarget target, LatencyPhaseStats unloaded, LatencyPhaseStats download, LatencyPhaseStats upload, double downMbps, double upMbps)
    {
        var result = new InternetTestResult
        {
            Target = target, Unloaded = unloaded, Download = download, Upload = upload, DownloadMbps = downMbps, UploadMbps = upMbps,
            Overall = ConnectionGrade.Poor, OverallSummary = "", Verdicts = [],
        };
        var bloat = Math.Max(result.DownloadBloatMs, result.UploadBloatMs);
        var loss = new[] { unloaded, download, upload }.Max(item => item.EffectiveLossPercent);
        static ConnectionGrade By(double value, double excellent, double good, double fair) =>
            value <= excellent ? ConnectionGrade.Excellent : value <= good ? ConnectionGrade.Good : value <= fair ? ConnectionGrade.Fair : ConnectionGrade.Poor;
        var idleGrade = (ConnectionGrade)Math.Max((int)By(unloaded.MedianMs, 20, 40, 80), (int)By(unloaded.JitterMs, 3, 8, 20));
        var speedGrade = downMbps >= 100 && upMbps >= 20 ? ConnectionGrade.Excellent
            : downMbps >= 25 && upMbps >= 5 ? ConnectionGrade.Good
            : downMbps >= 8 && upMbps >= 2 ? ConnectionGrade.Fair : ConnectionGrade.Poor;
        GradedVerdict[] verdicts =
        [
            new(Lang.T("Задержка без нагрузки", "Idle latency"), idleGrade,
                Lang.T($"Медиана {unloaded.MedianMs:0} мс, скачки {unloaded.JitterMs:0.0} мс.", $"Median {unloaded.MedianMs:0} ms, jitter {unloaded.JitterMs:0.0} ms."),
                idleGrade <= ConnectionGrade.Good ? [] : [Lang.T("Выберите ближний сервер теста и игры.", "Pick a nearer test and game server."), Lang.T("Скачки часто даёт Wi-Fi: кабель их убирает.", "Jitter often comes from Wi-Fi: a cable removes it.")]),
            new(Lang.T("Задержка под нагрузкой", "Latency under load"), By(bloat, 5, 30, 100),
                Lang.T($"Под нагрузкой задержка растёт на {bloat:0} мс (приём +{result.DownloadBloatMs:0}, отдача +{result.UploadBloatMs:0}).", $"Under load latency grows by {bloat:0} ms (download +{result.DownloadBloatMs:0}, upload +{result.UploadBloatMs:0})."),
                bloat <= 30 ? [] : [Lang.T("Включите на роутере SQM / Smart Queue (fq_codel, cake).", "Turn on SQM / Smart Queue (fq_codel, cake) on the router."), Lang.T("Или ограничьте скорость на роутере до ~90% тарифа.", "Or cap the router's rate at about 90% of the plan."), Lang.T("Не качайте и не заливайте во время игры.", "Do not download or upload while playing.")]),
            new(Lang.T("Потери", "Loss"), By(loss, 0, 0.5, 2),
                Lang.T($"Без ответа осталось {loss:0.#}% проб.", $"{loss:0.#}% of the probes got no answer."),
                loss <= 0.5 ? [] : [Lang.T("Пройдите маршрут: он покажет узел, где начинаются потери.", "Trace the route: it shows the hop where the loss starts.")]),
            new(Lang.T("Скорость", "Speed"), speedGrade,
                Lang.T($"Приём {downMbps:0.0} Мбит/с, отдача {upMbps:0.0} Мбит/с.", $"Download {downMbps:0.0} Mbps, upload {upMbps:0.0} Mbps."),
                speedGrade <= ConnectionGrade.Fair ? [] : [Lang.T("Для игры хватает и этого, но стрим и загрузки будут мешать ей.", "That is enough to play, but streaming and downloads will get in its way.")]),
        ];
        // Speed alone never fails a connection for play: at worst it makes it fair.
        var overall = (ConnectionGrade)Math.Max(verdicts.Take(3).Max(item => (int)item.Grade), speedGrade == ConnectionGrade.Poor ? (int)ConnectionGrade.Fair : 0);
        var worst = verdicts.Take(3).MaxBy(item => item.Grade)!;
        return new InternetTestResult
        {
            Target = target, Unloaded = unloaded, Download = download, Upload = upload, DownloadMbps = downMbps, UploadMbps = upMbps,
            Overall = overall, Verdicts = verdicts,
            OverallSummary = overall == ConnectionGrade.Excellent
                ? Lang.T("Связь подходит для соревновательной игры: задержка низкая и держится под нагрузкой.", "The connection suits competitive play: latency is low and holds under load.")
                : worst.Grade == ConnectionGrade.Excellent ? verdicts[3].Summary
                : Lang.T($"Больше всего мешает: {worst.Title.ToLowerInvariant()}. ", $"What hurts most: {worst.Title.ToLowerInvariant()}. ") + worst.Summary,
        };
    }

    /// <summary>The server's IPv4 address if it has one, else any; null when the name does not resolve.</summary>
    private static async Task<IPEndPoint?> ResolveAsync(InternetTestTarget target, CancellationToken cancellationToken)
    {
        try
        {
            var addresses = IPAddress.TryParse(target.Host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(target.Host, cancellationToken);
            var address = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            return address is null ? null : new IPEndPoint(address, target.Port);
        }
        catch (SocketException) { return null; }
    }

    /// <summary>One TCP handshake, up to 2 s: its time, or null and whether the server refused it.</summary>
    private static async Task<(double? Ms, bool Refused)> ConnectAsync(IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeSpan.FromSeconds(2));
        using var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        var started = Stopwatch.GetTimestamp();
        try
        {
            await socket.ConnectAsync(endpoint, limit.Token);
            return (Stopwatch.GetElapsedTime(started).TotalMilliseconds, false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return (null, false); }
        catch (SocketException ex) { return (null, ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset); }
    }

    /// <summary>An upload body of random bytes (so nothing on the way can compress it) that counts what it writes.</summary>
    private sealed class CountingContent(long length, Action<int> counted) : HttpContent
    {
        private static readonly byte[] Block = RandomNumberGenerator.GetBytes(64 * 1024);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            for (long sent = 0; sent < length;)
            {
                var size = (int)Math.Min(Block.Length, length - sent);
                await stream.WriteAsync(Block.AsMemory(0, size), cancellationToken);
                sent += size;
                counted(size);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long result)
        {
            result = length;
            return true;
        }
    }
}
