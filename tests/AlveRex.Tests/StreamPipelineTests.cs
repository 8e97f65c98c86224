using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class StreamPipelineTests
{
    private static readonly StreamGameFrames SteadyGame = new(true, 900, 144, 120, 0.1);

    /// <summary>
    /// Only the render and send counts and the congestion vary. All other counter fields stay
    /// fixed.
    /// </summary>
    private static ObsPipelineCounters Counters(long renderSkipped, long renderTotal, long sendDropped, long sendTotal, double congestion = 0.1)
        => new(renderSkipped, renderTotal, 0, renderTotal, sendDropped, sendTotal, congestion, 60, 60, 3, true, false);

    private static StreamStageReading Stage(ObsPipelineDelta delta, StreamStage stage)
        => StreamPipelineRules.Stages(delta, SteadyGame).First(item => item.Stage == stage);

    [Fact]
    public void PipelineRulesPassTheirSelfCheck() => Assert.Empty(StreamPipelineRules.SelfCheck());

    [Fact]
    public void StreamSettingsAuditPassesItsSelfCheck() => Assert.Empty(StreamHealthService.SelfCheck());

    [Fact]
    public void AnOutputRestartLeavesTheSceneMeasured()
    {
        // The send total falls from 9000 to 30, which reads as an output restart, so Transmit is
        // unmeasured. Render still grew by 180 frames and stays measured.
        var delta = ObsPipelineDelta.Between(Counters(100, 10000, 5, 9000), Counters(110, 10180, 0, 30));

        Assert.True(Stage(delta, StreamStage.Render).Measured);
        Assert.False(Stage(delta, StreamStage.Transmit).Measured);
    }

    [Fact]
    public void TheSendBufferIsJudgedByTheLaterReading()
    {
        // Nothing is dropped, but congestion rises from 0.1 to 0.5. Transmit coming out weakest
        // shows the later reading decides.
        var delta = ObsPipelineDelta.Between(Counters(0, 1000, 0, 1000, congestion: 0.1), Counters(0, 2000, 0, 2000, congestion: 0.5));

        var report = StreamPipelineRules.Diagnose(delta, SteadyGame, StreamPipelineSource.Live, "test");

        Assert.Equal(StreamStage.Transmit, report.Weakest);
    }

    [Fact]
    public void LogTotalsAreJudgedAsOneWindow()
    {
        // 6324 skipped of 400982, about 1.6%, judged as a single window, makes Render the weakest
        // stage.
        var report = StreamPipelineRules.Diagnose(ObsPipelineDelta.Whole(Counters(6324, 400982, 0, 400867)), SteadyGame,
            StreamPipelineSource.Log, "log");

        Assert.Equal(StreamStage.Render, report.Weakest);
    }

    [Fact]
    public void LosingExactlyTheThresholdIsNotAlarming()
    {
        // 10 of 1000 is exactly 1%, and reaching the threshold alone must not raise an alarm.
        var delta = ObsPipelineDelta.Whole(Counters(10, 1000, 0, 1000));

        Assert.False(Stage(delta, StreamStage.Render).Alarming);
    }

    [Fact]
    public void TheBarFillsItsTrackAtTheFullBarPercent()
    {
        // 50 of 1000 is 5%, which must fill the whole track.
        var delta = ObsPipelineDelta.Whole(Counters(50, 1000, 0, 1000));

        Assert.Equal(StreamPipelineRules.BarTrackWidth, Stage(delta, StreamStage.Render).BarWidth, 6);
    }

    [Fact]
    public void AnAllClearNamesTheUnmeasuredStages()
    {
        // An empty delta measures nothing, so the detail text must name every stage in lower case.
        var report = StreamPipelineRules.Diagnose(ObsPipelineDelta.Empty, SteadyGame, StreamPipelineSource.Live, "test");

        foreach (var stage in report.Stages.Where(item => !item.Measured))
            Assert.Contains(stage.Name.ToLowerInvariant(), report.Detail);
    }
}
