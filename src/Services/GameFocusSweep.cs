using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>One application the sweep closed. <c>Relaunchable</c> tells
/// whether the user can get it back.</summary>
public sealed record GameFocusClosedApp(
    string Name, string ExecutablePath, bool Relaunchable);

/// <summary>One application that would be closed, or the reason it is kept.</summary>
public sealed record GameFocusCandidate(
    string Name, string ExecutablePath, int Instances, long WorkingSetBytes,
    bool HasWindow)
{
    /// <summary>
    /// Defaults to the first member of GameFocusKeepReason when not set in an initializer; Closable
    /// and ReasonText both read only this value.
    /// </summary>
    public GameFocusKeepReason Reason { get; init; }

    /// <summary>Tick it to close (plan phase).</summary>
    public bool Closable => Reason == GameFocusKeepReason.Closable;

    /// <summary>Why it stays.</summary>
    public string ReasonText => Reason switch
    {
        GameFocusKeepReason.Excluded => Lang.T("в исключениях", "excluded"),
        GameFocusKeepReason.System => Lang.T("система", "system"),
        GameFocusKeepReason.Vpn => Lang.T("VPN", "VPN"),
        GameFocusKeepReason.Game => Lang.T("игра", "game"),
        _ => "",
    };

    /// <summary>Working set, formatted — "—" when it is unknown.</summary>
    public string MemoryText =>
        WorkingSetBytes > 0 ? CleanupAnalysis.FormatBytes(WorkingSetBytes) : "—";

    /// <summary>The second line under the name: "12 processes · 160 MB".</summary>
    public string DetailText => Instances > 1
        ? Lang.T($"{Instances} процессов · {MemoryText}", $"{Instances} processes · {MemoryText}")
        : MemoryText;
}

/// <summary>Result of one sweep.</summary>
public sealed record GameFocusSweepResult(
    int Closed,
    int Skipped,
    IReadOnlyList<GameFocusClosedApp> Apps)
{
    /// <summary>
    /// Not part of the positional constructor, so a result built without an initializer reports
    /// zero bytes freed.
    /// </summary>
    public long FreedWorkingSetBytes { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null check
    /// when no VPN was kept.
    /// </summary>
    public IReadOnlyList<string> VpnKept { get; init; } = [];
}
