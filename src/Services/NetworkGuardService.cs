using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Watches the ping to the game server during a session. A spike is a reply well above the
/// session's usual ping; each is matched against what the link and the programs on this PC were
/// doing at that moment, to name its cause: a program whose I/O matches the link traffic, a full
/// uplink or downlink, Wi-Fi, or else the route.
/// </summary>
public sealed class NetworkGuardService(LogService log)
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// These are compared with Process.ProcessName, which has no .exe suffix. A match makes the
    /// cause StreamUpload, which TryGetShapeTarget never offers.
    /// </summary>
    private static readonly string[] StreamApps = ["obs64", "obs32", "obs", "streamlabs", "streamlabs obs", "xsplit.core"];

    private readonly object _gate = new();
    private readonly List<double> _calm = [];
    private readonly List<NetworkSpikeEvent> _events = [];
    private readonly HashSet<string> _shaped = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _culpritIds = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<int, (string Name, ulong Bytes)> _io = [];
    private int _gameProcessId;
    private string _adapter = "";
    private double _downCapacity, _upCapacity;
    private bool _wireless;
    private long _rx, _tx;
    private DateTime _started, _lastAt;
    private int _samples, _underTwoMs;
    private Spike? _open;

    public bool Active { get; private set; }

    public void Start(GameProcessCandidate game, double downloadMbps, double uploadMbps)
    {
        var adapterName = NetworkTuningService.FindActiveAdapterName() ?? "";
        var adapter = FindAdapter(adapterName);
        var io = ReadProcessIo();
        lock (_gate)
        {
            // A new Start drops the previous session's spikes and shaped names.
            _calm.Clear(); _events.Clear(); _shaped.Clear(); _culpritIds.Clear();
            (_open, _samples, _underTwoMs, _gameProcessId) = (null, 0, 0, game.ProcessId);
            (_downCapacity, _upCapacity, _adapter) = (downloadMbps, uploadMbps, adapterName);
            _wireless = adapter?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            (_rx, _tx) = ReadBytes(adapter);
            _io = io;
            _started = _lastAt = DateTime.UtcNow;
            Active = true;
        }
        log.Info(Lang.T("Сетевой сторож запущен", "Network Guard started"), $"{game.DisplayName}; ↓{downloadMbps:0.#} ↑{uploadMbps:0.#} Mbps; {(_wireless ? "Wi-Fi" : adapterName)}");
    }

    /// <summary>
    /// Takes one live sample. Only replies from the game server count; the link and process
    /// counters are read on every call so each spike is judged by the last interval alone.
    /// </summary>
    public void Feed(RealtimeLatencySnapshot sample)
    {
        // The check is repeated under the lock because Stop may run while the counters are read;
        // the counters are read outside the lock so it is not held across process enumeration.
        if (!Active) return;
        var now = DateTime.UtcNow;
        var (rx, tx) = ReadBytes(FindAdapter(_adapter));
        var io = ReadProcessIo();
        lock (_gate)
        {
            if (!Active) return;
            // The interval is floored at half a second so two calls close together do not inflate
            // the rates. For example, 1 MB over 0.1 s would read as 80 Mbps; with the floor it
            // reads as 16.
            var seconds = Math.Max(0.5, (now - _lastAt).TotalSeconds);
            // A counter that fell, for example after the adapter changed, yields zero instead of a
            // negative delta.
            long rxDelta = Math.Max(0, rx - _rx), txDelta = Math.Max(0, tx - _tx);
            var previous = _io;
            (_rx, _tx, _io, _lastAt) = (rx, tx, io, now);
            if (!sample.IsGameEndpoint || sample.CurrentMs is not { } ms) return;
            _samples++;
            if (ms < 2) _underTwoMs++;
            // The baseline is the median of the calm window once it holds five replies, taking the
            // upper middle for an even count; until then every reply counts as calm. A reply is a
            // spike when it exceeds the baseline plus the larger of 30 ms and half the baseline: a
            // 40 ms baseline gives a limit of 70, a 100 ms baseline gives 150.
            var baseline = _calm.Count >= 5 ? _calm.Order().ElementAt(_calm.Count / 2) : (double?)null;
            if (baseline is not { } usual || ms <= usual + Math.Max(30, usual * 0.5))
            {
                // Only calm replies enter the window, so a long spike cannot raise its own
                // baseline; the window keeps the 30 most recent.
                _calm.Add(ms);
                if (_calm.Count > 30) _calm.RemoveAt(0);
                CloseSpike();
                return;
            }

            var at = (now - _started).TotalSeconds;
            // A spike keeps the baseline of its first reply; later spike replies only extend it.
            _open ??= new Spike { AtSecond = at, BaselineMs = usual };
            _open.LastSecond = at + seconds;
            _open.Loss = Math.Max(_open.Loss, sample.LossAvailable ? sample.PacketLossPercent : 0);
            // The cause fields are rewritten only at a new or equal peak; PeakMs starts at zero,
            // so the first spike reply always sets them.
            if (ms < _open.PeakMs) return;
            _open.PeakMs = ms;
            // The cause is read at the peak: what the link and the programs did in that interval.
            double down = rxDelta * 8 / seconds / 1e6, up = txDelta * 8 / seconds / 1e6;
            double? downUse = _downCapacity > 0 ? down / _downCapacity : null, upUse = _upCapacity > 0 ? up / _upCapacity : null;
            // A program counts only when its I/O is of the link's size: far more is disk, not network.
            var linkBytes = rxDelta + txDelta;
            // A process counts only if the previous snapshot had the same id under the same name,
            // so a reused id is not read as a jump; the game itself never counts. With no
            // candidate, FirstOrDefault yields Id 0, a null name and 0 bytes.
            var top = io.Where(item => item.Key != _gameProcessId && previous.TryGetValue(item.Key, out var old) && old.Name == item.Value.Name)
                .Select(item => (Id: item.Key, item.Value.Name, Bytes: (double)(item.Value.Bytes - previous[item.Key].Bytes)))
                .Where(item => item.Bytes > 0 && item.Bytes <= linkBytes * 3.0)
                .OrderByDescending(item => item.Bytes).FirstOrDefault();
            var share = linkBytes > 0 ? Math.Min(1, top.Bytes / linkBytes) : 0;
            // An unknown direction counts as half used: download at 0.2 with upload unknown gives
            // 1 − 0.5 = 0.5.
            var calm = 1 - Math.Max(downUse ?? 0.5, upUse ?? 0.5);
            // Culprit is cleared so a program named at an earlier peak does not stay on a spike
            // whose new peak has another cause.
            _open.Down = down; _open.Up = up; _open.DownUse = downUse; _open.UpUse = upUse; _open.Culprit = "";
            // The order of these checks decides the cause. A program needs at least 1 Mbps on the
            // link and 40% of its bytes; after that come the uplink at 80% and the downlink at
            // 85%. A null utilization compares false, so unknown capacity skips those two
            // branches.
            if (down + up >= 1 && share >= 0.4)
            {
                var stream = StreamApps.Contains(top.Name, StringComparer.OrdinalIgnoreCase);
                (_open.Cause, _open.Culprit, _open.Confidence) = (stream ? NetworkSpikeCause.StreamUpload : NetworkSpikeCause.LocalProgram, top.Name, share);
                _culpritIds[top.Name] = top.Id;
                _open.Evidence = Lang.T($"{top.Name}: {share:P0} трафика канала (↓{down:0.0} ↑{up:0.0} Мбит/с)", $"{top.Name}: {share:P0} of the link traffic (↓{down:0.0} ↑{up:0.0} Mbps)");
            }
            else if (upUse >= 0.8)
                (_open.Cause, _open.Confidence, _open.Evidence) = (NetworkSpikeCause.UplinkSaturated, Math.Min(1, upUse.Value),
                    Lang.T($"отдача {up:0.0} из {_upCapacity:0.#} Мбит/с", $"upload {up:0.0} of {_upCapacity:0.#} Mbps"));
            else if (downUse >= 0.85)
                (_open.Cause, _open.Confidence, _open.Evidence) = (NetworkSpikeCause.DownlinkSaturated, Math.Min(1, downUse.Value),
                    Lang.T($"приём {down:0.0} из {_downCapacity:0.#} Мбит/с", $"download {down:0.0} of {_downCapacity:0.#} Mbps"));
            else
                (_open.Cause, _open.Confidence, _open.Evidence) = (_wireless ? NetworkSpikeCause.Wireless : NetworkSpikeCause.Path, Math.Clamp(calm, 0, 1),
                    Lang.T($"канал спокоен: ↓{down:0.0} ↑{up:0.0} Мбит/с", $"the link is calm: ↓{down:0.0} ↑{up:0.0} Mbps"));
        }
    }

    /// <summary>
    /// A program (not a stream) that lined up with at least two spikes and is not held back yet.
    /// </summary>
    public NetworkShapeTarget? TryGetShapeTarget()
    {
        lock (_gate)
        {
            // The open spike is included and names already shaped are skipped. On a tie the name
            // met first wins, because OrderByDescending is stable.
            var group = AllEvents().Where(item => item.Cause == NetworkSpikeCause.LocalProgram && !_shaped.Contains(item.Culprit))
                .GroupBy(item => item.Culprit, StringComparer.OrdinalIgnoreCase)
                .Where(item => item.Count() >= 2)
                .OrderByDescending(item => item.Count()).FirstOrDefault();
            // Returns null if no id was recorded for the name; the id is the one seen at that
            // name's latest peak.
            return group is not null && _culpritIds.TryGetValue(group.Key, out var id)
                ? new NetworkShapeTarget(group.Key, id, group.Count(), group.Average(item => item.Confidence), group.Last().Evidence)
                : null;
        }
    }

    public void MarkShaped(string processName)
    {
        lock (_gate) _shaped.Add(processName);
    }

    /// <summary>
    /// Most replies under 2 ms cannot come from a real server: a tunnel on this PC answers them.
    /// </summary>
    public NetworkGuardReport BuildReport()
    {
        // Tunnelled needs five samples with more than half of them under 2 ms: 6 of 10 gives 12 >
        // 10 and counts, while 5 of 10 does not.
        lock (_gate)
            return new NetworkGuardReport
            {
                Minutes = (DateTime.UtcNow - _started).TotalMinutes,
                OverWireless = _wireless,
                CapacityKnown = _downCapacity > 0 && _upCapacity > 0,
                MeasurementTunnelled = _samples >= 5 && _underTwoMs * 2 > _samples,
                GameEndpointSamples = _samples,
                Events = AllEvents().ToArray(),
                ShapedProcesses = _shaped.ToArray(),
            };
    }

    public void Stop()
    {
        lock (_gate)
        {
            CloseSpike();
            Active = false;
        }
        log.Info(Lang.T("Сетевой сторож остановлен", "Network Guard stopped"), $"spikes={_events.Count}; samples={_samples}");
    }

    /// <summary>
    /// The open spike appears as an event without being closed, so Feed can still extend it.
    /// </summary>
    private IEnumerable<NetworkSpikeEvent> AllEvents() => _open is null ? _events : _events.Append(_open.ToEvent(_wireless));

    private void CloseSpike()
    {
        if (_open is null) return;
        _events.Add(_open.ToEvent(_wireless));
        _open = null;
    }

    private static NetworkInterface? FindAdapter(string name)
    {
        // Matching is exact and case-sensitive; an empty or unknown name gives null, and ReadBytes
        // then returns zeros.
        try { return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Name == name); }
        catch (NetworkInformationException) { return null; }
    }

    private static (long Received, long Sent) ReadBytes(NetworkInterface? adapter)
    {
        try
        {
            var stats = adapter?.GetIPStatistics();
            return stats is null ? (0, 0) : (stats.BytesReceived, stats.BytesSent);
        }
        catch (NetworkInformationException) { return (0, 0); }
    }

    /// <summary>All I/O bytes per process (socket traffic counts there too); processes that cannot be opened are skipped.</summary>
    private static Dictionary<int, (string Name, ulong Bytes)> ReadProcessIo()
    {
        var result = new Dictionary<int, (string Name, ulong Bytes)>();
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                var handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                if (handle == IntPtr.Zero) continue;
                try
                {
                    if (GetProcessIoCounters(handle, out var counters))
                        result[process.Id] = (process.ProcessName, counters.ReadBytes + counters.WriteBytes + counters.OtherBytes);
                }
                finally { CloseHandle(handle); }
            }
        return result;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>IO_COUNTERS: three operation counts, then read, write and other bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        /// <summary>
        /// Field order and widths must stay as they are: the sequential layout maps them onto
        /// IO_COUNTERS in this order.
        /// </summary>
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
    }

    private sealed class Spike
    {
        public double AtSecond, LastSecond, BaselineMs, PeakMs, Loss, Down, Up, Confidence;
        public double? DownUse, UpUse;
        public NetworkSpikeCause Cause;
        public string Culprit = "", Evidence = "";

        public NetworkSpikeEvent ToEvent(bool wireless) => new()
        {
            AtSecond = AtSecond, BaselineMs = BaselineMs, PeakMs = PeakMs, DurationSeconds = LastSecond - AtSecond, LossPercent = Loss,
            DownMbps = Down, UpMbps = Up, DownloadUtilization = DownUse, UploadUtilization = UpUse, Cause = Cause, Culprit = Culprit,
            Confidence = Confidence, Evidence = Evidence, OverWireless = wireless,
        };
    }
}
