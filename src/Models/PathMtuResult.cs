/*
 * Holds the outcome of a path MTU test and derives its status text and colour. A change is
 * suggested only when the measurement is reliable and the tunnel MTU is larger than the
 * recommended size.
 */
namespace AlveRex.Models
{
    /// <summary>Результат теста MTU маршрута к игровому серверу через VPN-интерфейс.</summary>
    public sealed class PathMtuResult
    {
        public bool Completed { get; init; }
        public bool Reliable { get; init; }
        public int? PathMtuBytes { get; init; }
        public int? RecommendedMtuBytes { get; init; }
        public int? CurrentVpnMtuBytes { get; init; }
        public string Target { get; init; } = "";
        public string Error { get; init; } = "";

        public string PathMtuText => PathMtuBytes.HasValue ? $"{PathMtuBytes} bytes" : "—";
        public string RecommendedText => RecommendedMtuBytes.HasValue ? $"{RecommendedMtuBytes} bytes" : "—";
        /// <summary>
        /// The path, recommended and current sizes must all be known. For example, a VPN MTU of
        /// 1420 against a recommended 1380 suggests a change, while equal values do not.
        /// </summary>
        public bool SuggestChange => Reliable
            && PathMtuBytes.HasValue
            && RecommendedMtuBytes.HasValue
            && CurrentVpnMtuBytes.HasValue
            && CurrentVpnMtuBytes.Value > RecommendedMtuBytes.Value;
        public string AccentHex
        {
            get
            {
                // The checks run in order, so an incomplete test stays grey whatever else is set.
                // A completed but unreliable test can never suggest a change and turns blue.
                if (!Completed) return "#7D809A";
                if (SuggestChange) return "#FFD166";
                return Reliable ? "#53F2C2" : "#61D9FF";
            }
        }
        public string StatusText
        {
            get
            {
                if (!Completed) return "MTU-тест не выполнен";
                if (!Reliable) return "MTU определить надёжно не удалось";
                return SuggestChange
                    ? $"Возможна фрагментация: VPN MTU {CurrentVpnMtuBytes} > безопасных {RecommendedMtuBytes}"
                    : "Явного MTU-конфликта не обнаружено";
            }
        }
    }
}
