/*
 * Models for the network access check: each AccessProbe holds the result of connecting to one
 * service and turns it into a status line and a colour. AccessCheck.From counts those probes once
 * and fixes an AccessVerdict. Title, Summary and AccentHex all branch on that stored verdict.
 * Every text is given as a Russian and English pair passed to Lang.T.
 */
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Один проверяемый сервис и что вышло, когда к нему подключались.</summary>
public sealed class AccessProbe
{
    public string Host { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool Reachable { get; init; }
    public double Milliseconds { get; init; }
    public AccessFailure Failure { get; init; }

    /// <summary>
    /// Reachable probes show the round-trip time rounded to whole milliseconds (142.6 becomes 143).
    /// Failure values outside the four named ones fall to the last, general text.
    /// </summary>
    public string StatusText => Reachable
        ? $"{Lang.T("открыт", "open")} · {Milliseconds:0} {Lang.T("мс", "ms")}"
        : Failure switch
        {
            AccessFailure.Reset => Lang.T("рукопожатие оборвано", "handshake cut"),
            AccessFailure.Timeout => Lang.T("нет ответа", "no answer"),
            AccessFailure.NameNotResolved => Lang.T("домен не разрешается", "name does not resolve"),
            AccessFailure.NoNetwork => Lang.T("сети нет", "no network"),
            _ => Lang.T("не открывается", "does not open"),
        };

    /// <summary>
    /// NoNetwork gets its own hex, separate from the other failures, and AccessCheck.AccentHex uses
    /// the same three hex values for the matching verdicts.
    /// </summary>
    public string AccentHex => Reachable
        ? "#53F2C2"
        : Failure == AccessFailure.NoNetwork ? "#7D809A" : "#FF6685";
}

/// <summary>Общий итог по сервисам: по нему ставятся заголовок, пояснение и цвет.</summary>
public sealed class AccessCheck
{
    public IReadOnlyList<AccessProbe> Probes { get; init; } = Array.Empty<AccessProbe>();
    public AccessVerdict Verdict { get; init; }

    /// <summary>
    /// Total and Reachable are counted again on every read; the Partial title reads both.
    /// </summary>
    public int Total => Probes.Count;
    public int Reachable => Probes.Count(item => item.Reachable);
    /// <summary>
    /// An empty probe list is never AllReachable, because Total must be above zero.
    /// </summary>
    public bool AllReachable => Total > 0 && Reachable == Total;

    /// <summary>
    /// The order of the checks decides the verdict: all reachable and non-empty gives Open, any
    /// reachable gives Partial, and every probe cut by Reset or Timeout gives Blocked. Anything
    /// else gives NoNetwork, including an empty list and mixed failures. For example, three probes
    /// with two Timeouts and one NameNotResolved give cut = 2, not 3, so the result is NoNetwork.
    /// </summary>
    public static AccessCheck From(IReadOnlyList<AccessProbe> probes)
    {
        var reachable = probes.Count(item => item.Reachable);
        var cut = probes.Count(item => !item.Reachable && item.Failure is
            AccessFailure.Reset or AccessFailure.Timeout);
        var verdict = reachable == probes.Count && probes.Count > 0
            ? AccessVerdict.Open
            : reachable > 0
                ? AccessVerdict.Partial
                : cut == probes.Count && probes.Count > 0
                    ? AccessVerdict.Blocked
                    : AccessVerdict.NoNetwork;
        // Verdict is fixed here; an AccessCheck built with an object initializer keeps whatever
        // Verdict it was given, even if the probes disagree.
        return new AccessCheck { Probes = probes, Verdict = verdict };
    }

    /// <summary>
    /// Each probe shows its DisplayName, or its Host when the name is blank, followed by a tick or
    /// a cross, as in "A ✓ · B ✗".
    /// </summary>
    public string ShortText => string.Join(" · ", Probes.Select(item =>
        (string.IsNullOrWhiteSpace(item.DisplayName) ? item.Host : item.DisplayName)
        + (item.Reachable ? " ✓" : " ✗")));

    /// <summary>
    /// The default arm covers Blocked and any other verdict value.
    /// </summary>
    public string Title => Verdict switch
    {
        AccessVerdict.Open => Lang.T("Всё открывается", "Everything opens"),
        AccessVerdict.Partial => Lang.T($"Открывается {Reachable} из {Total}", $"{Reachable} of {Total} open"),
        AccessVerdict.NoNetwork => Lang.T("Нет сети", "No network"),
        _ => Lang.T("Доступ закрыт", "Access is closed"),
    };

    public string Summary => Verdict switch
    {
        AccessVerdict.Open =>
            Lang.T("Discord и YouTube отвечают на прямое соединение. Обход блокировок сейчас не нужен — включать его не за чем.",
                "Discord and YouTube answer a direct connection. The bypass is not needed right now, so there is nothing to turn on."),
        AccessVerdict.Partial =>
            Lang.T("Часть сервисов открывается, часть — нет. Стоит попробовать другой режим: подбор перебирает их сам и оставляет тот, при котором открылось больше всего.",
                "Some services open and some do not. Another mode is worth trying: auto-select goes through them and keeps the one that opens the most."),
        AccessVerdict.NoNetwork =>
            Lang.T("Соединения нет или не работает DNS. В этом состоянии обход блокировок не поможет — сначала должна появиться сеть.",
                "There is no connection, or DNS is broken. The bypass cannot help in this state — the network has to come back first."),
        _ => Lang.T("Рукопожатие с сервисами обрывается — так выглядит блокировка по имени хоста. Именно это и обходит нужный режим.",
              "Handshakes with the services are being cut — that is what hostname-based blocking looks like. This is exactly what the right mode gets around."),
    };

    public string AccentHex => Verdict switch
    {
        AccessVerdict.Open => "#53F2C2",
        AccessVerdict.Partial => "#FFD166",
        AccessVerdict.NoNetwork => "#7D809A",
        _ => "#FF6685",
    };
}
