using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Reads the machine's settled memory and graphics configuration for the
/// passive recommendations. Nothing is changed here, and nothing is done
/// more than once every fifteen minutes: the values move only when the
/// machine itself is reconfigured, so repeating the full advisor on every
/// navigation would answer the same question over and over.
/// </summary>
public static partial class HeadroomProbe
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(15);
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static HeadroomSnapshot _cached = HeadroomSnapshot.Unknown;
    private static DateTime _cachedUtc = DateTime.MinValue;

    [GeneratedRegex("0x[0-9a-fA-F]+")]
    private static partial Regex HexValueRegex();

    /// <summary>The most recent snapshot, <see cref="HeadroomSnapshot.Unknown"/> before the first read.</summary>
    public static HeadroomSnapshot Current => _cached;

    /// <summary>
    /// Returns the cached snapshot unless it has expired or <paramref name="force"/>
    /// is set. Serialized so two concurrent callers cannot start the same
    /// probe twice - the PowerShell start-up cost is not something to pay
    /// twice in parallel.
    /// </summary>
    public static async Task<HeadroomSnapshot> ReadAsync(bool force, CancellationToken cancellationToken = default)
    {
        // Fast path without the gate: a fresh snapshot is returned without waiting behind a probe
        // already in flight.
        if (!force && DateTime.UtcNow - _cachedUtc < CacheLifetime)
        {
            return _cached;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate, since a caller that waited may find the snapshot
            // refreshed by the one ahead of it.
            if (!force && DateTime.UtcNow - _cachedUtc < CacheLifetime)
            {
                return _cached;
            }

            // The three reads run one after another, so the worst case is the sum of their
            // timeouts: 30 + 45 seconds of PowerShell plus the powercfg calls.
            var memory = await ReadMemoryAsync(cancellationToken);
            var resizableBar = await ReadResizableBarAsync(cancellationToken);
            var (perfBoost, maxCpu) = await ReadProcessorLimitsAsync(cancellationToken);

            _cached = new HeadroomSnapshot(
                memory.RatedMhz,
                memory.ConfiguredMhz,
                memory.Kind,
                memory.ModuleCount,
                memory.SlotCount,
                resizableBar,
                perfBoost,
                maxCpu);
            // Stamped only after every read has returned; a throw leaves the previous snapshot and
            // its time in place, so the next call probes again.
            _cachedUtc = DateTime.UtcNow;
            return _cached;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than swallowed by the catch below, so a caller that
            // gave up does not receive a stale snapshot as if it were an answer.
            throw;
        }
        catch
        {
            // The snapshot is advisory: a failed probe must never take the
            // rest of the application down with it.
            return _cached;
        }
        finally
        {
            Gate.Release();
        }
    }

    private readonly record struct MemoryFacts(
        int RatedMhz,
        int ConfiguredMhz,
        string Kind,
        int ModuleCount,
        int SlotCount);

    /// <summary>
    /// Rated and configured speed, the memory type, and the number of free
    /// slots on the board - the one fact a second module decision rests on.
    /// </summary>
    private static async Task<MemoryFacts> ReadMemoryAsync(CancellationToken cancellationToken)
    {
        // Speeds take the maximum over modules that report one, so a zero from one module does not
        // hide another's value; the type comes from the first module only.
        const string script = """
            $m = @(Get-CimInstance Win32_PhysicalMemory -ErrorAction Stop)
            $array = @(Get-CimInstance Win32_PhysicalMemoryArray -ErrorAction SilentlyContinue)
            $slots = ($array | Measure-Object MemoryDevices -Sum).Sum
            $rated = ($m | Where-Object { $_.Speed -gt 0 } | Measure-Object Speed -Maximum).Maximum
            $configured = ($m | Where-Object { $_.ConfiguredClockSpeed -gt 0 } | Measure-Object ConfiguredClockSpeed -Maximum).Maximum
            $type = ($m | Select-Object -First 1).SMBIOSMemoryType
            $kind = switch ($type) { 26 { 'DDR4' } 34 { 'DDR5' } 24 { 'DDR3' } default { '' } }
            [pscustomobject]@{
                Rated = [int]$rated
                Configured = [int]$configured
                Kind = "$kind"
                Modules = [int]$m.Count
                Slots = [int]$slots
            } | ConvertTo-Json -Compress
            """;

        var result = await RunPowerShellAsync(script, TimeSpan.FromSeconds(30), cancellationToken);
        if (!result.Success || result.StandardOutput.Length == 0)
        {
            // Default gives zero for every count and a null Kind, so callers must treat zero as
            // "not known" rather than as a real reading.
            return default;
        }

        try
        {
            using var document = JsonDocument.Parse(result.StandardOutput);
            var root = document.RootElement;
            return new MemoryFacts(
                ReadInt(root, "Rated"),
                ReadInt(root, "Configured"),
                root.TryGetProperty("Kind", out var kind) ? kind.GetString() ?? "" : "",
                ReadInt(root, "Modules"),
                ReadInt(root, "Slots"));
        }
        catch
        {
            // Malformed or non-object output is reported the same way as a failed run.
            return default;
        }
    }

    /// <summary>
    /// Whether the discrete adapter has a memory window of at least 1 GiB -
    /// the Resizable BAR condition. Approximate in corners the running-time
    /// reader cannot see, as documented on <see cref="HeadroomSnapshot.ResizableBarActive"/>.
    /// </summary>
    private static async Task<bool?> ReadResizableBarAsync(CancellationToken cancellationToken)
    {
        // Prints exactly one of on, off or unknown; any other output, including an error text,
        // becomes null below. The threshold 1073741824 is 1 GiB.
        const string script = """
            $gpu = @(Get-CimInstance Win32_VideoController -ErrorAction Stop |
                Where-Object { $_.PNPDeviceID -like 'PCI\VEN_*' })
            if ($gpu.Count -eq 0) { 'unknown'; exit }
            $keys = @(Get-CimInstance Win32_PnPAllocatedResource -ErrorAction Stop |
                Where-Object {
                    $_.Dependent.DeviceID -in @($gpu | ForEach-Object { $_.PNPDeviceID }) -and
                    $_.Antecedent.CimClass.CimClassName -eq 'Win32_DeviceMemoryAddress'
                } | ForEach-Object { [uint64]$_.Antecedent.StartingAddress })
            if ($keys.Count -eq 0) { 'unknown'; exit }
            $all = @(Get-CimInstance Win32_DeviceMemoryAddress -ErrorAction Stop)
            $max = [uint64]0
            $matched = 0
            foreach ($k in $keys) {
                $m = $all | Where-Object { [uint64]$_.StartingAddress -eq $k } | Select-Object -First 1
                if ($null -eq $m) { continue }
                $matched++
                $size = [uint64]$m.EndingAddress - [uint64]$m.StartingAddress + 1
                if ($size -gt $max) { $max = $size }
            }
            if ($matched -eq 0) { 'unknown'; exit }
            if ($max -ge 1073741824) { 'on' } else { 'off' }
            """;

        var result = await RunPowerShellAsync(script, TimeSpan.FromSeconds(45), cancellationToken);

        // Success is not checked here: a failed run leaves output that matches neither word and so
        // yields null.
        return result.StandardOutput.Trim().ToLowerInvariant() switch
        {
            "on" => true,
            "off" => false,
            _ => null
        };
    }

    /// <summary>
    /// The boost mode and maximum processor state of the current plan. When a
    /// temporary performance plan is the active one, the PERFBOOSTMODE and
    /// PROCTHROTTLEMAX values would be the plan's own overrides, not the
    /// installation's chosen settings, so nothing is reported.
    /// </summary>
    private static async Task<(bool? PerfBoost, int MaxCpu)> ReadProcessorLimitsAsync(CancellationToken cancellationToken)
    {
        var temporaryPlanActive = await IsTemporaryPlanActiveAsync(cancellationToken);
        if (temporaryPlanActive)
        {
            // Reporting them anyway would show the plan's values where the
            // user's values are actually stored: a wrong answer delivered
            // confidently, which this tool never does on purpose.
            return (null, 0);
        }

        var perfBoost = await QueryPowerValueAsync("PERFBOOSTMODE", cancellationToken);
        var maxCpu = await QueryPowerValueAsync("PROCTHROTTLEMAX", cancellationToken);

        // The plan value is passed through unchanged: any nonzero boost mode counts as on, and a
        // missing maximum state becomes 0, meaning not read.
        return (perfBoost.HasValue ? perfBoost.Value != 0 : null, maxCpu ?? 0);
    }

    private static async Task<bool> IsTemporaryPlanActiveAsync(CancellationToken cancellationToken)
    {
        var active = await ProcessRunner.RunAsync(
            "powercfg.exe",
            "/getactivescheme",
            TimeSpan.FromSeconds(10),
            cancellationToken);
        // A plain substring match on the active scheme's output; a failed powercfg run yields no
        // text and counts as no temporary plan.
        return active.StandardOutput.Contains("melbevel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The AC value of one power setting on the current plan, decimal. powercfg
    /// prints the two indices in order AC then DC as the last two hex values,
    /// so the second to last one is the mains value - the one that matters
    /// for the decisions below.
    /// </summary>
    private static async Task<int?> QueryPowerValueAsync(string alias, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(
            "powercfg.exe",
            $"/query SCHEME_CURRENT SUB_PROCESSOR {alias}",
            TimeSpan.FromSeconds(10),
            cancellationToken);
        if (!result.Success)
        {
            return null;
        }

        var matches = HexValueRegex().Matches(result.StandardOutput);
        // With fewer than two hex values the AC and DC pair cannot be told apart, so nothing is
        // guessed.
        if (matches.Count < 2)
        {
            return null;
        }

        // Value[2..] drops the "0x" prefix, which the hex parse does not accept. Example:
        // "0x00000064" parses to 100.
        return int.TryParse(
            matches[^2].Value[2..],
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// A missing, non-numeric or out-of-range field reads as 0, the same value the failure paths
    /// use.
    /// </summary>
    private static int ReadInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : 0;

    private static Task<ProcessResult> RunPowerShellAsync(string script, TimeSpan timeout, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(
            "powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {ProcessRunner.EncodePowerShell(script)}",
            timeout,
            cancellationToken);
}
