/*
 * Describes one detected latency spike: its time, baseline and peak latency, duration, loss,
 * throughput and attributed cause. Display text in both languages is chosen through Lang.T. The
 * cause drives both the wording and the accent colour. Culprit changes the text only for
 * LocalProgram and StreamUpload.
 */
using System;
using AlveRex.Core;

namespace AlveRex.Models
{
    /// <summary>
    /// Unknown is the default value of an unset Cause, and it is worded the same way as Path.
    /// </summary>
    public enum NetworkSpikeCause
    {
        Unknown,
        Path,
        UplinkSaturated,
        DownlinkSaturated,
        LocalProgram,
        StreamUpload,
        Wireless
    }

    /// <summary>Один вскрытый пик задержки: когда, насколько, на какой длительности, с какой причиной.</summary>
    public sealed class NetworkSpikeEvent
    {
        /// <summary>Секунда от начала запуска.</summary>
        public double AtSecond { get; init; }

        /// <summary>Задержка до пика, мс.</summary>
        public double BaselineMs { get; init; }

        /// <summary>Задержка на пике, мс.</summary>
        public double PeakMs { get; init; }

        /// <summary>Длительность пика, с.</summary>
        public double DurationSeconds { get; init; }

        public double LossPercent { get; init; }

        public double DownMbps { get; init; }
        public double UpMbps { get; init; }
        /// <summary>
        /// The utilizations are nullable, so an unknown share of link capacity stays distinct from
        /// zero.
        /// </summary>
        public double? DownloadUtilization { get; init; }
        public double? UploadUtilization { get; init; }

        public NetworkSpikeCause Cause { get; init; }

        /// <summary>Имя программы.</summary>
        public string Culprit { get; init; } = "";

        public double Confidence { get; init; }

        /// <summary>Человеческая фраза-обоснование, которую покажут на плитке.</summary>
        public string Evidence { get; init; } = "";

        public bool OverWireless { get; init; }

        /// <summary>
        /// The format shows only minutes and seconds, so 75.4 gives 01:15. An offset of an hour or
        /// more drops the hours, so 3675 also gives 01:15.
        /// </summary>
        public string TimeText => TimeSpan.FromSeconds(AtSecond).ToString(@"mm\:ss");
        /// <summary>
        /// Both values are rounded to whole milliseconds, so 32.4 and 118.6 give "32 → 119".
        /// </summary>
        public string AmplitudeText => Lang.T($"{BaselineMs:0} → {PeakMs:0} мс", $"{BaselineMs:0} → {PeakMs:0} ms");
        public string DurationText => Lang.T($"{DurationSeconds:0.#} с", $"{DurationSeconds:0.#}s");

        /// <summary>
        /// An empty Culprit falls back to generic wording for LocalProgram and StreamUpload. Any
        /// cause not listed reads as route latency.
        /// </summary>
        public string CauseText => Cause switch
        {
            NetworkSpikeCause.UplinkSaturated => Lang.T("забит исходящий канал", "the uplink is saturated"),
            NetworkSpikeCause.DownlinkSaturated => Lang.T("забит входящий канал", "the downlink is saturated"),
            NetworkSpikeCause.LocalProgram => Culprit.Length > 0
                ? Lang.T("качает " + Culprit, Culprit + " is downloading")
                : Lang.T("качает сторонняя программа", "another program is downloading"),
            NetworkSpikeCause.StreamUpload => Culprit.Length > 0
                ? Lang.T("канал занят отдачей эфира: " + Culprit, "the uplink is busy with your broadcast: " + Culprit)
                : Lang.T("канал занят отдачей эфира", "the uplink is busy with your broadcast"),
            NetworkSpikeCause.Wireless => Lang.T("нестабильный Wi-Fi", "unstable Wi-Fi"),
            NetworkSpikeCause.Path => Lang.T("задержка на маршруте", "latency on the route"),
            _ => Lang.T("задержка на маршруте", "latency on the route"),
        };

        /// <summary>
        /// Saturation in either direction, local programs and unlisted causes share the red accent.
        /// Stream upload, Wi-Fi and route latency each have their own colour.
        /// </summary>
        public string AccentHex => Cause switch
        {
            NetworkSpikeCause.UplinkSaturated => "#FF6685",
            NetworkSpikeCause.DownlinkSaturated => "#FF6685",
            NetworkSpikeCause.LocalProgram => "#FF6685",
            NetworkSpikeCause.StreamUpload => "#C77DFF",
            NetworkSpikeCause.Wireless => "#7BE0FF",
            NetworkSpikeCause.Path => "#FFD166",
            _ => "#FF6685",
        };
    }
}
