/*
 * Bundles every part of one network check into a single immutable result. Each part defaults to an
 * empty or not-run value, so reading a part that was never set yields a placeholder rather than
 * null.
 */
using System.Collections.Generic;

namespace AlveRex.Models
{
    /// <summary>Общий объект результата проверки сети (интерфейс, VPN, MTU, пинги, регионы и диагностика).</summary>
    public sealed class LatencyScanResult
    {
        public NetworkConnectionSnapshot Connection { get; init; } = new();
        public VpnConnectionSnapshot Vpn { get; init; } = new();
        public PathMtuResult PathMtu { get; init; } = new();
        public PingStatistics Gateway { get; init; } = PingStatistics.NotRun("", "Шлюз");
        /// <summary>
        /// Baseline names its target address up front, while the default Gateway entry has an empty
        /// address.
        /// </summary>
        public PingStatistics Baseline { get; init; } = PingStatistics.NotRun("1.1.1.1", "Интернет-база");
        public IReadOnlyList<FortniteRegionResult> Regions { get; init; } = System.Array.Empty<FortniteRegionResult>();
        public LatencyDiagnosis Diagnosis { get; init; } = new();
    }
}
