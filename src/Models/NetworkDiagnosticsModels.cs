/*
 * Plain data models for network diagnostics: region definitions, ping statistics, live latency
 * snapshots, ranked region results and adapter tuning state. The classes hold init-only values,
 * and their computed text properties turn missing numbers into a dash and pick accent colors as
 * hex strings. FortniteRegionResult forwards its display properties to its region definition and
 * PingStatistics, so its text mirrors those two objects.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record FortniteRegionDefinition(
    string Id,
    string DisplayName,
    string ShortName,
    string Host);

/// <summary>
/// Summary of one ping run to a target; its null timing fields show as a dash in the matching text
/// properties.
/// </summary>
public sealed class PingStatistics
{
    public string Target { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public int Sent { get; init; }

    public int Received { get; init; }

    public double? MinimumMs { get; init; }

    public double? AverageMs { get; init; }

    public double? Percentile95Ms { get; init; }

    public double? MaximumMs { get; init; }

    public double? JitterMs { get; init; }

    public double PacketLossPercent { get; init; }

    public string Grade { get; init; } = "Не проверено";

    public string AccentHex { get; init; } = "#7D809A";

    public string Error { get; init; } = "";

    public bool HasReplies => Received > 0 && AverageMs.HasValue;

    public string AverageText => AverageMs is { } value ? $"{value:0.#} мс" : "—";

    public string MinimumText => MinimumMs is { } value ? $"{value:0.#} мс" : "—";

    public string P95Text => Percentile95Ms is { } value ? $"{value:0.#} мс" : "—";

    public string MaximumText => MaximumMs is { } value ? $"{value:0.#} мс" : "—";

    public string JitterText => JitterMs is { } value ? $"{value:0.#} мс" : "—";

    /// <summary>
    /// Loss and sample text key off Sent, not Received, so a run with zero replies still shows its
    /// loss and a 0/N count; only Sent = 0 gives the not-run text.
    /// </summary>
    public string LossText => Sent > 0 ? $"{PacketLossPercent:0.#}%" : "—";

    public string SampleText => Sent > 0 ? $"{Received}/{Sent} ответов" : "тест не запускался";

    /// <summary>
    /// Builds a placeholder with only target and name, so every numeric text shows a dash and
    /// SampleText reports the test as not run.
    /// </summary>
    public static PingStatistics NotRun(string target, string displayName) => new()
    {
        Target = target,
        DisplayName = displayName,
    };
}

/// <summary>
/// One live latency reading; Available depends only on CurrentMs, so when CurrentMs is null the
/// detail texts drop every other statistic.
/// </summary>
public sealed class RealtimeLatencySnapshot
{
    public string Target { get; init; } = "";

    public string Transport { get; init; } = "";

    public int TargetPort { get; init; }

    public bool IsGameEndpoint { get; init; }

    public bool IsGameReportedMetric { get; init; }

    public double? CurrentMs { get; init; }

    public double? AverageMs { get; init; }

    public double? MinimumMs { get; init; }

    public double? Percentile95Ms { get; init; }

    public double? JitterMs { get; init; }

    public double? QueueDelayMs { get; init; }

    public string MeasurementMethod { get; init; } = "";

    public double PacketLossPercent { get; init; }

    public bool LossAvailable { get; init; }

    public int SampleCount { get; init; }

    public int SuccessfulSamples { get; init; }

    public int SpikeCount { get; init; }

    public bool IsFallback { get; init; }

    public DateTime ObservedUtc { get; init; }

    public bool Available => CurrentMs.HasValue;

    /// <summary>
    /// A game-reported metric outranks a game endpoint, which outranks the network fallback;
    /// ConfidenceText and OverlayTitleText use the same priority.
    /// </summary>
    public string SourceLabel => IsGameReportedMetric
        ? "GAME"
        : IsGameEndpoint
            ? "SERVER"
            : "NET";

    public string CurrentText => CurrentMs is { } value ? $"{value:0.#} мс" : "—";

    public string AverageText => AverageMs is { } value ? $"{value:0.#} мс" : "—";

    public string MinimumText => MinimumMs is { } value ? $"{value:0.#} мс" : "—";

    public string P95Text => Percentile95Ms is { } value ? $"{value:0.#} мс" : "—";

    public string JitterText => JitterMs is { } value ? $"{value:0.#} мс" : "—";

    public string QueueDelayText => QueueDelayMs is { } value ? $"+{value:0.#} мс" : "—";

    /// <summary>
    /// Loss shows only when LossAvailable is set and at least one sample exists; otherwise a dash,
    /// even if PacketLossPercent is nonzero.
    /// </summary>
    public string LossText => LossAvailable && SampleCount > 0
        ? $"{PacketLossPercent:0.#}%"
        : "—";

    /// <summary>
    /// The port is appended only when positive, e.g. a target with port 7777 gives target:7777; a
    /// blank target gives the undetermined text.
    /// </summary>
    public string TargetText => !string.IsNullOrWhiteSpace(Target)
        ? TargetPort > 0 ? $"{Target}:{TargetPort}" : Target
        : "цель не определена";

    public string MeasurementText => !string.IsNullOrWhiteSpace(MeasurementMethod)
        ? MeasurementMethod
        : IsGameEndpoint ? "GAME ENDPOINT" : "ICMP";

    public string ConfidenceText => IsGameReportedMetric
        ? Lang.T("высокая точность", "high confidence")
        : IsGameEndpoint
            ? Lang.T("сервер игры", "game server")
            : Lang.T("резервный замер", "fallback probe");

    public string DetailText => Available
        ? $"{SourceLabel} · {MeasurementText} · p95 {P95Text} · {Lang.T("очередь", "queue")} {QueueDelayText} · {Lang.T("скачки", "jitter")} {JitterText} · {Lang.T("потери", "loss")} {LossText}"
        : $"{SourceLabel} · серверный RTT недоступен";

    public string OverlayTitleText => IsGameReportedMetric
        ? "GAME PING"
        : IsGameEndpoint ? "GAME SERVER" : "NETWORK";

    public string OverlayDetailText => Available
        ? $"{MeasurementText} · P95 {P95Text} · Q {QueueDelayText} · LOSS {LossText}"
        : SourceLabel + " · WAITING";

    /// <summary>
    /// The target appears only for game endpoints with a non-blank target, prefixed by Transport,
    /// or by SERVER when Transport is blank.
    /// </summary>
    public string OverlayTargetText => IsGameEndpoint && !string.IsNullOrWhiteSpace(Target)
        ? (string.IsNullOrWhiteSpace(Transport) ? "SERVER" : Transport) + " · " + TargetText
        : IsGameReportedMetric ? "данные игровой сессии" : "резервный сетевой маршрут";

    /// <summary>
    /// Unavailable readings get their own color. Otherwise the worst tier is checked first: loss
    /// over 1% (when available), jitter over 12 ms or current over 90 ms; then current over 55 ms
    /// or jitter over 7 ms; else the good color. E.g. 60 ms with 5 ms jitter lands in the middle
    /// tier, 40 ms with 13 ms jitter in the worst.
    /// </summary>
    public string AccentHex
    {
        get
        {
            if (!Available)
            {
                return "#FFB866";
            }

            return (LossAvailable && PacketLossPercent > 1.0d)
                || (JitterMs ?? 0.0d) > 12.0d
                || (CurrentMs ?? 0.0d) > 90.0d
                    ? "#FF8A72"
                    : (CurrentMs ?? 0.0d) > 55.0d || (JitterMs ?? 0.0d) > 7.0d
                        ? "#FFD166"
                        : "#53F2C2";
        }
    }
}

public sealed class FortniteRegionResult
{
    public required FortniteRegionDefinition Region { get; init; }

    public required PingStatistics Statistics { get; init; }

    public int Rank { get; init; }

    public bool IsBest { get; init; }

    public string DisplayName => Region.DisplayName;

    public string ShortName => Region.ShortName;

    public string Host => Region.Host;

    public string AverageText => Statistics.AverageText;

    public string JitterText => Statistics.JitterText;

    public string LossText => Statistics.LossText;

    public string Grade => Statistics.Grade;

    public string AccentHex => Statistics.AccentHex;

    /// <summary>
    /// IsBest overrides Rank; a Rank of 0 or less shows a dash, while 3 shows #3.
    /// </summary>
    public string RankText => IsBest
        ? "BEST"
        : Rank > 0
            ? $"#{Rank}"
            : "—";
}

/// <summary>
/// Adapter tuning state; when Captured is false, both status texts report undetermined whatever the
/// other fields hold.
/// </summary>
public sealed class NetworkTuningSnapshot
{
    public bool Captured { get; init; }

    public string AdapterName { get; init; } = "";

    public bool RssSupported { get; init; }

    public bool RssEnabled { get; init; }

    public string SelectiveSuspend { get; init; } = "Unsupported";

    public string D0PacketCoalescing { get; init; } = "Unsupported";

    public bool SelectiveSuspendSupported { get; init; }

    public bool D0PacketCoalescingSupported { get; init; }

    public string Error { get; init; } = "";

    /// <summary>
    /// Case-insensitive match on Enabled; any other value, including the Unsupported default,
    /// counts as off.
    /// </summary>
    private static bool IsEnabled(string value) =>
        value.Equals("Enabled", StringComparison.OrdinalIgnoreCase);

    public string RssStatusText => Captured
        ? RssSupported
            ? RssEnabled ? "включён" : "выключен"
            : "не поддерживается"
        : "не определено";

    /// <summary>
    /// Power saving counts as active if either setting is both supported and Enabled; otherwise the
    /// text reports low latency.
    /// </summary>
    public string PowerSavingStatusText => Captured
        ? (SelectiveSuspendSupported && IsEnabled(SelectiveSuspend))
          || (D0PacketCoalescingSupported && IsEnabled(D0PacketCoalescing))
            ? "энергосбережение активно"
            : "низкая задержка"
        : "не определено";
}
