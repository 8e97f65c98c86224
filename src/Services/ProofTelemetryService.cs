using System.Text.Json;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Anonymous Proof Engine results: builds the payload of a comparable pair, shows it as the exact
/// JSON that is sent, and sends it through the cloud bridge. Results wait in
/// AppPaths.ProofTelemetryQueueFile until the server takes them. Whether to send at all is the
/// caller's consent rule.
/// </summary>
public sealed class ProofTelemetryService(LogService log, MelbeVelCloudBridge cloud)
{
    private const int MaxQueued = 50;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _generation;
    private bool _queueReadFailed;

    /// <summary>
    /// The payload names the game by its catalogue id and the PC by its CPU and GPU models; the
    /// actions are the ones Smart Core evaluated on this pair, or else the plan's included actions.
    /// </summary>
    public ProofTelemetryPayload BuildPayload(ProofComparison comparison, HardwareProfile hardware, GameProcessCandidate? game,
        BoostPlan plan, SmartCoreVerdict verdict, IReadOnlyList<string> evaluatedActions, bool automaticCycle = false) => new()
    {
        CreatedUtc = DateTimeOffset.UtcNow,
        AutomaticCycle = automaticCycle,
        GameId = game?.GameId ?? "",
        CpuName = hardware.CpuName,
        GpuName = hardware.GpuName,
        MethodologyVersion = comparison.After?.Methodology.Version ?? 0,
        DurationSeconds = comparison.After?.Methodology.DurationSeconds ?? 0,
        Verdict = comparison.Verdict,
        Deltas = comparison.Deltas,
        ActionIds = evaluatedActions.Count > 0 ? evaluatedActions : plan.Included.Select(item => item.Id).ToArray()
    };

    public string Preview(ProofTelemetryPayload? payload) => payload is null
        ? Lang.T("Пока нечего отправлять: нужна сравнимая пара замеров «До» и «После».", "Nothing to send yet: a comparable pair of Before and After runs is needed.")
        : JsonSerializer.Serialize(payload, Options);

    public async Task<ProofTelemetrySubmitResult> QueueAndSubmitAsync(ProofTelemetryPayload payload, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var queue = ReadQueue().Where(item => item.SubmissionId != payload.SubmissionId).Append(payload).TakeLast(MaxQueued).ToList();
            // A queue file that could not be read is not replaced by this one result.
            if (_queueReadFailed) return new ProofTelemetrySubmitResult(false, Lang.T("Очередь Proof Engine не прочитана", "The Proof Engine queue could not be read"));
            WriteQueue(queue);
        }
        finally { _gate.Release(); }
        return await FlushPendingAsync(cancellationToken) ?? new ProofTelemetrySubmitResult(true, "", payload.SubmissionId);
    }

    /// <summary>Sends the queue oldest first and stops at the first refusal; null when nothing waits.</summary>
    public async Task<ProofTelemetrySubmitResult?> FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var queue = ReadQueue();
            if (queue.Count == 0) return null;
            var sent = 0;
            // Consent withdrawn during the send (ClearPendingQueue) stops it and keeps the queue empty.
            var generation = Volatile.Read(ref _generation);
            try
            {
                for (; sent < queue.Count && generation == Volatile.Read(ref _generation); sent++) await cloud.SubmitProofTelemetryAsync(queue[sent], cancellationToken);
            }
            catch (Exception ex)
            {
                if (generation == Volatile.Read(ref _generation)) WriteQueue(queue.Skip(sent).ToList());
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
                log.Warning(Lang.T("Результаты Proof Engine не отправлены", "Proof Engine results were not sent"), ex.Message);
                return new ProofTelemetrySubmitResult(false, Lang.T(
                    $"Отправка не удалась, в очереди ждут {queue.Count - sent}: {ex.Message}",
                    $"Sending failed, {queue.Count - sent} waiting in the queue: {ex.Message}"));
            }
            WriteQueue([]);
            return new ProofTelemetrySubmitResult(true, Lang.T($"Отправлено анонимных результатов: {sent}.", $"Anonymous results sent: {sent}."), queue[^1].SubmissionId);
        }
        finally { _gate.Release(); }
    }

    public void ClearPendingQueue()
    {
        Interlocked.Increment(ref _generation);
        try { File.Delete(AppPaths.ProofTelemetryQueueFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning(Lang.T("Очередь Proof Engine не удалось очистить", "The Proof Engine queue could not be cleared"), ex.Message);
        }
    }

    private List<ProofTelemetryPayload> ReadQueue()
    {
        _queueReadFailed = false;
        try
        {
            return File.Exists(AppPaths.ProofTelemetryQueueFile)
                ? JsonSerializer.Deserialize<List<ProofTelemetryPayload>>(File.ReadAllText(AppPaths.ProofTelemetryQueueFile), Options) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Warning(Lang.T("Очередь Proof Engine не прочитана", "The Proof Engine queue could not be read"), ex.Message);
            _queueReadFailed = true;
            return [];
        }
    }

    private void WriteQueue(List<ProofTelemetryPayload> queue)
    {
        Directory.CreateDirectory(AppPaths.Proof);
        if (queue.Count == 0) File.Delete(AppPaths.ProofTelemetryQueueFile);
        else File.WriteAllText(AppPaths.ProofTelemetryQueueFile, JsonSerializer.Serialize(queue, Options));
    }
}
