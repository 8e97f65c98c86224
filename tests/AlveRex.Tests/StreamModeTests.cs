using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.ViewModels;

namespace AlveRex.Tests;

/// <summary>Stream mode as the screen drives it: picking the processes and sharing the cores.</summary>
public class StreamModeTests
{
    [Fact]
    public void TheObsCardStepsThroughTheRunningInstancesAndTheScreenFollows()
    {
        var state = new AppState();
        var model = new StreamViewModel(state);
        // With no candidates the command reports a status message instead of failing.
        model.SelectObsProcessCommand.Execute(null);
        Assert.NotEmpty(state.StatusMessage);

        state.ObsCandidates.Reset([new() { ProcessId = 11, DisplayName = "OBS Studio" }, new() { ProcessId = 12, DisplayName = "OBS Studio" }]);
        state.SelectedObsProcess = state.ObsCandidates[1];
        // The selection moves past the chosen instance and wraps from the last back to the first.
        model.SelectObsProcessCommand.Execute(null);

        Assert.Same(state.ObsCandidates[0], state.SelectedObsProcess);
        Assert.Equal(("PID 11", "OBS Studio · PID 11"), (model.ReplayPidText, model.State.SelectedObsText));
    }

    [Theory]
    [InlineData(StreamBalanceMode.GameFirst, 12, 0xF000)]
    [InlineData(StreamBalanceMode.Balanced, 10, 0xFC00)]
    [InlineData(StreamBalanceMode.StreamFirst, 10, 0xFC00)]
    public void TheEncoderTakesWholeTopCoresAndLeavesTheGameTheRest(StreamBalanceMode mode, int gameThreads, long obsMask)
    {
        // Eight physical cores with two threads each. Core i owns bits 2i and 2i+1, so core 0 is
        // 0x3 and core 7 is 0xC000, 16 threads in all.
        var cores = Enumerable.Range(0, 8).Select(index => new PhysicalCore(3UL << index * 2, 0)).ToArray();

        var split = StreamBoostService.PlanSplit(cores, 16, mode, StreamEncoderKind.Software);

        // GameFirst gives OBS the top two cores (0xF000), leaving the game 12 threads. The other
        // modes give OBS three (0xFC00), leaving 10. The two masks together always cover all 16
        // threads.
        Assert.Equal((gameThreads, obsMask, 0xFFFFL), (split.GameThreads, split.ObsMask, split.GameMask | split.ObsMask));
    }
}
