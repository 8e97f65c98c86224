/*
 * Edits the game's GameUserSettings.ini through IniDocument and keeps enough state to undo each
 * edit. A caller takes a FortniteConfigSnapshot with CreateSnapshot before changing anything, then
 * passes it to ApplyResolution or ApplyProfile. Both refuse while the game process is running or
 * when the file is absent; otherwise they clear a read-only flag, rewrite keys and save. If a
 * write throws, the same snapshot drives an immediate rollback, and Restore uses it later to put
 * the saved copy back. The SHA-256 stored in the snapshot is rechecked before any backup is copied
 * over the live file.
 */
using AlveRex.Core;
using AlveRex.Models;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace AlveRex.Services;

/// <summary>
/// State captured before an edit. BackupSha256 is the uppercase hex hash of the backup copy. When
/// Existed is false there is no copy: attributes are 0, and both write time and hash are null.
/// </summary>
public sealed record FortniteConfigSnapshot(
    string ConfigPath,
    string BackupFile,
    bool Existed,
    int OriginalAttributes,
    DateTimeOffset? OriginalWriteTimeUtc,
    string? BackupSha256);
/// <summary>
/// ChangedSystem is false only when a method refused before reaching its try block. Once the try
/// block runs it is true, even on failure, because the read-only flag or the file itself may
/// already have changed.
/// </summary>
public sealed record FortniteApplyResult(
    bool Success,
    bool ChangedSystem,
    string Message,
    FortniteConfigSnapshot? Snapshot);

public sealed class FortniteConfigService
{
    /// <summary>
    /// Receives the success, warning and error entries from the read, apply, rollback and restore
    /// paths.
    /// </summary>
    private LogService log;

    private const string SettingsSection = "/Script/FortniteGame.FortGameUserSettings";
    private const string ScalabilitySection = "ScalabilityGroups";
    /// <summary>
    /// Section holding PreferredFeatureLevel; only MayWriteFeatureLevel decides whether that key is
    /// overwritten.
    /// </summary>
    private const string RhiSection = "D3DRHIPreference";
    // Performance Mode - штатный рендер Unreal, лёгкий по цикловой математике процессора, а значит и по частоте кадров
    internal const string PerformanceFeatureLevel = "es31";

    public FortniteConfigService(LogService log) => this.log = log;

