using System.Globalization;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.Stubs;

namespace AlveRex.Tests;

public class ProofEngineTests
{
    private static readonly GameProcessCandidate Game = new()
    {
        ProcessId = 4242, ProcessName = "cs2", GameId = "cs2", DisplayName = "Counter-Strike 2", ExecutablePath = "/games/cs2/bin/cs2.exe"
    };

    /// <summary>
    /// PresentMon 2.x CSV of one capture: the game's frames (steady, with every spikeEvery-th
    /// frame 3x longer) interleaved with a browser drawing at 30 FPS, which must not count.
    /// </summary>
    private static IEnumerable<string> Csv(double frameMs, double seconds, int spikeEvery = 50)
    {
        yield return "Application,ProcessID,SwapChainAddress,PresentRuntime,FrameTime,GPUBusy,DisplayLatency";
        // 30 s at 10 ms gives 3000 frames. With spikeEvery 50, every 50th frame is 30 ms, giving
        // 60 spikes.
        var frames = (int)(seconds * 1000 / frameMs);
        for (var i = 0; i < frames; i++)
        {
            // Ordinary frames alternate 0.95 and 1.05 of frameMs, so the mean stays at frameMs
            // while the times still vary.
            var ms = spikeEvery > 0 && i % spikeEvery == spikeEvery - 1 ? frameMs * 3 : frameMs * (i % 2 == 0 ? 0.95 : 1.05);
            // Invariant culture keeps '.' as the decimal mark under any locale.
            yield return string.Create(CultureInfo.InvariantCulture, $"cs2.exe,4242,0x1,DXGI,{ms:0.000},{ms * 0.7:0.000},{ms + 6:0.000}");
            // A browser row (process 777) follows every fourth game frame and must not reach the
            // game's counts.
            if (i % 4 == 0) yield return "browser.exe,777,0x2,DXGI,33.300,2.000,40.000";
        }
    }

    /// <summary>
    /// One 30 s capture, judged against the noise floor stored for the game's executable.
    /// </summary>
    private static ProofRun Measure(ProofPhase phase, double frameMs, int spikeEvery, ProofStorageService storage)
        => ProofEngineService.BuildRun(Game, phase, ProofMethodology.Default,
            FrameTimingSource.ReadCapture(Csv(frameMs, 30, spikeEvery), Game, false, _ => ""), "match|de_dust2|2560x1440@165",
            DateTime.UtcNow, null, storage.NoiseFor(Game.ExecutablePath, ProofMethodology.Default));

    [Fact]
    public void BeforeAndAfterCapturesAreStoredAndJudgedIntoAVerdict()
    {
        var storage = new ProofStorageService(new LogService());
        // Runs are stored under the shared data root, so earlier ones are cleared first.
        storage.Clear();
        var before = Measure(ProofPhase.Baseline, 10, 50, storage);
        storage.Save(before);
        // 8 ms frames with no spikes give 125 FPS against about 100 before.
        var after = Measure(ProofPhase.After, 8, 0, storage);
        storage.Save(after);

        var (baseline, latest) = ProofStorageService.LatestComparablePair(storage.Load(), Game.ExecutablePath);
        var comparison = ProofEngineService.Compare(baseline, latest, storage.NoiseFor(Game.ExecutablePath, ProofMethodology.WithDuration(30)));

        Assert.Equal(before.Id, baseline!.Id);
        // 3000 frames and 60 spikes follow from Csv(10, 30, 50).
        Assert.Equal(3000, baseline.Metrics.FrameCount);
        Assert.Equal(60, baseline.Metrics.SpikeCount);
        Assert.Equal("DisplayLatency", baseline.Metrics.DisplayLatencySource);
        Assert.True(baseline.Trace!.HasData);
        Assert.Equal(ProofVerdict.Improved, comparison.Verdict);
        Assert.Equal(ProofChange.Better, comparison.Deltas.Single(delta => delta.Key == "average_fps").Change);
        Assert.Equal("#4FE8C4", comparison.VerdictAccentHex);
        // Both pair lookups must pick the same two saved runs.
        Assert.Equal((before.Id, after.Id), (ProofStorageService.LatestDrawablePair(storage.Load()).before?.Id, ProofStorageService.LatestDrawablePair(storage.Load()).after?.Id));
    }

