using System.Runtime.InteropServices;

namespace AlveRex.Services;

/// <summary>
/// Reads the graphics counters Windows 10 already publishes: the load on each process's
/// 3D engine and the memory its resources hold. Both are per process, which is what makes
/// them attributable — overlay software loads the GPU and graphics memory without using
/// any of the CPU or disk the rest of the collector watches.
/// </summary>
public sealed class GpuCounterProbe : IDisposable
{
    private const uint PdhFmtDouble = 0x00000200;
    /// <summary>
    /// PDH_MORE_DATA. The sizing call in ReadNamed expects exactly this status.
    /// </summary>
    private const uint PdhMoreData = unchecked((uint)0x800007D2);
    /// <summary>
    /// English counter paths are used so the names resolve whatever the display language of Windows
    /// is.
    /// </summary>
    private const string GpuUtilizationPath = @"\GPU Engine(*)\Utilization Percentage";
    private const string GpuDedicatedMemoryPath = @"\GPU Adapter Memory(*)\Dedicated Usage";

    private nint _query = nint.Zero;
    private nint _utilization = nint.Zero;
    private nint _dedicated = nint.Zero;
    private bool _primed;
    /// <summary>
    /// This is cleared and refilled on every Sample call, so it only ever holds the latest
    /// collection.
    /// </summary>
    private readonly Dictionary<int, double> _videoEncode = new();

    /// <summary>
    /// Video encode load per process, summed across that process's encode engines. The 3D
    /// figure belongs to the renderer and says nothing about who is encoding a stream, so
    /// scoring this by process is how a game that is only being recorded is told apart from
    /// one being told to record.
    /// </summary>
    public IReadOnlyDictionary<int, double> VideoEncodeByProcess => _videoEncode;

    /// <summary>False where the platform does not expose the counters at all, so callers know to omit rather than guess.</summary>
    public bool Available { get; private set; }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PdhAddEnglishCounterW(nint query, string counterPath, nint userData, out nint counter);

    [DllImport("pdh.dll", SetLastError = true)]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PdhGetFormattedCounterArrayW(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);

    [DllImport("pdh.dll", SetLastError = true)]
    private static extern uint PdhCloseQuery(nint query);

    public GpuCounterProbe()
    {
        try
        {
            // When the query cannot be opened, Available stays false and every later Sample
            // returns nulls.
            if (PdhOpenQueryW(null, nint.Zero, out _query) != 0)
            {
                return;
            }

            // Either can be missing independently — older drivers publish no per-process
            // GPU engine counter but still answer the adapter memory one — so neither
            // failure throws the whole probe away.
            var utilizationOk = PdhAddEnglishCounterW(_query, GpuUtilizationPath, nint.Zero, out _utilization) == 0;
            var dedicatedOk = PdhAddEnglishCounterW(_query, GpuDedicatedMemoryPath, nint.Zero, out _dedicated) == 0;
            Available = utilizationOk || dedicatedOk;
            if (!Available)
            {
                // Dispose also clears the handles. Available is already false at this point.
                Dispose();
            }
        }
        catch
        {
            Available = false;
        }
    }

