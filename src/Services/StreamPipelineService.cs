using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Связывает кадры игры со счётчиками OBS и выдаёт одно узкое место в конвейере эфира. Пока OBS
/// отвечает, потери считаются по скользящему окну счётчиков. Если OBS не отвечает, берётся итог
/// последнего эфира из журнала OBS. Если нет и журнала, диагноз строится только по кадрам игры.
/// </summary>
public sealed class StreamPipelineService
{
    private ObsInsightService _obs;

    public StreamPipelineService(ObsInsightService obs) => _obs = obs;

    public ObsInsightService Obs => _obs;

    private readonly List<(DateTime At, ObsPipelineCounters Counters)> _history = [];

    /// <summary>Строит отчёт по кадрам игры и живым счётчикам OBS, а без них — по журналу последнего эфира.</summary>
    public async Task<StreamPipelineReport> SampleAsync(IReadOnlyList<double>? gameFrameTimesMs, CancellationToken cancellationToken = default)
    {
        var game = StreamPipelineRules.FromFrames(gameFrameTimesMs ?? []);
        var counters = await _obs.ReadAsync(cancellationToken);
        if (counters is not null)
        {
            var now = DateTime.UtcNow;
            _history.Add((now, counters));
            // Trimming runs after the new snapshot is added, so the history is never empty here
            // and the first entry is a valid baseline.
            _history.RemoveRange(0, DropCount([.. _history.Select(item => item.At)], now));

            var earliest = _history[0];
            var delta = ObsPipelineDelta.Between(earliest.Counters, counters);
            var span = (now - earliest.At).TotalSeconds;
            // With a single snapshot the baseline is the current reading itself, so the span is
            // zero and no loss figures exist yet.
            if (span < 1)
                return new StreamPipelineReport(
                    false, StreamPipelineSource.Live, null,
                    Lang.T("Собираем показатели эфира", "Collecting the stream readings"), "", "",
                    Lang.T(
                        "OBS отвечает. Потери считаются по окну в тридцать секунд — первые выводы появятся через несколько секунд.",
                        "OBS is responding. Losses are counted over a thirty-second window — the first conclusions appear in a few seconds."),
                    StreamPipelineRules.Stages(delta, game));

            var context = Lang.T($"Живой опрос OBS, окно {span:0} с", $"Live OBS polling, {span:0}s window");
            return StreamPipelineRules.Diagnose(delta, game, StreamPipelineSource.Live, context);
        }

        // A gap in OBS answers discards the window, so counters from before the gap are never
        // compared with readings after it.
        _history.Clear();
        if (_obs.ReadLastBroadcast() is { } broadcast)
        {
            var context = Lang.T(
                $"Журнал OBS: эфир от {broadcast.At:dd.MM HH:mm}, итог целиком",
                $"OBS log: broadcast of {broadcast.At:dd.MM HH:mm}, whole-run totals");
            // Log totals cover the whole broadcast rather than a window, so the report is marked
            // as coming from the log.
            return StreamPipelineRules.Diagnose(ObsPipelineDelta.Whole(broadcast.Counters), game, StreamPipelineSource.Log, context) with
            {
                Hint = _obs.LinkText,
            };
        }

        // Without OBS readings the diagnosis rests on an empty delta; the hint to link OBS is
        // added only when game frames were measured, since otherwise it is already the context
        // text.
        var report = StreamPipelineRules.Diagnose(ObsPipelineDelta.Empty, game, StreamPipelineSource.Live,
            game.Measured ? Lang.T("Только кадры игры: OBS показателей не даёт", "Game frames only: OBS gives no readings") : _obs.LinkText);
        return game.Measured ? report with { Hint = _obs.LinkText } : report;
    }

    /// <summary>Сбрасывает историю счётчиков и отключается от OBS.</summary>
    public void Reset()
    {
        _history.Clear();
        _obs.Disconnect();
    }

    /// <summary>Число снимков с краю истории, выходящих за пределы окна; последние два остаются, чтобы разность существовала.</summary>
    internal static int DropCount(IReadOnlyList<DateTime> stamps, DateTime nowUtc)
    {
        var count = 0;
        // Trims from the oldest end while more than two snapshots remain and the oldest is past
        // the window. Example: stamps 60, 45, 31, 20, 10, 0 seconds ago drop three, leaving 20 s
        // as the baseline. After a long pause, two snapshots always survive, so the baseline can
        // be far older than thirty seconds.
        while (stamps.Count - count > 2 && (nowUtc - stamps[count]).TotalSeconds > WindowSeconds)
            count++;
        return count;
    }

    // Окно скользящего опроса: секунды, за которые сворачивается разность счётчиков.
    internal const double WindowSeconds = 30;

    /// <summary>Проверяет окно истории счётчиков; пустой результат означает, что сбоев нет.</summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();
        // Fixed clock so the window checks give the same result on every run.
        var now = new DateTime(2026, 9, 12, 12, 0, 0, DateTimeKind.Utc);

        void Check(bool condition, string message)
        {
            if (!condition) failures.Add(message);
        }

        DateTime Ago(double seconds) => now.AddSeconds(-seconds);

        Check(DropCount(new[] { Ago(60), Ago(45), Ago(31), Ago(20), Ago(10), now }, now) == 3,
            "Snapshots older than the window must be dropped, and the newest one inside it kept as the baseline");
        Check(DropCount(new[] { Ago(3), now }, now) == 0, "A fresh pair must stay whole");
        Check(DropCount([now], now) == 0, "A single snapshot must not be dropped");
        Check(DropCount(new[] { Ago(600), Ago(590), now }, now) == 1, "Even a long pause must leave a pair to compare");
        Check(DropCount(Array.Empty<DateTime>(), now) == 0, "An empty history must not be trimmed");

        return failures;
    }
}
