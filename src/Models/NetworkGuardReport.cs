/*
 * Summarizes one network-guard session as read-only figures and texts. The spike events and sample
 * count supplied at creation feed the derived properties, and those feed the headline and advice
 * strings. Both texts test the same cases in the same order: a tunnelled measurement first, then
 * too few samples, then the spikes themselves, so a tunnelled session is reported as tunnelled
 * even with plenty of samples. Nothing changes after initialization, and every derived value is
 * recomputed from Events on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveRex.Core;

namespace AlveRex.Models;

/// Итог сессии сторожа сети: скачки пинга до игрового сервера и их преобладающая причина.
public sealed class NetworkGuardReport
{
    public double Minutes { get; init; }

    public bool OverWireless { get; init; }

    public bool CapacityKnown { get; init; }

    public bool MeasurementTunnelled { get; init; }

    public int GameEndpointSamples { get; init; }

    /// <summary>
    /// Ten samples is the cut-off: 9 samples to the game endpoint leave the session unmeasured, and
    /// 10 make it measured.
    /// </summary>
    public bool Measured => GameEndpointSamples >= 10;

    public int Count => Events.Count;

    /// <summary>
    /// True not only when there are spikes but also when the measurement went through a tunnel or
    /// fell short of ten samples, since those outcomes also have something to report; a measured,
    /// untunnelled session with no spikes gives false.
    /// </summary>
    public bool HasEvents => Events.Count > 0 || MeasurementTunnelled || !Measured;

    /// <summary>
    /// Dividing by the double Minutes makes this floating-point division, so 6 spikes over 30
    /// minutes give 6 / 30 * 60 = 12 per hour; zero or negative Minutes return 0 instead of
    /// dividing.
    /// </summary>
    public double PerHour => Minutes > 0d ? Count / Minutes * 60d : 0d;

    /// <summary>
    /// Max throws on an empty sequence, so the empty case returns 0 before it is called.
    /// </summary>
    public double WorstMs => Events.Count > 0 ? Events.Max(item => item.PeakMs) : 0d;

    public NetworkSpikeCause? DominantCause
    {
        get
        {
            if (Events.Count == 0)
            {
                return null;
            }

            // Groups events by cause and takes the largest group. On a tie, the cause whose first
            // event comes earliest in Events wins, because GroupBy keeps first-appearance order
            // and OrderByDescending is stable; for example, causes A, B, B, A give A.
            return Events
                .GroupBy(item => item.Cause)
                .OrderByDescending(group => group.Count())
                .First()
                .Key;
        }
    }

    public string HeadlineText
    {
        get
        {
            if (MeasurementTunnelled)
            {
                return Lang.T("Замер не доходит до сервера", "The measurement does not reach the server");
            }

            if (!Measured)
            {
                return Lang.T("Измерить не удалось", "Could not measure");
            }

            // The worst peak is formatted with no decimals, so 187.6 ms shows as 188.
            return Count != 0
                ? Lang.T($"Скачков: {Count} · худший {WorstMs:0} мс", $"Spikes: {Count} · worst {WorstMs:0} ms")
                : Lang.T($"Скачков не поймано · замеров {GameEndpointSamples}", $"No spikes caught · {GameEndpointSamples} samples");
        }
    }

    public string AdviceText
    {
        get
        {
            if (MeasurementTunnelled)
            {
                return Lang.T(
                    "Игровой сервер отвечает быстрее двух миллисекунд — так не бывает: свет до другого города и обратно идёт дольше. Значит, отвечает не сервер, а туннель VPN или прокси на этой машине: в режиме tun он обрабатывает такие запросы сам, вместо того чтобы пропускать их дальше. Пока весь трафик идёт через туннель, программа не может измерить настоящую задержку до сервера — и, что важнее, сам туннель обычно и есть источник скачков: лишний узел на пути, чужой сервер и UDP поверх прокси дают ровно те рывки, из-за которых пинг уходит с 70 на 200. Отключите туннель на время игры и сравните.",
                    "The game server answers in under two milliseconds — that cannot happen: light takes longer to reach another city and come back. So it is not the server answering but a VPN or proxy tunnel on this machine: in tun mode it handles such requests itself instead of passing them on. While all traffic goes through the tunnel the program cannot measure the real latency to the server — and, more importantly, the tunnel is usually the source of the spikes itself: an extra hop, someone else's server and UDP over a proxy produce exactly the jumps that take the ping from 70 to 200. Turn the tunnel off while playing and compare.");
            }

            if (!Measured)
            {
                return Lang.T(
                    $"До игрового сервера дошло замеров: {GameEndpointSamples}. Этого мало, чтобы о чём-то судить: сервер мог не отвечать на проверки, игра могла держать соединение иначе, или его адрес не определился. Пустой отчёт здесь означает не «всё ровно», а «сказать нечего» — и путать эти два ответа было бы враньём.",
                    $"Only {GameEndpointSamples} samples reached the game server. That is too few to judge anything: the server may not answer probes, the game may hold its connection differently, or its address was not resolved. An empty report here does not mean \"all smooth\" but \"nothing to say\" — and confusing those two would be a lie.");
            }

            // Reached only for a measured, untunnelled session, so null here means there were no
            // spike events at all; any cause without its own arm falls to the route text in the
            // discard case.
            return DominantCause switch
            {
                null => Lang.T(
                    $"Пинг держался ровно всю сессию: {GameEndpointSamples} замеров до игрового сервера, ни одного скачка.",
                    $"The ping held steady for the whole session: {GameEndpointSamples} samples to the game server, not a single spike."),
                NetworkSpikeCause.UplinkSaturated => Lang.T(
                    "Чаще всего скачки совпадали с забитым исходящим каналом. Отдача забивается быстрее приёма и заметнее бьёт по пингу: облачные синхронизации, раздача обновлений и заливка видео — первое, что стоит остановить на время игры.",
                    "Most spikes lined up with a saturated uplink. Upload fills faster than download and hurts ping harder: cloud sync, update seeding and video uploads are the first things to stop while playing."),
                NetworkSpikeCause.DownlinkSaturated => Lang.T(
                    "Скачки совпадали с полностью занятым входящим каналом. Пока что-то качается на полной скорости, очередь на маршрутизаторе растёт, и пакеты игры ждут в ней вместе со всеми.",
                    "The spikes lined up with a fully occupied downlink. While something downloads at full speed the router queue grows and the game's packets wait in it with everything else."),
                NetworkSpikeCause.LocalProgram => Lang.T(
                    "Скачки совпадали с работой конкретной программы на этом ПК. Её объём совпал с трафиком канала — это и есть источник, и он останавливается без всякой настройки роутера.",
                    "The spikes lined up with one program on this PC. Its volume matched the link traffic — that is the source, and it stops without touching the router."),
                NetworkSpikeCause.Wireless => Lang.T(
                    "Канал был спокоен, а пинг скакал — при беспроводном подключении это почерк самого Wi-Fi: помехи соседних сетей, слабый сигнал, переключение между точками. Кабель убирает такие скачки целиком, и никакая программная настройка его не заменит.",
                    "The link was calm while the ping jumped — over Wi-Fi that is the signature of the wireless itself: interference, weak signal, roaming between access points. A cable removes such spikes entirely, and no software tweak replaces it."),
                _ => Lang.T(
                    "Ни канал, ни программы на этом ПК со скачками не совпали: задержка приходит с маршрута. Пройдите маршрут в Network Lab — он назовёт узел, с которого всё начинается, и покажет, ваш это участок или уже провайдерский.",
                    "Neither the link nor any program on this PC lined up with the spikes: the latency comes from the route. Trace the route in Network Lab — it names the hop where it starts and shows whether that segment is yours or the provider's.")
            };
        }
    }

    /// <summary>
    /// Defaults to an empty array so that the count, maximum and grouping above work on a report
    /// built without events.
    /// </summary>
    public IReadOnlyList<NetworkSpikeEvent> Events { get; init; } = Array.Empty<NetworkSpikeEvent>();

    public IReadOnlyList<string> ShapedProcesses { get; init; } = Array.Empty<string>();
}
