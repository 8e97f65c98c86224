using System.Text.Json;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class ProofModelsTests
{
    /// <summary>
    /// A fixed instant keeps run times and the chronicle's clock the same on every test run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

    private static ProofRun Run(
        ProofPhase phase = ProofPhase.Baseline,
        ProofRunOutcome outcome = ProofRunOutcome.Completed,
        int frames = 6000,
        string executable = @"C:\Games\cs2.exe",
        string scene = "match|de_dust2|2560x1440@165",
        ProofMethodology? methodology = null,
        DateTime? completed = null,
        double averageFps = 200) => new()
    {
        Phase = phase,
        Outcome = outcome,
        GameName = "CS2",
        GameExecutable = executable,
        SceneKey = scene,
        CompletedUtc = completed ?? Now,
        StartedUtc = completed ?? Now,
        Methodology = methodology ?? ProofMethodology.Default,
        Metrics = new ProofMetrics { FrameCount = frames, AverageFps = averageFps, OnePercentLowFps = averageFps * 0.7 }
    };

    [Fact]
    public void RunWithoutFramesIsNotUsable()
    {
        Assert.True(Run().Usable);
        // Zero frames makes even a completed run unusable.
        Assert.False(Run(frames: 0).Usable);
    }

    [Fact]
    public void ChronicleIgnoresARunThatDidNotComplete()
    {
        var recent = Run(completed: Now, averageFps: 120);
        var cancelledPast = Run(outcome: ProofRunOutcome.Cancelled, completed: Now.AddDays(-20));

        // A cancelled run 20 days back gives nothing to compare against. A completed one at the
        // same distance gives one report.
        Assert.Empty(ChronicleService.Analyze([recent, cancelledPast], [], Now));
        Assert.Single(ChronicleService.Analyze([recent, Run(completed: Now.AddDays(-20))], [], Now));
    }

    [Theory]
    [InlineData("same", true)]
    [InlineData("scene", false)]
    [InlineData("length", false)]
    [InlineData("version", false)]
    public void RunsCompareOnlyWithTheSameGameSceneLengthAndMethodology(string differs, bool comparable)
    {
        var comparison = new ProofComparison
        {
            Baseline = Run(methodology: differs switch
            {
                "length" => ProofMethodology.WithDuration(30),
                "version" => ProofMethodology.Default with { Version = ProofMethodology.CurrentVersion - 1 },
                _ => null
            }),
            After = Run(ProofPhase.After, executable: @"c:\games\CS2.EXE", scene: differs == "scene" ? "lobby|2560x1440@165" : "match|de_dust2|2560x1440@165",
                methodology: differs == "length" ? ProofMethodology.WithDuration(60) : null)
        };

        Assert.Equal(comparable, comparison.Comparable);
    }

    [Fact]
    public void AMissingOrUnusableRunMakesThePairIncomparable()
    {
        Assert.False(new ProofComparison { Baseline = Run(), After = null }.Comparable);
        // A run that ended with the game exiting is unusable, so the pair cannot be compared.
        Assert.False(new ProofComparison { Baseline = Run(), After = Run(ProofPhase.After, ProofRunOutcome.GameExited) }.Comparable);
    }

    [Fact]
    public void UnchangedIsAnAnswerButUnknownIsInconclusive()
    {
        var unchanged = new ProofComparison { Baseline = Run(), After = Run(ProofPhase.After), Verdict = ProofVerdict.Unchanged };
        var unknown = new ProofComparison { Baseline = Run(), After = Run(ProofPhase.After), Verdict = ProofVerdict.Unknown };

        Assert.False(unchanged.Inconclusive);
        // Unchanged is an answer; Unknown is not.
        Assert.True(unknown.Inconclusive);
    }

    [Fact]
    public void AnIncomparablePairIsInconclusiveWhateverItsVerdict()
    {
        // A missing after-run outweighs an Improved verdict.
        var comparison = new ProofComparison { Baseline = Run(), After = null, Verdict = ProofVerdict.Improved };

        Assert.True(comparison.Inconclusive);
    }

    [Fact]
    public void NoiseSummaryQuotesTheSpreadOnlyOnceCalibrated()
    {
        var calibrated = new ProofNoiseFloor { GameName = "CS2", Calibrations = 2 };
        // Two calibrations with a 3% average-FPS spread make the summary quote ±3%. An
        // uncalibrated floor quotes no spread.
        calibrated.SpreadPercent["average_fps"] = 3;

        Assert.Contains("±3%", calibrated.SummaryText);
        Assert.DoesNotContain("±", new ProofNoiseFloor { GameName = "CS2" }.SummaryText);
    }

    [Fact]
    public void RunSurvivesAJsonRoundTripWithItsTimelineAndExperiment()
    {
        var run = new ProofRun
        {
            Phase = ProofPhase.After,
            Outcome = ProofRunOutcome.Completed,
            GameExecutable = @"C:\Games\cs2.exe",
            CompletedUtc = Now,
            Metrics = new ProofMetrics { FrameCount = 6000, AverageFps = 200 },
            Trace = new ProofTrace { TypicalMs = [5.0, 5.2], WorstMs = [7.5, 30.0], SpikeThresholdMs = 13, TotalSeconds = 2 },
            OptimizationContext = new ProofOptimizationContext { ExperimentId = "e1", BaselineStateKey = "k", ChangedActionIds = ["a1"], StateVerified = true }
        };

        // The methodology, left at its default, must come back equal to ProofMethodology.Default,
        // along with the trace and the experiment context.
        var back = JsonSerializer.Deserialize<ProofRun>(JsonSerializer.Serialize(run))!;

        Assert.Equal(run.Id, back.Id);
        Assert.True(back.Usable);
        Assert.Equal(ProofPhase.After, back.Phase);
        Assert.Equal(new[] { 7.5, 30.0 }, back.Trace!.WorstMs);
        Assert.Equal(ProofMethodology.Default, back.Methodology);
        Assert.True(back.OptimizationContext!.StateVerified);
        Assert.Equal(new[] { "a1" }, back.OptimizationContext.ChangedActionIds);
    }
}