    [Theory]
    [InlineData(30, 30, false, ProofRunOutcome.Completed)]
    [InlineData(30, 20, false, ProofRunOutcome.TooShort)]
    [InlineData(30, 0.5, false, ProofRunOutcome.InsufficientData)]
    [InlineData(30, 30, true, ProofRunOutcome.GameExited)]
    public void ARunCountsOnlyWhenTheGameDrewTheWholeDuration(int duration, double drawnSeconds, bool exited, ProofRunOutcome expected)
    {
        // 20 s drawn of 30 is TooShort. 0.5 s gives only 50 frames, which is InsufficientData. A
        // game that exited is GameExited even after the full length.
        var capture = FrameTimingSource.ReadCapture(Csv(10, drawnSeconds), Game, exited, _ => "");
        var run = ProofEngineService.BuildRun(Game, ProofPhase.Baseline, ProofMethodology.WithDuration(duration), capture, "", DateTime.UtcNow, null, null);

        Assert.Equal(expected, run.Outcome);
        // Only a completed run is usable.
        Assert.Equal(expected == ProofRunOutcome.Completed, run.Usable);
    }

    [Fact]
    public void ARendererInTheGamesFolderStandsInForALauncherThatDrawsNothing()
    {
        // The launcher, process 1, draws nothing. Process 4242 resolves to an executable in the
        // same folder, so its 1000 frames (10 s at 10 ms) are taken, while the browser's folder
        // differs.
        var launcher = new GameProcessCandidate { ProcessId = 1, DisplayName = "CS2", ExecutablePath = "/games/cs2/bin/launcher.exe" };
        var capture = FrameTimingSource.ReadCapture(Csv(10, 10), launcher, false, pid => pid == 4242 ? "/games/cs2/bin/cs2.exe" : "/apps/browser.exe");

        Assert.Equal(ProofRunOutcome.Completed, capture.Outcome);
        Assert.Equal(1000, capture.FrameTimesMs.Count);
        // With no path known for any process, nothing takes the launcher's place and the capture
        // has too little data.
        Assert.Equal(ProofRunOutcome.InsufficientData, FrameTimingSource.ReadCapture(Csv(10, 10), launcher, false, _ => "").Outcome);
    }

    [Fact]
    public void AChangeWithinTheCalibratedNoiseIsNoResult()
    {
        var storage = new ProofStorageService(new LogService());
        ProofRun Run(ProofPhase phase, double fps, string exe = "/games/noise.exe") => new()
        {
            Phase = phase, GameExecutable = exe, GameName = "Noise", CompletedUtc = DateTime.UtcNow,
            Metrics = new ProofMetrics { FrameCount = 3000, AverageFps = fps, OnePercentLowFps = 80, FrametimeCvPercent = 5, SpikesPerMinute = 2 }
        };
        var before = Run(ProofPhase.Baseline, 100);
        var after = Run(ProofPhase.After, 106);
        // Without calibration, a 6% gain counts as improved.
        Assert.Equal(ProofVerdict.Improved, ProofEngineService.Compare(before, after, storage.NoiseFor("/games/noise.exe", ProofMethodology.Default)).Verdict);

        // The spreads match the pair's difference over its mean: 10/105 is 9.52% and 4/102 is
        // 3.92%. The floor averages them to 6.72%.
        storage.SaveNoise(ProofEngineService.MeasureNoise(Run(ProofPhase.NoiseCheck, 100), Run(ProofPhase.NoiseCheck, 110)));
        var floor = storage.SaveNoise(ProofEngineService.MeasureNoise(Run(ProofPhase.NoiseCheck, 100), Run(ProofPhase.NoiseCheck, 104)));

        Assert.Equal(2, floor.Calibrations);
        Assert.Equal((9.52 + 3.92) / 2, floor.AverageFpsSpread, 1);
        // The lookup still finds the floor when the path differs in case. A 6% gain lies within
        // 6.72%, so the verdict is Unchanged, which is a definite answer.
        var judged = ProofEngineService.Compare(before, after, storage.NoiseFor("/games/NOISE.exe", ProofMethodology.Default));
        Assert.Equal(ProofVerdict.Unchanged, judged.Verdict);
        Assert.False(judged.Inconclusive);
        // A floor holds for its own run length only.
        Assert.Equal(0, storage.NoiseFor("/games/noise.exe", ProofMethodology.WithDuration(60)).Calibrations);
        // 106 to 90 is a drop of about 16%, beyond the floor.
        Assert.Equal(ProofVerdict.Regressed, ProofEngineService.Compare(after, Run(ProofPhase.After, 90), floor).Verdict);
    }

