using System.Text.Json;
using AlveRex.Core;
using Microsoft.Win32;

namespace AlveRex.Services;

/// <summary>Outcome of putting Discord's saved files back; the skipped ones stay in the backup for another try.</summary>
public sealed record DiscordRestoreResult(bool BackupFound, string BackupPath, int SkippedCaptureSelectionFiles, int SkippedPackages);

/// <summary>
/// Discord's streaming compatibility restore. The backup folder holds a manifest.json listing each
/// saved file or package folder (Kind "capture" for capture-selection files, "package" for Discord
/// packages) with its original path and its copy. A restore copies every copy back; what cannot be
/// written (Discord holds it open, the copy is gone) is counted as skipped and kept in the manifest,
/// and the backup is removed once nothing is left.
/// </summary>
public sealed class DiscordStreamingService(LogService log)
{
    public sealed record BackupEntry(string Kind, string OriginalPath, string BackupPath);

    private static string ManifestPath => Path.Combine(AppPaths.DiscordStreamingBackup, "manifest.json");

    public bool HasBackup => File.Exists(ManifestPath);

    public Task<DiscordRestoreResult> RestoreAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        if (!HasBackup) return new DiscordRestoreResult(false, AppPaths.DiscordStreamingBackup, 0, 0);
        var entries = JsonSerializer.Deserialize<List<BackupEntry>>(File.ReadAllText(ManifestPath)) ?? [];
        var skipped = new List<BackupEntry>();
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (Directory.Exists(entry.BackupPath)) CopyFolder(entry.BackupPath, entry.OriginalPath);
                else File.Copy(entry.BackupPath, entry.OriginalPath, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Warning(Lang.T("Файл Discord не возвращён", "A Discord file was not restored"), entry.OriginalPath + ": " + ex.Message);
                skipped.Add(entry);
            }
        }
        if (skipped.Count == 0) Directory.Delete(AppPaths.DiscordStreamingBackup, true);
        else File.WriteAllText(ManifestPath, JsonSerializer.Serialize(skipped));
        return new DiscordRestoreResult(true, AppPaths.DiscordStreamingBackup,
            skipped.Count(entry => entry.Kind == "capture"), skipped.Count(entry => entry.Kind == "package"));
    }, cancellationToken);

    /// <summary>Names of the active playback and recording devices Windows lists for Discord to use.</summary>
    public IReadOnlyList<string> ReadAudioDevices()
    {
        var names = new List<string>();
        try
        {
            foreach (var flow in new[] { "Render", "Capture" })
            {
                using var devices = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\{flow}");
                foreach (var id in devices?.GetSubKeyNames() ?? [])
                {
                    using var device = devices!.OpenSubKey(id);
                    using var properties = device?.OpenSubKey("Properties");
                    // DeviceState 1 is an active endpoint; the friendly name is PKEY_Device_FriendlyName.
                    if (device?.GetValue("DeviceState") is int state && state == 1
                        && properties?.GetValue("{a45c254e-df1c-4efd-8020-67d146a850e0},14") is string name)
                        names.Add(name);
                }
            }
        }
        catch (Exception ex) { log.Warning(Lang.T("Аудиоустройства не прочитаны", "Audio devices could not be read"), ex.Message); }
        return names;
    }

    private static void CopyFolder(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }
}