    /// <summary>
    /// Utilisation summed over the 3D engines only — video decode and copy engines are a
    /// different kind of load and are not what competes with a game for the card.
    /// </summary>
    public (double? Utilization, double? DedicatedMb) Sample()
    {
        if (!Available)
        {
            return (null, null);
        }

        try
        {
            // Collection runs before the priming check, so the first call still records the
            // baseline that a later rate needs.
            if (PdhCollectQueryData(_query) != 0)
            {
                return (null, null);
            }

            // A rate counter has no meaningful value on its first collection, so priming
            // once avoids feeding a zero into the score at the start of every session.
            if (!_primed)
            {
                _primed = true;
                return (null, null);
            }

            double? utilization = null;
            // Cleared before reading, so a process that stopped encoding does not keep its old
            // figure.
            _videoEncode.Clear();
            if (_utilization != nint.Zero)
            {
                var readings = ReadNamed(_utilization);
                var total = 0.0;
                var found = false;
                foreach (var (instance, value) in readings)
                {
                    if (instance.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    {
                        total += value;
                        found = true;
                    }
                    else if (instance.Contains("engtype_VideoEncode", StringComparison.OrdinalIgnoreCase))
                    {
                        var owner = ProcessIdFromInstance(instance);
                        // Instances without a parsable process id are left out of the per-process
                        // map rather than filed under 0.
                        if (owner > 0)
                        {
                            // One process can own several encode engines, so their values are
                            // added together.
                            _videoEncode[owner] = _videoEncode.TryGetValue(owner, out var prior) ? prior + value : value;
                        }
                    }
                }
                // With no 3D instance the result stays null rather than 0, so "no data" is not
                // mistaken for an idle card.
                if (found)
                {
                    // Sums over several processes and engines can go past 100, hence the clamp.
                    utilization = Math.Clamp(total, 0, 100);
                }
            }

            double? dedicatedMb = null;
            if (_dedicated != nint.Zero)
            {
                // The adapter-wide dedicated memory is a single instance in practice, but
                // taking the largest is harmless and guards against multi-adapter boxes.
                var samples = ReadArray(_dedicated, _ => true);
                if (samples.Count > 0)
                {
                    // The counter reports bytes. Example: 4294967296 bytes / 1024 / 1024 = 4096
                    // MB.
                    dedicatedMb = samples.Max() / 1024.0 / 1024.0;
                }
            }

            return (utilization, dedicatedMb);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>Counter instance names carry the owning process id, so attribution needs no extra lookup.</summary>
    internal static int ProcessIdFromInstance(string instance)
    {
        if (string.IsNullOrEmpty(instance))
        {
            return 0;
        }
        // The instance is formed as "pid_<id>_luid_..." — the leading token is the process id;
        // the adapter luid digits that come after it are not.
        const string Marker = "pid_";
        if (!instance.StartsWith(Marker, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        var position = Marker.Length;
        // Only the digits immediately after the marker are taken. Example: "pid_1234_luid_0x..."
        // gives 1234.
        while (position < instance.Length && instance[position] is >= '0' and <= '9')
        {
            position++;
        }
        // An id with no digits, or one too large for int, returns 0.
        return position > Marker.Length
               && int.TryParse(instance[Marker.Length..position], out var id)
            ? id
            : 0;
    }

    private static List<double> ReadArray(nint counter, Func<string, bool> instanceFilter) =>
        ReadNamed(counter).Where(item => instanceFilter(item.Name)).Select(item => item.Value).ToList();

    private static List<(string Name, double Value)> ReadNamed(nint counter)
    {
        // Two-pass because PDH sizes the buffer itself: the first call reports how much
        // it needs and always fails, which is the documented way to obtain that size.
        var readings = new List<(string Name, double Value)>();
        uint bufferSize = 0;
        if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref bufferSize, out _, nint.Zero) != PdhMoreData
            || bufferSize == 0)
        {
            return readings;
        }

        // The second call is given the size the first call reported. If the instance set grows in
        // between, the second call fails and nothing is returned.
        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref bufferSize, out var itemCount, buffer) != 0)
            {
                return readings;
            }

            var itemSize = Marshal.SizeOf<PdhFmtCounterValueItem>();
            for (var i = 0; i < itemCount; i++)
            {
                var item = Marshal.PtrToStructure<PdhFmtCounterValueItem>(buffer + i * itemSize);
                // Entries whose status is not success are skipped rather than read as zero.
                if (item.Value.CStatus != 0)
                {
                    continue;
                }
                // The instance name is kept with each value, since the value alone cannot
                // say which process it belongs to.
                var instance = item.Name != nint.Zero ? Marshal.PtrToStringUni(item.Name) ?? "" : "";
                var sample = item.Value.DoubleValue;
                // NaN and infinite values are dropped so they cannot poison the sums and the Max.
                if (double.IsNaN(sample) || double.IsInfinity(sample))
                {
                    continue;
                }
                readings.Add((instance, sample));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return readings;
    }

    public void Dispose()
    {
        // A zeroed query means the probe is already disposed, so a second Dispose does nothing.
        if (_query == nint.Zero)
        {
            return;
        }
        try
        {
            PdhCloseQuery(_query);
        }
        catch
        {
        }
        _query = nint.Zero;
        _utilization = nint.Zero;
        _dedicated = nint.Zero;
        Available = false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValue
    {
        public uint CStatus;
        /// <summary>
        /// Explicit padding keeps the double at offset 8, matching the native union layout.
        /// </summary>
        public uint Padding;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PdhFmtCounterValueItem
    {
        public nint Name;
        public PdhFmtCounterValue Value;
    }
}
