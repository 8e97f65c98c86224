using AlveRex.Services;

namespace AlveRex.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public async Task FailingOverrunningAndMissingProgramsGiveFailedResults()
    {
        // A nonzero exit counts as failure, yet the output written before it is kept.
        var output = await ProcessRunner.RunAsync("sh", "-c \"echo ready; exit 3\"", TimeSpan.FromSeconds(10));
        Assert.False(output.Success);
        Assert.Equal("ready", output.StandardOutput.Trim());

        var started = DateTime.UtcNow;
        // The 300 ms limit has to end the wait long before the 30 s sleep would.
        var overrun = await ProcessRunner.RunAsync("sleep", "30", TimeSpan.FromMilliseconds(300));
        Assert.False(overrun.Success);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));

        // A program that cannot start gives a failed result with error text, not an exception.
        var missing = await ProcessRunner.RunAsync("no-such-program-here", "", TimeSpan.FromSeconds(5));
        Assert.False(missing.Success);
        Assert.NotEmpty(missing.StandardError);
    }
}
