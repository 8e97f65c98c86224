using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Tests;

/// <summary>
/// The first commit's own checks of its rules; each returns the list of rules that broke.
/// </summary>
public class SelfCheckTests
{
    /// <summary>
    /// Each SelfCheck returns the rules that broke, so a failing Assert.Empty lists them by name
    /// instead of reporting a bare false.
    /// </summary>
    [Fact]
    public void FortniteRendererChoiceIsOnlyEverMovedToPerformanceMode() => Assert.Empty(FortniteConfigService.SelfCheck());

    [Fact]
    public void InputLagFindingsAndTheirApplyToTheGameConfig() => Assert.Empty(InputLagService.SelfCheck());

    [Fact]
    public void GpuThatNeverReachesItsClocksIsFlagged() => Assert.Empty(GpuClockProbe.SelfCheck());

    [Fact]
    public void StreamEncodersAreClassifiedAsHardwareOrSoftware() => Assert.Empty(StreamEncoderProbe.SelfCheck());

    [Fact]
    public void MemoryThrashingRule() => Assert.Empty(MemoryPressureProbe.SelfCheck());

    [Fact]
    public void CacheRichCpuDomainIsChosen() => Assert.Empty(CpuTopologyProbe.SelfCheck());

    /// <summary>
    /// The generic collection's check runs on its int instantiation.
    /// </summary>
    [Fact]
    public void BulkReplaceRaisesOneReset() => Assert.Empty(BulkObservableCollection<int>.SelfCheck());

    [Fact]
    public void BackgroundMotionLoopsAreClosed() => Assert.Empty(AuroraMotion.SelfCheck());

    [Fact]
    public void EternalScoreRules() => Assert.Empty(EternalScoreService.SelfCheck());

    [Fact]
    public void OldRestorePointsAreTrimmedButProtectedOnesStay() => Assert.Empty(BackupService.SelfCheck());

    [Fact]
    public void ChronicleTellsRealDropsFromNoise() => Assert.Empty(ChronicleService.SelfCheck());

    [Fact]
    public void ProPromiseStaysUnderTheMachineCeiling() => Assert.Empty(ProValueService.SelfCheck());

    [Fact]
    public void AntiCheatWrappersAreNotTakenForGames() => Assert.Empty(GameDiscoveryService.SelfCheck());

    [Fact]
    public void Source2GameStatesAreRead() => Assert.Empty(Source2GameStateService.SelfCheck());

    [Fact]
    public void StreamModeCoreSplitPrioritiesAndJournal() => Assert.Empty(StreamBoostService.SelfCheck());

    [Fact]
    public void LicenceTierRulesHold() => Assert.Empty(LicenseService.SelfCheck());

    [Fact]
    public void StreamPipelineStagesAreDiagnosed() => Assert.Empty(StreamPipelineService.SelfCheck());
}
