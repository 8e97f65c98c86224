using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class AppServicesTests
{
    /// <summary>
    /// SelfCheckLobbyWait returns the rules that failed, so an empty list means every rule holds.
    /// </summary>
    [Fact]
    public void LobbyWaitRulesHold() => Assert.Empty(AppServices.SelfCheckLobbyWait());

    /// <summary>
    /// Both values run so the gate is also checked closed: without premium the live control must be
    /// neither enabled nor on.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PromptCardOffersLiveAdaptationOnlyBehindTheGate(bool premium)
    {
        var catalog = new GameCatalogService(new LogService()).Entries;
        var plan = PromptOptimizationPlanner.Parse("Cyberpunk 2077, максимум FPS", catalog, AppServices.PromptOptimizationAllowed(premium));
        var live = plan.Controls.Single(control => control.Id == PromptControlId.LiveAdaptive);
        Assert.Equal(premium, live.Enabled);
        Assert.Equal(premium, live.IsOn);
    }
}
