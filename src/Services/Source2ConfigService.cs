using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Edits a Source 2 video config (CS2 cs2_video.txt, Dota 2 video.txt: lines of "key" "value")
/// after keeping a hashed backup of the file, and puts that backup back. Backup and restore work
/// on any settings file, so the Unreal ini of other games is kept the same way.
/// </summary>
public sealed partial class Source2ConfigService(LogService log)
{
    [GeneratedRegex("^(?<head>\\s*\"(?<key>[^\"]+)\"\\s+\")(?<value>[^\"]*)\"")]
    private static partial Regex SettingLine();

    /// <summary>
    /// The profile's settings for a Source 2 game. Quality levels are NeverRaise: the profile may
    /// lower a setting but never lifts one the player already runs lower.
    /// </summary>
    public static IReadOnlyList<Source2Setting> SettingsFor(string gameId, OptimizationProfile profile)
    {
        var vsync = new Source2Setting("setting.mat_vsync", "0", Lang.T("VSync добавляет задержку ввода", "VSync adds input delay"));
        if (!gameId.Equals("cs2", StringComparison.OrdinalIgnoreCase)) return [vsync];
        string Level(int value, int max) => Math.Clamp(value, 0, max).ToString(CultureInfo.InvariantCulture);
        string quality = Lang.T("уровень качества профиля ", "profile quality level ") + profile.Name;
        return
        [
            vsync,
            new("setting.r_low_latency", "1", Lang.T("режим низкой задержки", "low latency mode")),
            new("setting.msaa_samples", (profile.AntiAliasingQuality <= 0 ? 0 : 1 << Math.Min(profile.AntiAliasingQuality, 3)).ToString(CultureInfo.InvariantCulture), quality, true),
            new("setting.videocfg_shadow_quality", Level(profile.ShadowQuality, 3), quality, true),
            new("setting.videocfg_texture_detail", Level(profile.TextureQuality, 2), quality, true),
            new("setting.videocfg_particle_detail", Level(profile.EffectsQuality, 3), quality, true),
            new("setting.videocfg_ao_detail", Level(profile.GlobalIlluminationQuality, 2), quality, true),
            new("setting.shaderquality", Level(profile.ShadingQuality, 1), quality, true)
        ];
    }

    /// <summary>
    /// Writes the settings into the text: an existing key keeps its line layout and only its value
    /// changes; a missing key goes in before the closing brace. A NeverRaise setting is skipped
    /// when both values are numbers and the target is higher than the current one.
    /// </summary>
    public static (string Text, IReadOnlyList<Source2Change> Changes) Merge(string text, IReadOnlyList<Source2Setting> settings)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        var changes = new List<Source2Change>();
        foreach (var setting in settings)
        {
            int index = lines.FindIndex(line => SettingLine().Match(line) is { Success: true } m
                && m.Groups["key"].Value.Equals(setting.Key, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                int close = lines.FindLastIndex(line => line.Trim() == "}");
                lines.Insert(close < 0 ? lines.Count : close, $"\t\"{setting.Key}\"\t\t\"{setting.Value}\"");
                changes.Add(new Source2Change(setting.Key, "", setting.Value, setting.Reason));
                continue;
            }
            var match = SettingLine().Match(lines[index]);
            var from = match.Groups["value"].Value;
            if (from == setting.Value) continue;
            if (setting.NeverRaise && double.TryParse(from, NumberStyles.Float, CultureInfo.InvariantCulture, out var current)
                && double.TryParse(setting.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var target) && target > current)
                continue;
            lines[index] = match.Groups["head"].Value + setting.Value + "\"" + lines[index][match.Length..];
            changes.Add(new Source2Change(setting.Key, from, setting.Value, setting.Reason));
        }
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        return (string.Join(newline, lines), changes);
    }

    /// <summary>
    /// Backs the file up and writes the settings. On a failure the backup is put back and the
    /// error is thrown on to the caller.
    /// </summary>
    public Source2ConfigResult Apply(string path, IReadOnlyList<Source2Setting> settings, string backupFolder)
    {
        var result = Backup(path, backupFolder);
        try
        {
            var (text, changes) = Merge(File.ReadAllText(path), settings);
            result.Changes = changes;
            result.Message = changes.Count == 0
                ? Lang.T("настройки игры уже соответствуют профилю", "the game's settings already match the profile")
                : Lang.T($"изменено параметров игры: {changes.Count}", $"game settings changed: {changes.Count}");
            if (changes.Count == 0) return result;
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            result.Changed = true;
            File.WriteAllText(path, text);
            log.Success(Lang.T("Настройки Source 2 применены", "Source 2 settings applied"), string.Join(", ", changes.Select(change => $"{change.Key} {change.From}→{change.To}")));
            return result;
        }
        catch
        {
            if (result.Changed) Restore(result);
            throw;
        }
    }

    /// <summary>Copies the file into backupFolder/files with its SHA-256, attributes and write time.</summary>
    public Source2ConfigResult Backup(string path, string backupFolder)
    {
        var folder = System.IO.Path.Combine(backupFolder, "files");
        Directory.CreateDirectory(folder);
        var backup = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(path));
        File.Copy(path, backup, true);
        return new Source2ConfigResult
        {
            Path = System.IO.Path.GetFullPath(path),
            OriginalAttributes = (int)File.GetAttributes(path),
            OriginalWriteTimeUtc = File.GetLastWriteTimeUtc(path),
            BackupPath = System.IO.Path.GetFullPath(backup),
            BackupSha256 = Sha256(backup)
        };
    }

    /// <summary>Puts the backup back only when its hash still matches; an unchanged file needs nothing.</summary>
    public (bool Success, string Message) Restore(Source2ConfigResult result)
    {
        if (!result.Changed) return (true, Lang.T("Файл настроек игры не менялся.", "The game's settings file was not changed."));
        try
        {
            if (!File.Exists(result.BackupPath) || !Sha256(result.BackupPath).Equals(result.BackupSha256, StringComparison.OrdinalIgnoreCase))
                return (false, Lang.T("Резервная копия настроек игры отсутствует или повреждена; восстановление отменено.", "The game settings backup is missing or damaged; restore cancelled."));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(result.Path)!);
            if (File.Exists(result.Path)) File.SetAttributes(result.Path, File.GetAttributes(result.Path) & ~FileAttributes.ReadOnly);
            File.Copy(result.BackupPath, result.Path, true);
            File.SetAttributes(result.Path, (FileAttributes)result.OriginalAttributes);
            if (result.OriginalWriteTimeUtc is { } written) File.SetLastWriteTimeUtc(result.Path, written.UtcDateTime);
            log.Success(Lang.T("Настройки игры восстановлены", "Game settings restored"), result.Path);
            return (true, Lang.T("Исходный файл настроек игры восстановлен.", "The game's original settings file was restored."));
        }
        catch (Exception ex)
        {
            log.Error(Lang.T("Не удалось восстановить настройки игры", "Could not restore the game settings"), ex);
            return (false, ex.Message);
        }
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
