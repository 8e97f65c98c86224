using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class AppStateTests
{
    [Fact]
    public void AccessFlagsFollowTheTierAndAreAnnouncedWithIt()
    {
        // Free is the starting tier, so a new state grants neither flag.
        var state = new AppState();
        var changed = new List<string?>();
        state.PropertyChanged += (_, args) => changed.Add(args.PropertyName);
        Assert.False(state.HasPlusAccess);
        Assert.False(state.IsPremiumUnlocked);

        state.AccessTier = AccessTier.Plus;
        Assert.True(state.HasPlusAccess);
        Assert.False(state.IsPremiumUnlocked);

        state.AccessTier = AccessTier.Premium;
        Assert.True(state.HasPlusAccess);
        Assert.True(state.IsPremiumUnlocked);
        // The flags are derived from AccessTier, so setting the tier must also raise
        // PropertyChanged for them, or bound views would keep the old value.
        Assert.Contains(nameof(AppState.IsPremiumUnlocked), changed);
        Assert.Contains(nameof(AppState.HasPlusAccess), changed);

        // Dropping back to Free clears both flags again.
        state.AccessTier = AccessTier.Free;
        Assert.False(state.HasPlusAccess);
        Assert.False(state.IsPremiumUnlocked);
    }

    [Fact]
    public void EternalScoreBeforeTheFirstScanNamesNoCeiling()
    {
        // A new AppState has no scan yet, so the full 100 is reachable and the ceiling note stays
        // empty.
        var score = new EternalScoreService().Calculate(new AppState());
        Assert.Equal(100, score.Reachable);
        Assert.Equal("", score.CeilingNote);
    }
}
