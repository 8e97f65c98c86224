namespace AlveRex.Core;

/// <summary>
/// The command line the program is started with. The program passes these itself when it
/// relaunches elevated (AdminService.RelaunchElevated callers), from the GameFocus shortcut and
/// from the update installer hand-over.
/// </summary>
public sealed class StartupOptions
{
    public bool SmokeTest { get; private init; }
    /// <summary>The screen to open first: "restore", "session", "extreme", "zapret" or "proof"; null for the home screen.</summary>
    public string? OpenPage { get; private init; }
    public bool RestoreInitial { get; private init; }
    public bool RestoreAllKnown { get; private init; }
    public int? StartSessionProcessId { get; private init; }
    public int? StartExtremeProcessId { get; private init; }
    public string? StartDpiStrategy { get; private init; }
    public bool StopDpi { get; private init; }
    public bool StartRoute { get; private init; }
    public bool ApplyMaximum { get; private init; }
    public bool GameFocusTool { get; private init; }
    /// <summary>A process that has to exit before this start goes on (the instance being replaced by an update).</summary>
    public int? WaitProcessId { get; private init; }

    public static StartupOptions Parse(IReadOnlyList<string> args)
    {
        bool Has(string flag) => args.Any(arg => arg.Equals(flag, StringComparison.OrdinalIgnoreCase));
        string? ValueOf(string flag)
        {
            for (var i = 0; i < args.Count - 1; i++)
                if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase) && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    return args[i + 1];
            return null;
        }
        int? IntOf(string flag) => int.TryParse(ValueOf(flag), out var value) && value > 0 ? value : null;

        var page = Has("--open-restore") ? "restore"
            : Has("--open-session") ? "session"
            : Has("--open-extreme") ? "extreme"
            : Has("--open-zapret") ? "zapret"
            : Has("--open-proof") ? "proof"
            : null;
        return new StartupOptions
        {
            SmokeTest = Has("--smoke-test"),
            OpenPage = page,
            RestoreInitial = Has("--restore-initial"),
            RestoreAllKnown = Has("--restore-all-known"),
            StartSessionProcessId = IntOf("--start-session"),
            StartExtremeProcessId = IntOf("--start-extreme"),
            StartDpiStrategy = ValueOf("--start-dpi"),
            StopDpi = Has("--stop-dpi"),
            StartRoute = Has("--start-route"),
            ApplyMaximum = Has("--apply-maximum"),
            GameFocusTool = Has("--gamefocus-tool"),
            WaitProcessId = IntOf("--wait-pid"),
        };
    }
}