    // Записывать можно только Performance Mode и только если он ещё не выбран:
    // тяжёлые рендеры профиль не выбирает, они остаются выбором пользователя
    internal static bool MayWriteFeatureLevel(string? current, string? target)
    {
        // Examples: current "dx12" with target "es31" gives true. Current "ES31" gives false,
        // because the comparison ignores case. Target "dx11" gives false whatever the current
        // value, and a null or blank target writes nothing.
        if (string.IsNullOrWhiteSpace(target)) return false;
        if (!string.Equals(target, PerformanceFeatureLevel, StringComparison.OrdinalIgnoreCase)) return false;
        return !string.Equals(current, PerformanceFeatureLevel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolved through AppPaths on every access. The snapshot records the path it saw, so rollback
    /// and Restore act on that recorded path rather than reading this property again.
    /// </summary>
    public string ConfigPath => AppPaths.FortniteConfig;
    public bool ConfigExists => File.Exists(ConfigPath);

    /// <summary>
    /// The process is looked up by name without the .exe extension, and every returned Process is
    /// disposed. Any lookup failure is reported as not running, so the apply methods then go ahead.
    /// </summary>
    public bool IsFortniteRunning()
    {
        try
        {
            var processes = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch { return false; }
    }

    /// <summary>
    /// Copies the config to files/GameUserSettings.ini under backupFolder, overwriting an earlier
    /// copy there. The hash is taken from the copy rather than the original, so later checks
    /// compare against exactly what was stored. When the config is missing, nothing is copied, and
    /// the snapshot records that a restore should delete any file created afterwards.
    /// </summary>
    public FortniteConfigSnapshot CreateSnapshot(string backupFolder)
    {
        Directory.CreateDirectory(Path.Combine(backupFolder, "files"));
        var backupFile = Path.Combine(backupFolder, "files", "GameUserSettings.ini");
        var existed = File.Exists(ConfigPath);
        var attributes = existed ? (int)File.GetAttributes(ConfigPath) : 0;
        // The UTC DateTime? converts to DateTimeOffset? with a zero offset when the record is
        // built.
        var writeTime = existed ? File.GetLastWriteTimeUtc(ConfigPath) : (DateTime?)null;
        string? hash = null;
        if (existed)
        {
            File.Copy(ConfigPath, backupFile, true);
            hash = ComputeSha256(backupFile);
        }
        return new FortniteConfigSnapshot(ConfigPath, backupFile, existed, attributes, writeTime, hash);
    }

    // Читает заявленное в файле разрешение и режим полноэкранного вывода.
    // Для обратимости достаточно сохранённого файла целиком (CreateSnapshot).
    public (int Width, int Height, int FullscreenMode)? ReadResolution()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            var ini = IniDocument.Load(ConfigPath);
            // Width and height are both required, so a missing or non-numeric value in either
            // returns null. The fullscreen mode is optional: TryParse zeroes its output on
            // failure, so a file with only X=1920 and Y=1080 gives (1920, 1080, 0).
            if (!int.TryParse(ini.Get(SettingsSection, "ResolutionSizeX"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)) return null;
            if (!int.TryParse(ini.Get(SettingsSection, "ResolutionSizeY"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)) return null;
            int.TryParse(ini.Get(SettingsSection, "PreferredFullscreenMode"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode);
            return (width, height, mode);
        }
        catch (Exception ex)
        {
            // Any load or parse exception is logged as a warning and yields null, the same as a
            // missing file.
            log.Warning(Lang.T("Не удалось прочитать разрешение Fortnite", "Could not read the Fortnite resolution"), ex.Message);
            return null;
        }
    }

    // Ширина и высота записываются во все поля, где Fortnite их хранит: текущее, желаемое
    // и подтверждённые пользователем значения, иначе правка не держится.
    public FortniteApplyResult ApplyResolution(int width, int height, FortniteConfigSnapshot? snapshot)
    {
        // Bounds are inclusive, from 640x480 to 7680x4320. For example, 1920x1080 passes, while
        // 600x480 or 3840x4400 return a refusal without touching the file.
        if (width < 640 || height < 480 || width > 7680 || height > 4320)
            return new FortniteApplyResult(false, false, Lang.T("Такое разрешение игра не примет.", "The game will not accept that resolution."), snapshot);
        // Each refusal before the try block returns the caller's snapshot unchanged, with
        // ChangedSystem false.
        if (IsFortniteRunning())
            return new FortniteApplyResult(false, false, Lang.T("Сначала закройте Fortnite: при выходе он перезапишет файл настроек, и правка пропадёт.", "Close Fortnite first: on exit it rewrites its settings file and the change would be lost."), snapshot);
        if (!File.Exists(ConfigPath))
            return new FortniteApplyResult(false, false, Lang.T("Файл настроек Fortnite не найден. Запустите игру хотя бы один раз.", "The Fortnite settings file was not found. Start the game at least once."), snapshot);
        try
        {
            // The read-only flag is cleared before loading so that Save can write the file. It is
            // not set again afterwards, so a successful apply leaves the file writable.
            var attrs = File.GetAttributes(ConfigPath);
            if (attrs.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(ConfigPath, attrs & ~FileAttributes.ReadOnly);

            var ini = IniDocument.Load(ConfigPath);
            var w = width.ToString(CultureInfo.InvariantCulture);
            var h = height.ToString(CultureInfo.InvariantCulture);
            // The four width keys all receive the same invariant-culture string, as do the four
            // height keys below.
            foreach (var key in new[] { "ResolutionSizeX", "LastUserConfirmedResolutionSizeX", "DesiredScreenWidth", "LastUserConfirmedDesiredScreenWidth" })
                ini.Set(SettingsSection, key, w);
            foreach (var key in new[] { "ResolutionSizeY", "LastUserConfirmedResolutionSizeY", "DesiredScreenHeight", "LastUserConfirmedDesiredScreenHeight" })
                ini.Set(SettingsSection, key, h);
            // Dynamic resolution is also forced off, the same value ApplyProfile writes.
            ini.Set(SettingsSection, "bUseDynamicResolution", "False");

            ini.Save(ConfigPath);
            log.Success(Lang.T("Разрешение Fortnite изменено", "The Fortnite resolution was changed"), $"{width}x{height}");
            return new FortniteApplyResult(true, true, Lang.T($"Записано {width}x{height}. Запустите игру и проверьте картинку.", $"{width}x{height} written. Start the game and check the image."), snapshot);
        }
        catch (Exception ex)
        {
            // Rollback runs before logging. The result still reports ChangedSystem true, because
            // the write may have partly happened even when rollback succeeds.
            TryRollbackFailedApply(snapshot);
            log.Error(Lang.T("Не удалось изменить разрешение Fortnite; выполнена попытка отката", "Could not change the Fortnite resolution; a rollback was attempted"), ex);
            return new FortniteApplyResult(false, true, ex.Message, snapshot);
        }
    }

    // Внутренняя проверка логики профиля. Возвращает список нарушений.
    public static IReadOnlyList<string> SelfCheck()
    {
        // Each failed condition appends its message, so an empty list means every expectation
        // about MayWriteFeatureLevel held.
        var failures = new List<string>();
        void Check(bool condition, string message) { if (!condition) failures.Add(message); }

        Check(MayWriteFeatureLevel("dx11", PerformanceFeatureLevel), "DX11 должен меняться на Performance Mode");
        Check(MayWriteFeatureLevel("dx12", PerformanceFeatureLevel), "DX12 должен меняться на Performance Mode");
        Check(MayWriteFeatureLevel(null, PerformanceFeatureLevel), "Отсутствующий выбор должен получать Performance Mode");
        Check(MayWriteFeatureLevel("", PerformanceFeatureLevel), "Пустой выбор должен получать Performance Mode");

        Check(!MayWriteFeatureLevel(PerformanceFeatureLevel, "dx11"), "Performance Mode нельзя менять на DX11");
        Check(!MayWriteFeatureLevel(PerformanceFeatureLevel, "dx12"), "Performance Mode нельзя менять на DX12");
        Check(!MayWriteFeatureLevel("dx12", "dx11"), "Профиль не выбирает между тяжёлыми рендерами");
        Check(!MayWriteFeatureLevel(PerformanceFeatureLevel, PerformanceFeatureLevel), "Повторная запись того же рендера не нужна");
        // An upper-case current value must count as already set, so no second write happens.
        Check(!MayWriteFeatureLevel("ES31", PerformanceFeatureLevel), "Регистр значения не должен создавать лишнюю запись");
        Check(!MayWriteFeatureLevel("dx11", null), "Профиль без своего рендера не должен ничего писать");
        Check(!MayWriteFeatureLevel("dx11", ""), "Пустая цель не должна ничего писать");
        return failures;
    }

    public FortniteApplyResult ApplyProfile(OptimizationProfile profile, FortniteConfigSnapshot? snapshot)
    {
        // Same running-game and missing-file refusals as ApplyResolution, each returning
        // ChangedSystem false.
        if (IsFortniteRunning()) return new FortniteApplyResult(false, false, "Закройте Fortnite перед изменением GameUserSettings.ini.", snapshot);
        if (!File.Exists(ConfigPath)) return new FortniteApplyResult(false, false, "Конфигурация Fortnite не найдена. Запустите игру хотя бы один раз.", snapshot);
        try
        {
            var attrs = File.GetAttributes(ConfigPath);
            if (attrs.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(ConfigPath, attrs & ~FileAttributes.ReadOnly);

            var ini = IniDocument.Load(ConfigPath);
            ini.Set(SettingsSection, "bUseVSync", "False");
            ini.Set(SettingsSection, "bMotionBlur", "False");
            ini.Set(SettingsSection, "bUseDynamicResolution", "False");
            // Written with six decimals, so a limit of 240 becomes "240.000000"; ResolutionQuality
            // below uses the same format.
            ini.Set(SettingsSection, "FrameRateLimit", profile.FrameRateLimit.ToString("0.000000", CultureInfo.InvariantCulture));
            // The profile's width and height go to the same eight keys that ApplyResolution
            // writes.
            ini.Set(SettingsSection, "ResolutionSizeX", profile.ResolutionWidth.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "ResolutionSizeY", profile.ResolutionHeight.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "LastUserConfirmedResolutionSizeX", profile.ResolutionWidth.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "LastUserConfirmedResolutionSizeY", profile.ResolutionHeight.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "DesiredScreenWidth", profile.ResolutionWidth.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "DesiredScreenHeight", profile.ResolutionHeight.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "LastUserConfirmedDesiredScreenWidth", profile.ResolutionWidth.ToString(CultureInfo.InvariantCulture));
            ini.Set(SettingsSection, "LastUserConfirmedDesiredScreenHeight", profile.ResolutionHeight.ToString(CultureInfo.InvariantCulture));

            ini.Set(ScalabilitySection, "sg.ResolutionQuality", profile.ResolutionQuality.ToString("0.000000", CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.ViewDistanceQuality", profile.ViewDistanceQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.AntiAliasingQuality", profile.AntiAliasingQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.ShadowQuality", profile.ShadowQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.GlobalIlluminationQuality", profile.GlobalIlluminationQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.ReflectionQuality", profile.ReflectionQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.PostProcessQuality", profile.PostProcessQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.TextureQuality", profile.TextureQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.EffectsQuality", profile.EffectsQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.FoliageQuality", profile.FoliageQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.ShadingQuality", profile.ShadingQuality.ToString(CultureInfo.InvariantCulture));
            ini.Set(ScalabilitySection, "sg.LandscapeQuality", profile.LandscapeQuality.ToString(CultureInfo.InvariantCulture));

            // В «своём» режиме рендер остаётся выбором пользователя
            var wroteFeatureLevel = MayWriteFeatureLevel(ini.Get(RhiSection, "PreferredFeatureLevel"), profile.PreferredFeatureLevel);
            // The null-forgiving operator holds because MayWriteFeatureLevel returns false for a
            // null or blank target. When it returns false, the existing value stays as found and
            // the message points the user to the in-game setting instead.
            if (wroteFeatureLevel) ini.Set(RhiSection, "PreferredFeatureLevel", profile.PreferredFeatureLevel!);

            ini.Save(ConfigPath);
            log.Success("Профиль Fortnite применён", profile.Name);
            return new FortniteApplyResult(true, true, wroteFeatureLevel
                ? "Профиль " + profile.Name + " применён, включён Performance Mode."
                : $"Профиль {profile.Name} применён. Режим рендеринга выберите в игре: {profile.RenderingModeRecommendation}.", snapshot);
        }
        catch (Exception ex)
        {
            TryRollbackFailedApply(snapshot);
            log.Error("Не удалось изменить конфигурацию Fortnite; выполнена попытка отката", ex);
            return new FortniteApplyResult(false, true, ex.Message, snapshot);
        }
    }

    /// <summary>
    /// Follows Restore without the running-game check: a file that did not exist at snapshot time
    /// is deleted. Otherwise the backup is copied back only if it still exists and its hash
    /// matches. A null snapshot ends in the catch, so only the warning is logged.
    /// </summary>
    private void TryRollbackFailedApply(FortniteConfigSnapshot? snapshot)
    {
        try
        {
            if (!snapshot!.Existed)
            {
                if (File.Exists(snapshot.ConfigPath)) File.Delete(snapshot.ConfigPath);
                return;
            }
            if (!File.Exists(snapshot.BackupFile) || !BackupHashMatches(snapshot)) return;
            File.Copy(snapshot.BackupFile, snapshot.ConfigPath, true);
            // Attributes and write time are put back after the copy, because restoring a read-only
            // flag first would block the overwrite.
            File.SetAttributes(snapshot.ConfigPath, (FileAttributes)snapshot.OriginalAttributes);
            if (snapshot.OriginalWriteTimeUtc is { } writeTimeUtc)
                File.SetLastWriteTimeUtc(snapshot.ConfigPath, writeTimeUtc.UtcDateTime);
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось полностью откатить частичную запись Fortnite", ex.Message);
        }
    }

    private static bool BackupHashMatches(FortniteConfigSnapshot snapshot)
    {
        // A SHA-256 digest is 64 hex characters, so a null, blank or wrong-length stored hash
        // fails without reading the file. Case is ignored because Convert.ToHexString produces
        // uppercase.
        if (string.IsNullOrWhiteSpace(snapshot.BackupSha256) || snapshot.BackupSha256!.Length != 64) return false;
        try
        {
            return ComputeSha256(snapshot.BackupFile).Equals(snapshot.BackupSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable backup counts as a mismatch, so rollback and Restore both stop before
            // copying it.
            return false;
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes straight from the stream and returns the digest as uppercase hex, the form stored
        // in BackupSha256.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public (bool Success, string Message) Restore(FortniteConfigSnapshot snapshot)
    {
        try
        {
            // The running-game check comes first, so even deleting a file created after the
            // snapshot waits until the game is closed.
            if (IsFortniteRunning()) return (false, "Закройте Fortnite перед восстановлением конфигурации.");
            if (!snapshot.Existed)
            {
                if (File.Exists(snapshot.ConfigPath)) File.Delete(snapshot.ConfigPath);
                return (true, "Созданный конфигурационный файл удалён.");
            }
            // A missing backup or a hash mismatch cancels the restore before the live file is
            // touched.
            if (!File.Exists(snapshot.BackupFile)) return (false, "Файл резервной копии Fortnite отсутствует.");
            if (!BackupHashMatches(snapshot)) return (false, "Контрольная сумма резервного GameUserSettings.ini не совпадает; восстановление отменено.");
            // Recreates the config folder in case it was removed after the snapshot. It then
            // clears read-only on an existing target, because File.Copy with overwrite fails on a
            // read-only destination.
            Directory.CreateDirectory(Path.GetDirectoryName(snapshot.ConfigPath)!);
            if (File.Exists(snapshot.ConfigPath))
            {
                var current = File.GetAttributes(snapshot.ConfigPath);
                if (current.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(snapshot.ConfigPath, current & ~FileAttributes.ReadOnly);
            }
            File.Copy(snapshot.BackupFile, snapshot.ConfigPath, true);
            // Attributes go back only after the copy, so a file that was read-only at snapshot
            // time becomes read-only again and regains its old write time.
            File.SetAttributes(snapshot.ConfigPath, (FileAttributes)snapshot.OriginalAttributes);
            if (snapshot.OriginalWriteTimeUtc is { } writeTimeUtc) File.SetLastWriteTimeUtc(snapshot.ConfigPath, writeTimeUtc.UtcDateTime);
            log.Success("Конфигурация Fortnite восстановлена", null);
            return (true, "Исходный GameUserSettings.ini восстановлен.");
        }
        catch (Exception ex)
        {
            log.Error("Не удалось восстановить Fortnite", ex);
            return (false, ex.Message);
        }
    }
}
