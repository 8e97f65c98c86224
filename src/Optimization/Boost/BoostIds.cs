/*
 * Holds the string identifiers of 33 boost actions as compile-time constants. Each value is
 * dotted: the prefix boost, a group segment (session, power, cpu, background, memory, io, gpu,
 * net, stream, extreme, headroom or stutter), then a hyphenated name. All 33 values are distinct,
 * so any of them can key a lookup. Because they are const, referencing assemblies embed the values
 * at compile time, so changing one means rebuilding those callers.
 */
namespace AlveRex.Optimization.Boost;

public static class BoostIds
{
    public const string GamePriority = "boost.session.game-priority";
    public const string GameHighQos = "boost.session.game-highqos";
    public const string GameMemoryPriority = "boost.session.game-memory-priority";
    /// <summary>
    /// Has the same trailing name as GpuBackgroundHold, and only the group segment tells them
    /// apart.
    /// </summary>
    public const string BackgroundHold = "boost.session.background-hold";
    public const string BackgroundDynamic = "boost.session.background-dynamic";
    public const string PowerSessionPlan = "boost.power.session-plan";
    public const string PowerBatteryGuard = "boost.power.battery-guard";
    public const string ForegroundQuantum = "boost.cpu.foreground-quantum";
    public const string EsportsCpuSets = "boost.cpu.esports-cpusets";
    public const string TimerResolution = "boost.cpu.timer-resolution";
    public const string StartupAdvice = "boost.background.startup-advice";
    public const string MaintenanceHold = "boost.background.maintenance-hold";
    public const string MemoryPressureTrim = "boost.memory.pressure-trim";
    public const string PagefileGuard = "boost.memory.pagefile-guard";
    /// <summary>
    /// Its group segment is io, not storage or memory.
    /// </summary>
    public const string LowDiskSpace = "boost.io.low-disk-space";
    public const string GpuBackgroundHold = "boost.gpu.background-hold";
    public const string VramPressure = "boost.gpu.vram-pressure";
    public const string NetworkGameQos = "boost.net.game-qos";
    public const string NetworkBackgroundShaper = "boost.net.background-shaper";
    public const string NetworkRouteReport = "boost.net.route-report";
    public const string NetworkLocalSegment = "boost.net.local-segment";
    public const string NetworkGuardShape = "boost.net.guard-shape";
    public const string NetworkBufferbloat = "boost.net.bufferbloat";
    public const string NetworkWireless = "boost.net.wireless";
    public const string StreamEncoderGuard = "boost.stream.encoder-guard";
    public const string ExtremeDefenderExclusion = "boost.extreme.defender-exclusion";
    public const string ExtremeUpdateHold = "boost.extreme.update-hold";
    public const string ExtremeServiceHold = "boost.extreme.service-hold";
    public const string HeadroomMemoryProfile = "boost.headroom.memory-profile";
    public const string HeadroomMemoryChannels = "boost.headroom.memory-channels";
    public const string HeadroomResizableBar = "boost.headroom.resizable-bar";
    public const string HeadroomCpuBoost = "boost.headroom.cpu-boost";
    public const string StutterRescue = "boost.stutter.rescue";
}
