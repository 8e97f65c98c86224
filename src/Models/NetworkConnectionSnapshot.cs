/*
 * Immutable snapshots of a network adapter: its identity and link state, tuning settings and
 * traffic counters, plus derived display strings and accent colours. The checksum-offload and
 * interrupt-moderation snapshots keep captured settings as raw strings next to Captured, Supported
 * and Error flags. AdapterTrafficSnapshot sums discard and error counters across both directions.
 */
namespace AlveRex.Models
{
    public sealed class NetworkChecksumOffloadSnapshot
    {
        public bool Captured { get; init; }
        public bool Supported { get; init; }
        public string AdapterName { get; init; } = "";
        /// <summary>
        /// Each offload setting reads "Unsupported" until a captured value replaces it.
        /// </summary>
        public string IpIPv4Enabled { get; init; } = "Unsupported";
        public string TcpIPv4Enabled { get; init; } = "Unsupported";
        public string TcpIPv6Enabled { get; init; } = "Unsupported";
        public string UdpIPv4Enabled { get; init; } = "Unsupported";
        public string UdpIPv6Enabled { get; init; } = "Unsupported";
        public string Error { get; init; } = "";
    }

    public sealed class NetworkInterruptModerationSnapshot
    {
        public bool Captured { get; init; }
        public bool Supported { get; init; }
        public string AdapterName { get; init; } = "";
        public string RegistryValue { get; init; } = "";
        public string Error { get; init; } = "";
    }

    public sealed class AdapterTrafficSnapshot
    {
        public long BytesReceived { get; init; }
        public long BytesSent { get; init; }
        public long IncomingPacketsDiscarded { get; init; }
        public long IncomingPacketsWithErrors { get; init; }
        public long OutgoingPacketsDiscarded { get; init; }
        public long OutgoingPacketsWithErrors { get; init; }

        /// <summary>
        /// The totals add incoming and outgoing counts. DropText formats them with group
        /// separators, so 3 incoming and 4 outgoing discards give "discard 7".
        /// </summary>
        public long TotalDiscarded => IncomingPacketsDiscarded + OutgoingPacketsDiscarded;
        public long TotalErrors => IncomingPacketsWithErrors + OutgoingPacketsWithErrors;
        public string DropText => $"discard {TotalDiscarded:N0} · errors {TotalErrors:N0}";
    }

    public sealed class NetworkConnectionSnapshot
    {
        public string AdapterName { get; init; } = "Адаптер не определён";
        public string Description { get; init; } = "";
        public string ConnectionType { get; init; } = "Нет подключения";
        public bool IsWireless { get; init; }
        public bool Connected { get; init; }
        public string IpAddress { get; init; } = "—";
        public string GatewayAddress { get; init; } = "—";
        public string DnsServers { get; init; } = "—";
        public long LinkSpeedBitsPerSecond { get; init; }
        public NetworkTuningSnapshot Tuning { get; init; } = new();
        public AdapterTrafficSnapshot Traffic { get; init; } = new();

        /// <summary>
        /// A speed of one gigabit or more prints in Gbit/s with at most one decimal, so
        /// 2,500,000,000 gives 2.5. A lower speed prints in whole Mbit/s, so 300,000,000 gives 300.
        /// Zero or a negative speed counts as unknown.
        /// </summary>
        public string LinkSpeedText => LinkSpeedBitsPerSecond <= 0
            ? "не определено"
            : LinkSpeedBitsPerSecond / 1_000_000_000d is var gigabits && gigabits >= 1
                ? $"{gigabits:0.#} Гбит/с"
                : $"{LinkSpeedBitsPerSecond / 1_000_000d:0} Мбит/с";

        /// <summary>
        /// Connected is checked first, so a disconnected wireless adapter still shows OFFLINE.
        /// AccentHex follows the same order.
        /// </summary>
        public string ConnectionBadge => Connected
            ? (IsWireless ? "WI-FI" : "ETHERNET")
            : "OFFLINE";

        public string AccentHex => Connected
            ? (IsWireless ? "#FFD166" : "#53F2C2")
            : "#FF6685";
    }

    /// <summary>
    /// Pairs a yes/no judgement about a probe with the reason text for it.
    /// </summary>
    public sealed record ProbeTrust(bool Trustworthy, string Reason);
}
