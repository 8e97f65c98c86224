/*
 * Turns the boost system's enums into bilingual labels and #RRGGBB accent colours, and defines the
 * data that boost offers work with. A BoostAction carries its user-facing texts plus an Evaluate
 * delegate; that delegate receives a BoostContext and returns a BoostEligibility with a reason.
 * The BoostContext bundles hardware, settings, metrics, a BottleneckReport and many measured
 * values, and derives pressures and flags from them on every read. BottleneckReport gets its Title
 * and AccentHex from BoostText, so the labels follow whatever Primary holds.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// Every method maps an enum value through a switch expression, and Lang.T takes the Russian text
/// first and the English second. The discard arm catches every value not listed, so an enum member
/// that has no arm of its own gets that fallback text.
/// </summary>
public static class BoostText
{
    /// <summary>
    /// Any category not named here, Stream included, gets the Stream label.
    /// </summary>
    public static string Category(BoostCategory value) => value switch
    {
        BoostCategory.Session => Lang.T("Игровая сессия", "Game session"),
        BoostCategory.Power => Lang.T("Питание", "Power"),
        BoostCategory.CpuScheduling => Lang.T("Планировщик CPU", "CPU scheduling"),
        BoostCategory.Background => Lang.T("Фоновая нагрузка", "Background load"),
        BoostCategory.Memory => Lang.T("Память", "Memory"),
        BoostCategory.Storage => Lang.T("Накопитель и IO", "Storage and IO"),
        BoostCategory.Gpu => Lang.T("Видеокарта", "Graphics"),
        BoostCategory.Network => Lang.T("Сеть", "Network"),
        _ => Lang.T("Стрим", "Stream")
    };

    /// <summary>
    /// Only None and Low have their own labels; every other risk value reads as medium risk.
    /// </summary>
    public static string Risk(BoostRisk value) => value switch
    {
        BoostRisk.None => Lang.T("без риска", "no risk"),
        BoostRisk.Low => Lang.T("низкий риск", "low risk"),
        _ => Lang.T("средний риск", "medium risk")
    };

    /// <summary>
    /// Advice and Session are named; every other scope is shown as persistent and revertible.
    /// </summary>
    public static string Scope(BoostScope value) => value switch
    {
        BoostScope.Advice => Lang.T("рекомендация", "advice"),
        BoostScope.Session => Lang.T("на время игры", "for the game session"),
        _ => Lang.T("постоянно, с откатом", "persistent, revertible")
    };

    /// <summary>
    /// Values other than None, ReadBack and Counter are labelled as a Proof Engine before/after
    /// comparison.
    /// </summary>
    public static string Verification(BoostVerification value) => value switch
    {
        BoostVerification.None => Lang.T("проверять нечего", "nothing to verify"),
        BoostVerification.ReadBack => Lang.T("чтение значения обратно", "value read back"),
        BoostVerification.Counter => Lang.T("счётчик системы", "system counter"),
        _ => Lang.T("Proof Engine до/после", "Proof Engine before/after")
    };

    /// <summary>
    /// Any status not listed falls through to the "not measured yet" text.
    /// </summary>
    public static string Status(BoostProofStatus value) => value switch
    {
        BoostProofStatus.Testing => Lang.T("проверяется", "testing"),
        BoostProofStatus.ProvenGood => Lang.T("подтверждено Proof Engine", "proven by Proof Engine"),
        BoostProofStatus.Neutral => Lang.T("без измеримого эффекта", "no measurable effect"),
        BoostProofStatus.ProvenBad => Lang.T("подтверждённо вредит", "proven harmful"),
        _ => Lang.T("ещё не измерялось", "not measured yet")
    };

    /// <summary>
    /// Unlisted statuses share the muted default colour, the same one BottleneckAccent uses for a
    /// kind it does not list.
    /// </summary>
    public static string StatusAccent(BoostProofStatus value) => value switch
    {
        BoostProofStatus.ProvenGood => "#4FE8C4",
        BoostProofStatus.ProvenBad => "#FF6B8A",
        BoostProofStatus.Neutral => "#8B96B4",
        BoostProofStatus.Testing => "#FFB866",
        _ => "#6E6890"
    };

    /// <summary>
    /// Every named kind gets its own label; any other value, such as the default of an unset
    /// Primary, reads as "not determined".
    /// </summary>
    public static string Bottleneck(BottleneckKind kind) => kind switch
    {
        BottleneckKind.CpuBound => Lang.T("Упирается в процессор", "CPU-bound"),
        BottleneckKind.GpuBound => Lang.T("Упирается в видеокарту", "GPU-bound"),
        BottleneckKind.RamLimited => Lang.T("Не хватает оперативной памяти", "RAM-limited"),
        BottleneckKind.VramLimited => Lang.T("Не хватает видеопамяти", "VRAM-limited"),
        BottleneckKind.StorageLimited => Lang.T("Упирается в накопитель", "Storage-limited"),
        BottleneckKind.NetworkSensitive => Lang.T("Чувствительно к сети", "Network-sensitive"),
        BottleneckKind.BackgroundLimited => Lang.T("Мешает фоновая нагрузка", "Background-limited"),
        BottleneckKind.Mixed => Lang.T("Смешанное ограничение", "Mixed bottleneck"),
        BottleneckKind.Streaming => Lang.T("Игра вместе со стримом", "Streaming workload"),
        BottleneckKind.MemoryBandwidthLimited => Lang.T("Упирается в скорость памяти", "Memory-bandwidth-limited"),
        _ => Lang.T("Ограничение не определено", "Bottleneck not determined")
    };

    public static string BottleneckAccent(BottleneckKind kind) => kind switch
    {
        BottleneckKind.CpuBound => "#A9B7FF",
        BottleneckKind.GpuBound => "#D85CFF",
        BottleneckKind.RamLimited => "#55E6C1",
        BottleneckKind.VramLimited => "#7BE0FF",
        BottleneckKind.StorageLimited => "#FFD36B",
        BottleneckKind.NetworkSensitive => "#FF9F6B",
        BottleneckKind.BackgroundLimited => "#FF5F82",
        BottleneckKind.Streaming => "#FF4FD8",
        BottleneckKind.MemoryBandwidthLimited => "#5CE1E6",
        BottleneckKind.Mixed => "#8D73FF",
        _ => "#6E6890"
    };
}

/// <summary>
/// Результат анализа ограничения: по замеру Proof Engine или по анализу системы.
/// Ничего не пишет в систему.
/// </summary>
public sealed class BottleneckReport
{
    /// <summary>
    /// Left unset, this keeps the enum's default value, and Unknown relies on that.
    /// </summary>
    public BottleneckKind Primary { get; init; }

    public IReadOnlyList<BottleneckKind> Secondary { get; init; } = [];

    public string Explanation { get; init; } = "";

    /// <summary>True — Primary взят из реального прогона Proof Engine, а не из анализа системы.</summary>
    public bool MeasuredFromProof { get; init; }

    public double Confidence { get; init; }

    /// <summary>
    /// Title and AccentHex are computed from Primary on each read, so they always match the current
    /// label and colour tables.
    /// </summary>
    public string Title => BoostText.Bottleneck(Primary);

    public string AccentHex => BoostText.BottleneckAccent(Primary);

    /// <summary>
    /// True when the kind is either the primary limit or one of the secondary ones; a report with
    /// Primary GpuBound and Secondary [VramLimited] answers true for both kinds.
    /// </summary>
    public bool Is(BottleneckKind kind) => Primary == kind || Secondary.Contains(kind);

    public string SourceText => MeasuredFromProof
        ? Lang.T("по замеру Proof Engine", "from a Proof Engine run")
        : Lang.T("по анализу системы", "from the system scan");

    /// <summary>
    /// Shared instance for a PC that has not been scanned: only Explanation is set, so Primary is
    /// the enum default, Confidence is 0 and MeasuredFromProof is false. Lang.T picks the text
    /// once, when the static property is initialised, not on each read.
    /// </summary>
    public static BottleneckReport Unknown { get; } = new()
    {
        Explanation = Lang.T(
            "Нужен анализ ПК.",
            "The PC needs a scan.")
    };
}

/// <summary>Можно ли предложение применить прямо сейчас, и почему.</summary>
public sealed record BoostEligibility(bool Eligible, string Reason)
{
    /// <summary>
    /// A positive verdict may leave out its reason, while a refusal must always give one.
    /// </summary>
    public static BoostEligibility Yes(string reason = "") => new(true, reason);

    public static BoostEligibility No(string reason) => new(false, reason);
}

/// <summary>
/// Describes one boost offer: the texts shown to the user, its risk, scope and verification kind,
/// and the rule that decides whether it can run now. Risk, Scope and Verification default to Low,
/// Session and ReadBack when the initialiser omits them.
/// </summary>
public sealed class BoostAction
{
    public required string Id { get; init; }

    public required BoostCategory Category { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string Conditions { get; init; }

    public required string Contraindications { get; init; }

    public required string ExpectedEffect { get; init; }

    public BoostRisk Risk { get; init; } = BoostRisk.Low;

    public required string RollbackText { get; init; }

    public BoostScope Scope { get; init; } = BoostScope.Session;

    public BoostVerification Verification { get; init; } = BoostVerification.ReadBack;

    public bool RequiresRestart { get; init; }

    public bool RequiresElevation { get; init; }

    /// <summary>
    /// Called with a filled BoostContext; the returned BoostEligibility says whether the action
    /// applies and why.
    /// </summary>
    public required Func<BoostContext, BoostEligibility> Evaluate { get; init; }
}

/// <summary>
/// Данные для условий предложений: железо, игра, питание, ресурсы, сеть, накопитель.
/// </summary>
public sealed class BoostContext
{
    public required HardwareProfile Hardware { get; init; }

    public required AppSettings Settings { get; init; }

    public required SystemMetricsSnapshot Metrics { get; init; }

    public required BottleneckReport Bottleneck { get; init; }

    public GameProcessCandidate? Game { get; init; }

    public bool StreamActive { get; init; }

    public bool IsAdministrator { get; init; }

    public bool ExtremeArmed { get; init; }

    public bool ProUnlocked { get; init; }

    public bool IsLaptop { get; init; }

    public bool OnBattery { get; init; }

    public int PhysicalCores { get; init; }

    public int LogicalCores { get; init; }

    public bool HybridCpu { get; init; }

    /// <summary>
    /// True when the CPU mixes core types or when its cache layout reports more than one domain.
    /// </summary>
    public bool HasCoreChoice => HybridCpu || CacheLayout.MultiDomain;

    public double RamTotalGb { get; init; }

    public double RamUsedGb { get; init; }

    public double CommitPercent { get; init; }

    public double PagefileSizeGb { get; init; }

    /// <summary>
    /// Treated as system-managed unless the caller sets it otherwise.
    /// </summary>
    public bool PagefileAutomatic { get; init; } = true;

    public double? GpuLoadPercent { get; init; }

    public double? VramUsedMb { get; init; }

    public double? VramTotalMb { get; init; }

    public double? PingMs { get; init; }

    public double? JitterMs { get; init; }

    public double? PacketLossPercent { get; init; }

    public bool LocalNetworkClean { get; init; }

    public bool LocalSegmentMeasured { get; init; }

    public int FirstProblemHop { get; init; }

    public double BufferbloatMs { get; init; }

    public bool WirelessLink { get; init; }

    public int BackgroundProcessCount { get; init; }

    /// <summary>
    /// Falls back to "balanced" when no game is set or the game has no optimisation class.
    /// </summary>
    public string GameClass => Game?.OptimizationClass ?? "balanced";

    /// <summary>
    /// Zero unless both VRAM figures are present and positive; otherwise used/total as a percentage
    /// clamped to 0–100. For example, 6000 of 8000 MB gives 75, and a reading of 9000 of 8000 MB
    /// gives 100.
    /// </summary>
    public double VramPressurePercent => VramTotalMb is > 0 && VramUsedMb is > 0
        ? Math.Clamp(VramUsedMb.Value / VramTotalMb.Value * 100, 0, 100)
        : 0;

    /// <summary>
    /// Only the total is checked here: 12 of 16 GB gives 75, and a total of 0 yields 0 instead of
    /// dividing by zero.
    /// </summary>
    public double RamPressurePercent => RamTotalGb > 0
        ? Math.Clamp(RamUsedGb / RamTotalGb * 100, 0, 100)
        : 0;

    /// <summary>
    /// A missing GPU load counts as not saturated; 97 percent and above counts as saturated.
    /// </summary>
    public bool GpuSaturated => GpuLoadPercent is >= 97;

    /// <summary>
    /// Solid state when the game drive's media type contains NVMe or SSD in any letter case, or
    /// when the hardware profile reports the system drive as solid state.
    /// </summary>
    public bool SolidStateGameDrive =>
        Storage.MediaType.Contains("NVMe", StringComparison.OrdinalIgnoreCase)
        || Storage.MediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase)
        || Hardware.IsSolidStateSystemDrive;

    /// <summary>
    /// Storage, Headroom and CacheLayout start with default instances, so SolidStateGameDrive and
    /// HasCoreChoice have an object to read even when the caller sets none.
    /// </summary>
    public StorageInsight Storage { get; init; } = new();

    public HeadroomSnapshot Headroom { get; init; } = HeadroomSnapshot.Unknown;

    public CpuCacheLayout CacheLayout { get; init; } = CpuCacheLayout.Unknown;

    public string ProblemZoneText { get; init; } = "";

    public IReadOnlyList<string> LimitableBackground { get; init; } = [];

    public IReadOnlyList<string> ProtectedProcesses { get; init; } = [];
}
