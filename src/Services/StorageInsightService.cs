/*
 * Describes the drive that holds a given executable: its media kind, bus type, free and total
 * space, and a low-space flag. AnalyzeAsync resolves the path root and returns a cached result if
 * it is less than five minutes old. Otherwise it reads DriveInfo, asks PowerShell for partition
 * and disk details, and stores the result through Remember. Once a root is resolved, failures give
 * an empty StorageInsight that is cached as well.
 */
using System.IO;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class StorageInsightService(LogService log)
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keys ignore case, so "c:\" and "C:\" share an entry.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset ValidUntil, StorageInsight Value)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public async Task<StorageInsight> AnalyzeAsync(string executablePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return new StorageInsight();
        }

        string root;
        try
        {
            // For example, "C:\Games\x.exe" gives "C:\"; a relative path is resolved against the
            // current directory first.
            root = Path.GetPathRoot(Path.GetFullPath(executablePath)) ?? string.Empty;
        }
        catch
        {
            return new StorageInsight();
        }

        if (string.IsNullOrWhiteSpace(root))
        {
            return new StorageInsight();
        }

        if (_cache.TryGetValue(root, out var cached) && cached.ValidUntil > DateTimeOffset.UtcNow)
        {
            return cached.Value;
        }

        try
        {
            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                return Remember(root, new StorageInsight());
            }

            var media = string.Empty;
            var bus = string.Empty;
            try
            {
                // For example, "D:\" becomes "D".
                var letter = drive.Name.TrimEnd('\\').TrimEnd(':');
                var script = "$ErrorActionPreference='Stop'; $p=Get-Partition -DriveLetter '" + letter + "'|Select-Object -First 1; $d=$p|Get-Disk; $x=Get-PhysicalDisk|Where-Object DeviceId -eq $d.Number|Select-Object -First 1; [pscustomobject]@{MediaType=if($x){[string]$x.MediaType}else{[string]$d.FriendlyName};BusType=[string]$d.BusType}|ConvertTo-Json -Compress";
                // The query is limited to five seconds and passed as an encoded command.
                var result = await ProcessRunner.RunAsync("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + ProcessRunner.EncodePowerShell(script), TimeSpan.FromSeconds(5), cancellationToken);
                if (result.Success && !string.IsNullOrWhiteSpace(result.StandardOutput))
                {
                    using var json = JsonDocument.Parse(result.StandardOutput);
                    var kind = json.RootElement.TryGetProperty("MediaType", out var mediaElement) ? mediaElement.GetString() : null;
                    var interconnect = json.RootElement.TryGetProperty("BusType", out var busElement) ? busElement.GetString() : null;
                    var combined = kind + " " + interconnect;
                    // Both texts are searched with NVMe first, then SSD, then HDD, so MediaType
                    // "SSD" with BusType "NVMe" yields "NVMe".
                    media = combined.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe" : combined.Contains("SSD", StringComparison.OrdinalIgnoreCase) ? "SSD" : combined.Contains("HDD", StringComparison.OrdinalIgnoreCase) ? "HDD" : string.Empty;
                    // An NVMe bus is reported as PCIe, and unlisted bus types stay blank.
                    bus = interconnect?.Trim() switch { "NVMe" => "PCIe", "SATA" => "SATA", "USB" => "USB", "RAID" => "RAID", _ => "" };
                }
            }
            catch (Exception ex)
            {
                // A failed query leaves media and bus empty, but space figures are still reported.
                log.Warning("Тип накопителя определить не удалось", ex.Message);
            }

            var freeSpace = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            var totalSpace = drive.TotalSize / 1024d / 1024d / 1024d;
            // Low space means free space below the larger of 20 GiB or a tenth of the total: for
            // 500 GiB the threshold is 50, and for 100 GiB it is 20.
            var insight = new StorageInsight { Available = true, Drive = drive.Name, MediaType = media, BusType = bus, FreeSpaceGb = freeSpace, TotalSpaceGb = totalSpace, LowSpace = freeSpace < Math.Max(20, totalSpace * 0.10) };
            return Remember(root, insight);
        }
        catch (Exception ex)
        {
            log.Warning("Накопитель игры определить не удалось", ex.Message);
            return Remember(root, new StorageInsight());
        }
    }

    private StorageInsight Remember(string root, StorageInsight value)
    {
        // The expiry is set from the time of storing, so every result, including an empty one,
        // stays valid for five minutes.
        _cache[root] = (DateTimeOffset.UtcNow + CacheDuration, value);
        return value;
    }
}
