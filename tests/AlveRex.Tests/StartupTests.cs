using AlveRex.Core;

namespace AlveRex.Tests;

public class StartupTests
{
    [Fact]
    public void ElevatedRelaunchArgumentsAreRead()
    {
        // An --open-X flag sets OpenPage to X. Each value flag reads the argument after it as its
        // value.
        var session = StartupOptions.Parse(["--open-session", "--start-session", "4242"]);
        Assert.Equal("session", session.OpenPage);
        Assert.Equal(4242, session.StartSessionProcessId);

        var extreme = StartupOptions.Parse(["--open-extreme", "--start-extreme", "5151"]);
        Assert.Equal("extreme", extreme.OpenPage);
        Assert.Equal(5151, extreme.StartExtremeProcessId);
        // Each start flag fills only its own field, so a session id never leaks into the extreme
        // one.
        Assert.Null(extreme.StartSessionProcessId);

        var zapret = StartupOptions.Parse(["--open-zapret", "--start-dpi", "general-alt"]);
        Assert.Equal("zapret", zapret.OpenPage);
        Assert.Equal("general-alt", zapret.StartDpiStrategy);
        Assert.False(zapret.StopDpi);

        var restore = StartupOptions.Parse(["--open-restore", "--restore-all-known"]);
        Assert.Equal("restore", restore.OpenPage);
        Assert.True(restore.RestoreAllKnown);
        Assert.False(restore.RestoreInitial);

        Assert.Equal(77, StartupOptions.Parse(["--wait-pid", "77"]).WaitProcessId);
        // Flag names are matched without regard to case.
        Assert.True(StartupOptions.Parse(["--GAMEFOCUS-TOOL"]).GameFocusTool);
        Assert.Null(StartupOptions.Parse([]).OpenPage);
    }

    [Fact]
    public void ValueFlagsWithoutAValueAreIgnored()
    {
        // A flag followed by another flag (or by nothing) carries no value.
        var options = StartupOptions.Parse(["--start-session", "--open-proof", "--start-dpi"]);
        Assert.Null(options.StartSessionProcessId);
        Assert.Null(options.StartDpiStrategy);
        Assert.Equal("proof", options.OpenPage);
        // A value that is not a number gives null rather than an exception.
        Assert.Null(StartupOptions.Parse(["--wait-pid", "abc"]).WaitProcessId);
    }

    [Fact]
    public async Task SmokeRunCollectsEveryFailureAndSurvivesAThrowingCheck()
    {
        var failures = await SmokeChecks.RunAsync(
        [
            ("AuroraMotion", () => Task.FromResult(AuroraMotion.SelfCheck())),
            ("broken", () => Task.FromResult<IReadOnlyList<string>>(["one", "two"])),
            ("throws", () => throw new InvalidOperationException("boom")),
        ]);
        // Each failure is prefixed with its check's name. A throwing check becomes "name:
        // ExceptionType: message" and doesn't stop the others. AuroraMotion adds nothing, so its
        // self-check passes.
        Assert.Equal(["broken: one", "broken: two", "throws: InvalidOperationException: boom"], failures);
    }
}