    [Fact]
    public void ChronicleExplainsADropFromStoredRunsAndTheJournal()
    {
        var now = DateTime.UtcNow;
        var storage = new ProofStorageService(new LogService());
        var chronicle = new ChronicleService(new LogService());
        storage.Clear();
        ProofRun Run(DateTime when, double fps, double uncertainty) => new()
        {
            Phase = ProofPhase.Baseline, GameExecutable = "/games/fn.exe", GameName = "Fortnite", SceneKey = "match|zone", CompletedUtc = when,
            Metrics = new ProofMetrics
            {
                FrameCount = 9000, AverageFps = fps, OnePercentLowFps = fps * 0.7,
                UncertaintyPercent = new(StringComparer.OrdinalIgnoreCase) { ["average_fps"] = uncertainty, ["low_1"] = uncertainty }
            }
        };
        SystemFingerprint Fingerprint(DateTime when, int hz) => new()
        {
            TakenUtc = when, GpuName = "GPU", ScreenWidth = 2560, ScreenHeight = 1440, RefreshRate = hz
        };
        // The refresh rate goes from 165 to 60 Hz between the two runs; that is the change
        // reported as direct.
        chronicle.Record(Fingerprint(now.AddDays(-12), 165));
        chronicle.Record(Fingerprint(now.AddDays(-2), 60));
        storage.Save(Run(now.AddDays(-10), 200, 2));
        // 200 to 150 FPS is a 25% drop, far outside 2% uncertainty per run.
        storage.Save(Run(now, 150, 2));

        var report = Assert.Single(ChronicleService.Analyze(storage.Load(), chronicle.Load(), now));
        Assert.True(report.RegressionFound);
        Assert.Equal(ChronicleWeight.Direct, Assert.Single(report.Changes).Weight);
        Assert.Equal(Lang.T("Вот что изменилось в системе за это время. Настройки графики внутри игры программа не видит " +
            "— если в списке ничего не подходит, проверьте их.", "Here is what changed in the system meanwhile. The app cannot see in-game graphics settings " +
            "— if nothing here fits, check those."), report.Explanation);

        // With 20% uncertainty on each run, a 25% drop is within their combined margin.
        storage.Clear();
        storage.Save(Run(now.AddDays(-10), 200, 20));
        storage.Save(Run(now, 150, 20));
        var noisy = Assert.Single(ChronicleService.Analyze(storage.Load(), chronicle.Load(), now));
        Assert.False(noisy.RegressionFound);
        Assert.Empty(noisy.Changes);

        // A half-written journal or run history is left as it is, not replaced by the one new entry.
        File.WriteAllText(AppPaths.SystemJournalFile, "[{\"TakenUtc\":");
        File.WriteAllText(AppPaths.ProofRunsFile, "[{\"Phase\":");
        chronicle.Record(Fingerprint(now, 144));
        storage.Save(Run(now, 150, 2));
        Assert.Equal("[{\"TakenUtc\":", File.ReadAllText(AppPaths.SystemJournalFile));
        Assert.Equal("[{\"Phase\":", File.ReadAllText(AppPaths.ProofRunsFile));
        // The journal and run files live under the shared data root, so they are removed for later
        // tests.
        File.Delete(AppPaths.SystemJournalFile);
        storage.Clear();
    }

    [Fact]
    public async Task ResultsWaitInTheQueueUntilTheServerTakesThem()
    {
        var payload = new ProofTelemetryPayload { GameId = "cs2", Verdict = ProofVerdict.Improved };
        // Disposing the server first leaves a URL with nothing listening, so the submit fails and
        // the payload stays queued.
        var down = new CloudServerStub();
        down.Dispose();
        var offline = new ProofTelemetryService(new LogService(), new MelbeVelCloudBridge("1.0", AppPaths.Root, down.BaseUrl));
        Assert.False((await offline.QueueAndSubmitAsync(payload, CancellationToken.None)).Success);

        using var server = new CloudServerStub();
        // A new service over the same data root finds the queued payload and sends it.
        var online = new ProofTelemetryService(new LogService(), new MelbeVelCloudBridge("1.0", AppPaths.Root, server.BaseUrl));
        Assert.True((await online.FlushPendingAsync())!.Success);
        Assert.Equal("cs2", Assert.Single(server.Telemetry).GetProperty("gameId").GetString());
        // With the queue empty, a flush returns null rather than a result.
        Assert.Null(await online.FlushPendingAsync());
    }

