using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Tests;

public class TuningTests
{
    private static readonly LogService Log = new();

    [Fact]
    public async Task DeepCleanFindsOldLargeFilesAndTotalsThemByCategory()
    {
        // Each file is megabytes × 1 MiB + 1 byte, just over the 1 MiB minimum used below.
        // notes.txt is 1 byte and falls under it.
        var root = Directory.CreateTempSubdirectory("deepclean-").FullName;
        var old = DateTime.UtcNow.AddDays(-400);
        void Write(string relative, int megabytes, DateTime when)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[megabytes * 1024 * 1024 + 1]);
            File.SetLastWriteTimeUtc(path, when);
            File.SetLastAccessTimeUtc(path, when);
        }
        Write("Videos/trip.mp4", 3, old);
        Write("Videos/clips/match.mkv", 2, old);
        Write("Downloads/setup.zip", 4, old);
        Write("Downloads/notes.txt", 0, old);
        // Large but written today, so it fails the 180-day age rule.
        Write("Downloads/fresh.iso", 5, DateTime.UtcNow);

        // Limiting the roots to the temp folder keeps the scan from touching real files or
        // programs.
        var service = new DeepCleanService(Log, new GameCatalogService(Log)) { FileRoots = [root], ProgramRoots = [] };
        var report = await service.ScanAsync(new DeepCleanScanOptions(180, 1024 * 1024, IncludeLeftovers: false, IncludePrograms: false));

        Assert.Equal(["match.mkv", "setup.zip", "trip.mp4"], report.Items.Select(item => item.Name).Order());
        Assert.All(report.Items, item => Assert.Equal(DeepCleanKind.File, item.Kind));
        // The count covers every file looked at, including the two that were skipped.
        Assert.Equal(5, report.InspectedFiles);
        var totals = report.Items.GroupBy(item => item.Group).ToDictionary(group => group.Key, group => group.Sum(item => item.Bytes));
        Assert.Equal(2, totals.Count);
        // trip.mp4 and match.mkv share a group: (3 MiB + 1) + (2 MiB + 1) = 5 MiB + 2 bytes.
        Assert.Equal(5L * 1024 * 1024 + 2, totals[report.Items.Single(item => item.Name == "trip.mp4").Group]);
        Assert.Equal(report.Items.Sum(item => item.Bytes), report.TotalBytes);
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", "C:\\Program Files\\App\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\App\\uninstall.exe /S", "C:\\Program Files\\App\\uninstall.exe", "/S")]
    [InlineData("MsiExec.exe /X{12345678-1234-1234-1234-123456789012}", "MsiExec.exe", "/X{12345678-1234-1234-1234-123456789012}")]
    [InlineData("C:\\Tools\\remove.cmd --all", "C:\\Tools\\remove.cmd", "--all")]
    public void UninstallCommandIsSplitIntoProgramAndArguments(string command, string file, string arguments)
        => Assert.Equal((file, arguments), DeepCleanService.SplitCommand(command));

    [Fact]
    public void TrimDeletesOnlyExpiredUnprotectedRestorePointsInsideTheBackupFolder()
    {
        var backups = new BackupService(Log);
        var folders = new List<string>();
        // The points are 40 to 62 days old, with index 0 the newest. Index 20 gets a label and
        // index 21 an applied action, which both protect them.
        for (var index = 0; index < 23; index++)
        {
            var (folder, manifest) = backups.Create("universal", "balanced", new HardwareProfile());
            manifest.CreatedUtc = DateTimeOffset.UtcNow.AddDays(-40 - index);
            if (index == 20) manifest.Label = "before the driver update";
            if (index == 21) manifest.Actions.Add(new ActionBackupRecord { ActionId = "a", ActionName = "a", Applied = true });
            backups.Save(folder, manifest);
            folders.Add(folder);
        }
        var outside = Directory.CreateTempSubdirectory("not-a-backup-").FullName;
        var mine = backups.List().Where(item => folders.Contains(item.FolderPath)).ToList();
        // This copy is 90 days old but its folder lies outside the backup folder, so it must
        // survive.
        mine.Add(mine[^1] with { Id = Guid.NewGuid().ToString("N"), FolderPath = outside, CreatedUtc = DateTimeOffset.UtcNow.AddDays(-90) });

        var kept = backups.Trim(mine);

        // Only the oldest unprotected point is deleted.
        Assert.False(Directory.Exists(folders[22]));
        Assert.All(folders.Take(22), folder => Assert.True(Directory.Exists(folder)));
        Assert.True(Directory.Exists(outside));
        // 22 surviving backups plus the outside entry make 23.
        Assert.Equal(23, kept.Count);
        Directory.Delete(outside);
        folders.Take(22).ToList().ForEach(folder => Directory.Delete(folder, true));
    }

    private static List<ProTweakItem> Catalog(HardwareProfile hardware, out ProOptimizationService pro)
    {
        var registry = new RegistryService(Log);
        var admin = new AdminService(Log);
        pro = new ProOptimizationService(Log, registry, new PowerPlanService(Log), new NetworkTuningService(Log),
            new ExtremeOptimizationService(Log, registry, admin), admin, () => null, () => true, () => false);
        return pro.CreateCatalog(hardware).ToList();
    }

    [Fact]
    public void DeepTuningPresetsNestAndNeverTickBlockedLinkedOrManualItems()
    {
        // 8 GB of RAM with a battery. Maximum must leave out mem_paging_executive on this
        // hardware.
        var items = Catalog(new HardwareProfile { RamGb = 8, HasBattery = true }, out var pro);
        HashSet<string> Pick(ProPreset preset)
        {
            pro.ApplyPreset(items, preset);
            return items.Where(item => item.IsSelected).Select(item => item.Id).ToHashSet();
        }
        var basic = Pick(ProPreset.Base);
        var optimal = Pick(ProPreset.Optimal);
        var maximum = Pick(ProPreset.Maximum);
        var extreme = Pick(ProPreset.Extreme);
        var network = Pick(ProPreset.Network);

        Assert.NotEmpty(basic);
        // Each preset must strictly add to the one before it.
        Assert.True(basic.IsProperSubsetOf(optimal) && optimal.IsProperSubsetOf(maximum) && maximum.IsProperSubsetOf(extreme));
        Assert.DoesNotContain("mem_paging_executive", maximum);
        Assert.DoesNotContain("power_ultimate", extreme);
        Assert.Contains("component_vbs", extreme);
        // Items with a Route, the services category and these four ids must never be ticked by any
        // preset.
        var neverPicked = items.Where(item => item.Route is not null || item.CategoryId == "services" || item.Id is "perf_hags" or "gpu_disable_mpo" or "clean_dx_shader" or "legacy_directplay");
        Assert.All(neverPicked, item => Assert.True(!extreme.Contains(item.Id) && !network.Contains(item.Id), item.Id));
        // Network may tick only items in the network category.
        Assert.All(network, id => Assert.Equal("network", items.Single(item => item.Id == id).CategoryId));
        Assert.Contains("net_interface_latency", network);
        Assert.DoesNotContain("perf_game_dvr_policy", network);
    }

    [Fact]
    public void APresetClearsTheTicksOfTheOneBefore()
    {
        var items = Catalog(new HardwareProfile { RamGb = 32 }, out var pro);
        pro.ApplyPreset(items, ProPreset.Extreme);
        // Applying Base after Extreme must leave exactly the available Base items ticked, with
        // none carried over.
        pro.ApplyPreset(items, ProPreset.Base);
        Assert.All(items, item => Assert.Equal(item.BasePreset && item.IsAvailable, item.IsSelected));
        // At 32 GB this item is available, so it is part of the check above.
        Assert.Contains(items, item => item.Id == "mem_paging_executive" && item.IsAvailable);
    }
}
