namespace AlveRex.Models
{
    /// <summary>Описывает активный VPN-адаптер и его производные метрики.</summary>
    public sealed class VpnConnectionSnapshot
    {
        /// <summary>True, когда VPN адаптер успешно обнаружен в системе.</summary>
        public bool Detected { get; init; }

        /// <summary>Имя VPN-адаптера (например, Wintun, NordLynx, OpenVPN).</summary>
        public string AdapterName { get; init; } = "VPN не обнаружен";

        /// <summary>Полное описание устройства.</summary>
        public string Description { get; init; } = "";

        /// <summary>Обнаруженный протокол VPN.</summary>
        public string ProtocolHint { get; init; } = "—";

        /// <summary>Назначенный адрес в сети VPN.</summary>
        public string IpAddress { get; init; } = "—";

        /// <summary>Текущий IPv4 MTU туннеля (байт).</summary>
        public int Ipv4Mtu { get; init; }

        /// <summary>Транспортная статистика сетевого адаптера VPN.</summary>
        public AdapterTrafficSnapshot Traffic { get; init; } = new();

        // ── UI-конвертеры ────────────────────────────────
        public string Badge => Detected ? "VPN ACTIVE" : "NO VPN";

        public string AccentHex => Detected ? "#C893FF" : "#7D809A";

        /// <summary>
        /// An MTU of zero or below is treated as not detected.
        /// </summary>
        public string MtuText => Ipv4Mtu <= 0
            ? "не определено"
            : $"{Ipv4Mtu} bytes";

        /// <summary>
        /// Traffic is shown only when Detected is true. Otherwise the default empty snapshot would
        /// read as zero drops, so a dash is shown instead.
        /// </summary>
        public string TrafficText => Detected
            ? Traffic.DropText
            : "—";

        /// <summary>
        /// The hint is matched by case-insensitive substring, and OpenVPN is tested first. A hint
        /// containing both names therefore gets the OpenVPN advice.
        /// </summary>
        public string ProtocolAdvice => Detected
            ? ProtocolHint.Contains("OpenVPN", System.StringComparison.OrdinalIgnoreCase)
                ? "Если VPN-клиент позволяет, для игры сначала тестируйте UDP-транспорт; TCP-туннель чувствительнее к потерям и повторным передачам."
                : ProtocolHint.Contains("WireGuard", System.StringComparison.OrdinalIgnoreCase)
                    ? "WireGuard/Wintun обнаружен. Основной резерв обычно в выборе сервера VPN, MTU и качестве игрового маршрута."
                    : "Сравните несколько VPN-серверов и выберите тот, где меньше скачков и потерь, а не только ниже средний пинг."
            : "VPN не используется; измерения идут по обычному интернет-маршруту.";
    }
}
