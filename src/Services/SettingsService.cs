using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Reads and writes AppSettings as settings.json in the data folder. A missing file is a first
/// start and a broken one is logged; both give the defaults, so the program always starts.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly LogService _log;

    public SettingsService(LogService log) => _log = log;

    public AppSettings Load()
    {
        if (!File.Exists(AppPaths.SettingsFile)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.Warning("Настройки не прочитаны, используются значения по умолчанию", ex.Message);
            return new AppSettings();
        }
    }

    /// <summary>
    /// Written to a temporary file first and then moved over the old one, so a failed write never
    /// leaves a half-written settings file behind.
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            var temporary = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temporary, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Не удалось сохранить настройки", ex.Message);
        }
    }
}