    [Fact]
    public void PresentMonCsvParsingHoldsItsSelfCheck() => Assert.Empty(FrameCsvParser.SelfCheck());
}

public class VerifiedProfileTests
{
    /// <summary>An adapter whose captures measure the given FPS per phase and which records the restores.</summary>
    private sealed class Adapter(params double[] fps) : IVerifiedProfileAdapter
    {
        /// <summary>
        /// The counts let the test require exactly one restore and one release.
        /// </summary>
        public int Restores, Releases;
        private int _capture;
        public Task<bool> AcquireAsync(CancellationToken token) => Task.FromResult(true);
        public Task ReleaseAsync() { Releases++; return Task.CompletedTask; }
        public Task<VerifiedProfilePreflight> PreflightAsync(CancellationToken token)
            => Task.FromResult(new VerifiedProfilePreflight(true, true, "", "cs2", "CS2", "state-1", "match|de_dust2", "560.1", 42, 1));
        public Task<string> SelectCandidateAsync(CancellationToken token) => Task.FromResult("boost.timer");
        public Task<ProofRun> CaptureAsync(string phaseName, string experimentId, string actionId, string baselineKey, CancellationToken token)
            => Task.FromResult(new ProofRun
            {
                Phase = phaseName[0] == 'A' ? ProofPhase.Baseline : ProofPhase.After, GameExecutable = "cs2.exe",
                Metrics = new ProofMetrics { FrameCount = 6000, AverageFps = fps[_capture], OnePercentLowFps = fps[_capture++] * 0.7 }
            });
        public Task<SmartCoreTrial?> ApplyAsync(string actionId, string baselineKey, CancellationToken token)
            => Task.FromResult<SmartCoreTrial?>(new SmartCoreTrial { ActionId = actionId, BaselineStateKey = baselineKey, Changed = true });
        public Task<bool> RestoreAsync(SmartCoreTrial trial) { Restores++; return Task.FromResult(true); }
        public ProofComparison Compare(ProofRun baseline, ProofRun after) => ProofEngineService.Compare(baseline, after, null);
    }

    /// <summary>
    /// Captures read fps in order. In row one the gain repeats (120, 121) and the base holds (100,
    /// 101). In row two the third capture falls back to 101. In row three the last capture drifts
    /// from 100 to 115.
    /// </summary>
    [Theory]
    [InlineData(new[] { 100.0, 120, 121, 101 }, ProofVerdict.Improved, true)]
    [InlineData(new[] { 100.0, 120, 101, 100 }, ProofVerdict.Unknown, false)]
    [InlineData(new[] { 100.0, 120, 120, 115 }, ProofVerdict.Unknown, false)]
    public async Task OnlyARepeatedGainInARepeatedSceneIsVerifiedAndTheSettingIsAlwaysRestored(double[] fps, ProofVerdict verdict, bool saved)
    {
        // A fresh file per row keeps one row's saved profile out of another.
        var file = Path.Combine(Path.GetTempPath(), $"verified-{Guid.NewGuid():N}.json");
        var adapter = new Adapter(fps);
        var service = new VerifiedProfileService(adapter, file);

        var evidence = await service.RunAsync(new VerifiedProfileRequest("de_dust2 training route, low settings", true), CancellationToken.None);

        // Every row ends restored with four runs, whether or not the profile was saved.
        Assert.Equal((verdict, saved, true, 4), (evidence.Verdict, evidence.Saved, evidence.Restored, evidence.Runs.Count));
        Assert.Equal(saved, File.Exists(file));
        File.Delete(file);
        Assert.Equal((1, 1), (adapter.Restores, adapter.Releases));
        Assert.False(service.IsRunning);
        // A finished service refuses a second run even though it is no longer running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunAsync(new VerifiedProfileRequest("de_dust2", true), CancellationToken.None));
    }
}
