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
        Write("Downloads/fresh.iso", 5, DateTime.UtcNow);

        var service = new DeepCleanService(Log, new GameCatalogService(Log)) { FileRoots = [root], ProgramRoots = [] };
        var report = await service.ScanAsync(new DeepCleanScanOptions(180, 1024 * 1024, IncludeLeftovers: false, IncludePrograms: false));

        Assert.Equal(["match.mkv", "setup.zip", "trip.mp4"], report.Items.Select(item => item.Name).Order());
        Assert.All(report.Items, item => Assert.Equal(DeepCleanKind.File, item.Kind));
        Assert.Equal(5, report.InspectedFiles);
        var totals = report.Items.GroupBy(item => item.Group).ToDictionary(group => group.Key, group => group.Sum(item => item.Bytes));
        Assert.Equal(2, totals.Count);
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
        mine.Add(mine[^1] with { Id = Guid.NewGuid().ToString("N"), FolderPath = outside, CreatedUtc = DateTimeOffset.UtcNow.AddDays(-90) });

        var kept = backups.Trim(mine);

        Assert.False(Directory.Exists(folders[22]));
        Assert.All(folders.Take(22), folder => Assert.True(Directory.Exists(folder)));
        Assert.True(Directory.Exists(outside));
        Assert.Equal(23, kept.Count);
        Directory.Delete(outside);
        folders.Take(22).ToList().ForEach(folder => Directory.Delete(folder, true));
    }
}
