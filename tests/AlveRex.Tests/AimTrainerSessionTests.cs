using AlveRex.Services;

namespace AlveRex.Tests;

public class AimTrainerSessionTests
{
    private static TimeSpan Ms(double value) => TimeSpan.FromMilliseconds(value);

    [Fact]
    public void ARoundCountsHitsMissesAccuracyAndTheTimeFromTargetToHit()
    {
        var session = new AimTrainerSession();
        session.Start(30, 48);
        session.TargetShown(Ms(0));
        Assert.True(session.RecordShot(true, Ms(300)));
        session.TargetShown(Ms(300));
        Assert.False(session.RecordShot(false, Ms(400)));
        Assert.True(session.RecordShot(true, Ms(800)));
        session.Stop();

        Assert.Equal((2, 1), (session.Hits, session.Misses));
        Assert.Equal(200d / 3, session.Accuracy, 6);
        Assert.Equal(400, session.AverageReactionMs);
        Assert.Equal((30, 48), (session.DurationSeconds, session.TargetSize));
    }

    [Fact]
    public void ATargetScoresOnceAndNothingCountsOutsideARound()
    {
        var session = new AimTrainerSession();
        Assert.False(session.RecordShot(true, Ms(10)));
        session.Start(60, 32);
        session.TargetShown(Ms(0));
        Assert.True(session.RecordShot(true, Ms(250)));
        // A second click on the same target before it moves is not a new hit.
        Assert.False(session.RecordShot(true, Ms(260)));
        session.Stop();
        session.RecordShot(false, Ms(300));
        Assert.Equal((1, 0), (session.Hits, session.Misses));

        // A new round starts from a clean score; no shot yet means no accuracy and no reaction time.
        session.Start(30, 64);
        Assert.Equal((0, 0, 0d, (double?)null), (session.Hits, session.Misses, session.Accuracy, session.AverageReactionMs));
    }
}
