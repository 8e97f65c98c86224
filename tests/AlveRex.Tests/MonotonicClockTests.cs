using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Tests;

public class MonotonicClockTests
{
    [Fact]
    public void AClockSetBehindTheRecordedMarkIsNoticedAndTheMarkNeverMovesBack()
    {
        // No mark yet (the first start after a key activation): nothing to compare against.
        if (File.Exists(AppPaths.ClockFile)) File.Delete(AppPaths.ClockFile);
        Assert.False(MonotonicClock.MovedBackwards);

        MonotonicClock.Observe();
        Assert.False(MonotonicClock.MovedBackwards);

        // The machine's clock is now a day behind a time the program already vouched for.
        var future = DateTimeOffset.UtcNow.AddDays(1);
        File.WriteAllText(AppPaths.ClockFile, future.ToString("O"));
        Assert.True(MonotonicClock.MovedBackwards);

        MonotonicClock.Observe();
        Assert.Equal(future, MonotonicClock.HighWater);
        Assert.True(MonotonicClock.MovedBackwards);
        File.Delete(AppPaths.ClockFile);
    }
}
