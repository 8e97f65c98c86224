/*
 * Samples CPU load, physical memory, process count and network latency into one
 * SystemMetricsSnapshot, and adds the active power plan and a storage analysis from the injected
 * services. CaptureAsync moves the work onto the thread pool, where CaptureCoreAsync reads system
 * CPU times twice 450 ms apart and turns the idle share of that interval into a busy percentage.
 * SampleCpuAndMemory offers the same CPU calculation without the wait: the caller keeps the
 * previous CpuTimes between calls and passes it back by reference. Any failure except cancellation
 * is logged and turned into an empty snapshot.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class SystemMetricsService
{
    private readonly LogService _log;
    private readonly PowerPlanService _powerPlan;
    private readonly StorageInsightService _storage;

    public SystemMetricsService(LogService log, PowerPlanService powerPlan, StorageInsightService storage)
    {
        _log = log;
        _powerPlan = powerPlan;
        _storage = storage;
    }

    public Task<SystemMetricsSnapshot> CaptureAsync(
        RealtimeLatencySnapshot? live,
        PingStatistics? baseline,
        string? gameExecutable,
        CancellationToken cancellationToken = default)
    {
        // The token passed to Task.Run stops the work from starting at all if it is already
        // cancelled; the P/Invoke calls, the delay and the process enumeration then run off the
        // caller's thread.
        return Task.Run(() => CaptureCoreAsync(live, baseline, gameExecutable, cancellationToken), cancellationToken);
    }

    private async Task<SystemMetricsSnapshot> CaptureCoreAsync(
        RealtimeLatencySnapshot? live,
        PingStatistics? baseline,
        string? gameExecutable,
        CancellationToken cancellationToken)
    {
        try
        {
            var startCpu = ReadCpuTimes();
            // The delay is the measurement window between the two CPU readings, so shortening it
            // makes the percentage noisier; cancellation here throws and is rethrown below.
            await Task.Delay(450, cancellationToken);
            var endCpu = ReadCpuTimes();
            var cpu = CalculateCpuUsage(startCpu, endCpu);

            var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            var memoryAvailable = GlobalMemoryStatusEx(ref memory);
            // Bytes become GiB by three divisions by 1024, e.g. 17179869184 bytes gives 16.0; if
            // the native call fails both values are 0, so UsedRamGb is also 0.
            var totalGb = memoryAvailable ? memory.TotalPhysical / 1024d / 1024d / 1024d : 0;
            var freeGb = memoryAvailable ? memory.AvailablePhysical / 1024d / 1024d / 1024d : 0;

            var powerMode = await _powerPlan.GetActiveGuidAsync(cancellationToken);
            var storage = await _storage.AnalyzeAsync(gameExecutable, cancellationToken);

            // Ping prefers the live average, then the live current value, then the baseline
            // average; live packet loss is used only when the live sample says loss is available,
            // otherwise the baseline value or 0.
            return new SystemMetricsSnapshot
            {
                Available = true,
                CpuUsagePercent = Math.Clamp(cpu, 0, 100),
                UsedRamGb = Math.Max(0, totalGb - freeGb),
                TotalRamGb = totalGb,
                BackgroundProcessCount = CountProcesses(),
                PingMs = live?.AverageMs ?? live?.CurrentMs ?? baseline?.AverageMs,
                JitterMs = live?.JitterMs ?? baseline?.JitterMs,
                PacketLossPercent = live is { LossAvailable: true } ? live.PacketLossPercent : baseline?.PacketLossPercent ?? 0,
                PowerMode = string.IsNullOrWhiteSpace(powerMode) ? "Обычный режим" : "Схема питания определена",
                Storage = storage
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it instead of an empty snapshot.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warning("Показатели системы временно недоступны", ex.Message);
            // Available is not set to true here, which lets callers tell a failed capture from a
            // real one.
            return new SystemMetricsSnapshot();
        }
    }

    private static int CountProcesses()
    {
        var count = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Process ids up to 4 and any process named Idle are left out of the count.
                    if (process.Id > 4 && !process.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                        count++;
                }
                catch
                {
                    // A process can disappear between enumeration and access.
                }
            }
        }
        return count;
    }

    private static CpuTimes ReadCpuTimes()
    {
        // On failure the all-zero default is returned; SampleCpuAndMemory treats that value as no
        // reading.
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return default;

        return new CpuTimes(ToUInt64(idle), ToUInt64(kernel), ToUInt64(user));
    }

    private static double CalculateCpuUsage(CpuTimes start, CpuTimes end)
    {
        var idle = end.Idle - start.Idle;
        var system = end.Kernel - start.Kernel + (end.User - start.User);
        // Example: idle grew by 300, kernel by 400 and user by 200, so system is 600 and usage is
        // (1 - 300/600) * 100 = 50; a zero system delta returns 0 instead of dividing by zero.
        return system == 0 ? 0 : (1 - idle / (double)system) * 100;
    }

    /// <summary>
    /// Joins the two 32-bit halves, e.g. High 1 and Low 5 give 4294967301.
    /// </summary>
    private static ulong ToUInt64(FileTime value) => (ulong)value.High << 32 | value.Low;

    /// <summary>
    /// The first call, with previous still default, returns a null CPU value and only stores the
    /// reading; later calls measure over the time since the previous call. Memory load is the
    /// percentage the OS reports directly.
    /// </summary>
    internal static (double? CpuUsagePercent, double? MemoryLoadPercent) SampleCpuAndMemory(ref CpuTimes previous)
    {
        var current = ReadCpuTimes();
        double? cpu = previous != default && current != default
            ? Math.Clamp(CalculateCpuUsage(previous, current), 0, 100)
            : null;
        // The new reading is stored even when it is default, so after a failed read the next call
        // also returns null CPU.
        previous = current;

        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        double? load = GlobalMemoryStatusEx(ref memory) ? memory.MemoryLoad : null;
        return (cpu, load);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    private struct FileTime
    {
        public uint Low;
        public uint High;
    }

    /// <summary>
    /// Field order and sizes follow the native memory status structure, and Length must be set to
    /// its size before each call, as done at both call sites.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    internal readonly record struct CpuTimes(ulong Idle, ulong Kernel, ulong User);
}
