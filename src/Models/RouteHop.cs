/*
 * One traceroute hop with its raw reply counts and timing, turned into display text and an accent
 * colour. A hop with zero replies shows a not-answering label and no loss figure.
 */
using AlveRex.Core;

namespace AlveRex.Models
{
    /// <summary>Узел трассировки ICMP с сырыми метриками и предупреждениями о проблемах (display и zone).</summary>
    public sealed class RouteHop
    {
        public int Number { get; init; }
        public string Address { get; init; } = "";
        public int Sent { get; init; }
        public int Received { get; init; }
        public double? AverageMs { get; init; }
        public double? JitterMs { get; init; }
        public double LossPercent { get; init; }
        public RouteZone Zone { get; init; }
        public bool IsDestination { get; init; }
        public bool LossConfirmed { get; init; }
        public bool IsFirstProblem { get; init; }

        public bool Responded => Received > 0;
        public string NumberText => $"{Number}";
        public string AddressText => Responded
            ? Address
            : Lang.T("узел не отвечает", "hop does not answer");
        public string AverageText => AverageMs is double value ? $"{value:0.#} мс" : "—";
        public string JitterText => JitterMs is double value ? $"{value:0.#} мс" : "—";
        /// <summary>
        /// Zero loss always shows as 0%. Loss not marked as confirmed carries a reply-limit note,
        /// so 40 reads as "40% (reply limit)".
        /// </summary>
        public string LossText => !Responded
            ? "—"
            : LossPercent <= 0 ? "0%" : LossConfirmed ? $"{LossPercent:0.#}%" : Lang.T($"{LossPercent:0.#}% (лимит ответов)", $"{LossPercent:0.#}% (reply limit)");
        /// <summary>
        /// On the destination hop, zones other than home and provider read as server; on any other
        /// hop they read as external route.
        /// </summary>
        public string ZoneText => Zone switch
        {
            RouteZone.Home => Lang.T("домашняя сеть", "home network"),
            RouteZone.Provider => Lang.T("сеть провайдера", "provider network"),
            _ => IsDestination ? Lang.T("сервер", "server") : Lang.T("внешний маршрут", "external route"),
        };
        /// <summary>
        /// Colour priority runs from first problem, to silent hop, to confirmed loss, to jitter
        /// over 10 ms, and then green. A null JitterMs compares false and falls through to green.
        /// </summary>
        public string AccentHex => IsFirstProblem ? "#FF6685"
            : !Responded ? "#6E6890"
            : LossConfirmed && LossPercent > 0 ? "#FF8A72"
            : JitterMs > 10 ? "#FFD166"
            : "#53F2C2";
    }
}
