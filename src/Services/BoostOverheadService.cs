using System.Diagnostics;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The program's own cost, measured on its process the same way as any other: processor time over
/// an interval divided by the core count, plus working set, private memory and threads.
/// </summary>
public sealed class BoostOverheadService(LogService log)
{
    public async Task<BoostOverheadSample> MeasureAsync(bool monitoringActive, int intervalMs, CancellationToken cancellationToken = default)
    {
        using var process = Process.GetCurrentProcess();
        var cpuBefore = process.TotalProcessorTime;
        var clock = Stopwatch.StartNew();
        await Task.Delay(Math.Max(100, intervalMs), cancellationToken);
        process.Refresh();
        var cpu = (process.TotalProcessorTime - cpuBefore).TotalMilliseconds / clock.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;
        var sample = new BoostOverheadSample
        {
            CpuPercent = Math.Round(Math.Max(0, cpu), 2),
            WorkingSetMb = process.WorkingSet64 / 1048576d,
            PrivateMemoryMb = process.PrivateMemorySize64 / 1048576d,
            ThreadCount = process.Threads.Count,
            MonitoringActive = monitoringActive
        };
        log.Info(Lang.T("Собственная нагрузка измерена", "Own overhead measured"), sample.Text);
        return sample;
    }
}
