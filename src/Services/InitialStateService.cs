/*
 * Records the computer's settings once, before any tweaks are applied, into a JSON file, and later
 * writes them back. The recorded settings are the power plan GUID, several registry values, the
 * mouse and animation settings, the active adapter's network tuning, the VPN MTU and copies of
 * game config files. EnsureCapturedAsync either builds a fresh snapshot or, when the file already
 * exists, only fills in registry entries that are not yet marked as captured. RestoreAsync loads
 * that snapshot and three extra JSON lists from the same folder, then applies each item on its
 * own, counting successes and failures instead of stopping at the first error. Every write of the
 * main file goes through Save, which replaces the file via a temporary copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Структурированный слепок перед первыми изменениями программы.
/// Не путать с точкой восстановления Windows: это машиночитаемая и обратимая карта
/// того, что именно ЭвГлоу менял на этом компьютере.
/// </summary>
public sealed class InitialStateService
{
    /// <summary>
    /// Shared by the main snapshot and the three side lists read in RestoreAsync; case-insensitive
    /// names let either file be read whatever casing its property names use.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly LogService _log;
    private readonly PowerPlanService _powerPlan;
    private readonly RegistryService _registry;
    private readonly InputLatencyService _inputLatency;
    private readonly WindowsPerformanceService _windowsPerformance;
    private readonly NetworkTuningService _networkTuning;
    private readonly NetworkDiagnosticsService _networkDiagnostics;
    private readonly GameOptimizationService _gameOptimization;
    private readonly AdminService _admin;

    /// <summary>
    /// The first three keys are captured and restored as current-user values; the others go through
    /// the local-machine calls.
    /// </summary>
    private const string GameModePath = @"Software\Microsoft\GameBar";
    private const string DvrStorePath = @"System\GameConfigStore";
    private const string DvrPath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
    private const string TimerPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string MmcssSystemProfilePath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string MmcssGamesPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
    private const string MemoryIntegrityPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

    public InitialStateService(
        LogService log,
        PowerPlanService powerPlan,
        RegistryService registry,
        InputLatencyService inputLatency,
        WindowsPerformanceService windowsPerformance,
        NetworkTuningService networkTuning,
        NetworkDiagnosticsService networkDiagnostics,
        GameOptimizationService gameOptimization,
        AdminService admin)
    {
        _log = log;
        _powerPlan = powerPlan;
        _registry = registry;
        _inputLatency = inputLatency;
        _windowsPerformance = windowsPerformance;
        _networkTuning = networkTuning;
        _networkDiagnostics = networkDiagnostics;
        _gameOptimization = gameOptimization;
        _admin = admin;
    }

    /// <summary>
    /// Only checks that the file is present; an unreadable or wrong-schema file still counts as
    /// existing, which is why the properties below wrap Load in try/catch.
    /// </summary>
    public bool Exists => File.Exists(AppPaths.InitialStateFile);

    public DateTimeOffset? SnapshotCreatedUtc
    {
        get
        {
            // Any failure in Load, such as bad JSON or an unsupported schema, yields null instead
            // of an exception.
            try { return Exists ? Load().CreatedUtc : null; }
            catch { return null; }
        }
    }

    public string StatusText
    {
        get
        {
            try
            {
                if (!Exists)
                    return Lang.T("Исходное состояние ещё не записано", "The initial state has not been recorded yet");
                var value = Load().CreatedUtc.ToLocalTime();
                return Lang.T($"Точка ноль · {value:dd.MM.yyyy HH:mm}", $"Zero point · {value:dd.MM.yyyy HH:mm}");
            }
            catch
            {
                // Reached for read errors and for the InvalidDataException thrown by Load alike.
                return Lang.T("Точка ноль повреждена", "The zero point is damaged");
            }
        }
    }

    /// <summary>
    /// Never overwrites a value that is already marked as captured, so repeated calls keep the very
    /// first readings.
    /// </summary>
    public async Task EnsureCapturedAsync(CancellationToken cancellationToken = default)
    {
        // With an existing file, only the four local-machine values below can be added; every
        // other field keeps what was first written. A damaged file makes Load throw out of this
        // method, and the file is not replaced.
        if (Exists)
        {
            // Обновление с v4.3 мягко пополняет исходное состояние новыми параметрами.
            var current = Load();
            bool changed = false;
            if (!Captured(current.MmcssSystemResponsiveness))
            {
                current.MmcssSystemResponsiveness = _registry.CaptureLocalMachineValue(MmcssSystemProfilePath, "SystemResponsiveness");
                changed = true;
            }
            if (!Captured(current.MmcssGamePriority))
            {
                current.MmcssGamePriority = _registry.CaptureLocalMachineValue(MmcssGamesPath, "Priority");
                changed = true;
            }
            if (!Captured(current.MmcssGameSchedulingCategory))
            {
                current.MmcssGameSchedulingCategory = _registry.CaptureLocalMachineValue(MmcssGamesPath, "Scheduling Category");
                changed = true;
            }
            if (!Captured(current.MemoryIntegrity))
            {
                current.MemoryIntegrity = _registry.CaptureLocalMachineValue(MemoryIntegrityPath, "Enabled");
                changed = true;
            }
            // The file is rewritten only when at least one entry was actually filled in.
            if (changed) Save(current);
            return;
        }

        AppPaths.EnsureCreated();
        // A missing power plan GUID is stored as an empty string. Guid.TryParse in RestoreAsync
        // rejects it, so no power plan restore is attempted.
        var snapshot = new InitialStateSnapshot
        {
            PowerPlanGuid = await _powerPlan.GetActiveGuidAsync(cancellationToken) ?? "",
            GameMode = _registry.CaptureCurrentUserValue(GameModePath, "AutoGameModeEnabled"),
            GameDvrEnabled = _registry.CaptureCurrentUserValue(DvrStorePath, "GameDVR_Enabled"),
            AppCaptureEnabled = _registry.CaptureCurrentUserValue(DvrPath, "AppCaptureEnabled"),
            TimerPolicy = _registry.CaptureLocalMachineValue(TimerPath, "GlobalTimerResolutionRequests"),
            MmcssSystemResponsiveness = _registry.CaptureLocalMachineValue(MmcssSystemProfilePath, "SystemResponsiveness"),
            MmcssGamePriority = _registry.CaptureLocalMachineValue(MmcssGamesPath, "Priority"),
            MmcssGameSchedulingCategory = _registry.CaptureLocalMachineValue(MmcssGamesPath, "Scheduling Category"),
            MemoryIntegrity = _registry.CaptureLocalMachineValue(MemoryIntegrityPath, "Enabled"),
            MouseAcceleration = _inputLatency.CaptureMouseAcceleration(),
            WindowsAnimations = _windowsPerformance.CaptureAnimations()
        };
        // A network capture failure only logs a warning and leaves Network unset, and RestoreAsync
        // then skips network restore entirely.
        try
        {
            var adapter = NetworkTuningService.FindActiveAdapterName();
            if (!string.IsNullOrWhiteSpace(adapter))
                snapshot.Network = await _networkTuning.CaptureAsync(adapter, cancellationToken);
        }
        catch (Exception ex) { _log.Warning("Точка ноль: сетевые параметры не сохранены", ex.Message); }
        try
        {
            var vpn = await _networkDiagnostics.AnalyzeVpnAsync(cancellationToken);
            if (vpn.Detected)
            {
                var original = vpn.Ipv4Mtu;
                // The MTU is recorded only inside 1280..1500 inclusive: 1400 is kept, while 1000
                // or 9000 leaves Vpn unset. AppliedMtu equals the original because nothing has
                // been changed yet.
                if (original >= 1280 && original <= 1500)
                {
                    snapshot.Vpn = new VpnMtuActionSnapshot
                    {
                        Captured = true,
                        AdapterName = vpn.AdapterName,
                        OriginalMtu = original,
                        AppliedMtu = original
                    };
                }
            }
        }
        catch (Exception ex) { _log.Warning("Точка ноль: VPN MTU не сохранён", ex.Message); }
        // Runs before Save so the backups it makes are listed in the snapshot being written.
        CaptureGameFiles(snapshot);
        Save(snapshot);
        _log.Success("Записано исходное состояние компьютера", AppPaths.InitialStateFile);
    }

    public InitialStateSnapshot Load()
    {
        // Exceptions from reading the file propagate unchanged; a JSON null becomes
        // InvalidDataException.
        var snapshot = JsonSerializer.Deserialize<InitialStateSnapshot>(File.ReadAllText(AppPaths.InitialStateFile), Options)
                       ?? throw new InvalidDataException("Исходное состояние не читается.");
        if (snapshot.SchemaVersion != 1) throw new InvalidDataException("Версия точки ноль не поддерживается.");
        return snapshot;
    }

    /// <summary>
    /// Restores every captured item independently. The result's success flag is true only when no
    /// item failed. A missing file reports one failure, and the second constructor argument is true
    /// only on the return for a missing administrator right.
    /// </summary>
    public async Task<InitialStateRestoreResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        if (!Exists) return new InitialStateRestoreResult(false, false, "Исходное состояние ещё не записано.", 0, 1);
        if (!_admin.IsAdministrator) return new InitialStateRestoreResult(false, true, "Для полного возврата нужны права администратора.", 0, 0);

        var snapshot = Load();
        int restored = 0, failed = 0;
        var errors = new List<string>();

        // Both helpers close over restored, failed and errors, turning every exception into one
        // counted, logged failure so later items still run.
        async Task TryAsync(string name, Func<Task> action)
        {
            try { await action(); restored++; }
            catch (Exception ex) { failed++; errors.Add($"{name}: {ex.Message}"); _log.Warning("Точка ноль: " + name, ex.Message); }
        }
        void Try(string name, Action action)
        {
            try { action(); restored++; }
            catch (Exception ex) { failed++; errors.Add($"{name}: {ex.Message}"); _log.Warning("Точка ноль: " + name, ex.Message); }
        }

        if (Guid.TryParse(snapshot.PowerPlanGuid, out _))
            await TryAsync("схема питания", async () =>
            {
                var result = await _powerPlan.RestoreAsync(new PowerPlanSnapshot(snapshot.PowerPlanGuid, snapshot.PowerPlanGuid, false), cancellationToken);
                // A result that reports failure is converted into an exception so TryAsync counts
                // it as failed.
                if (!result.Success) throw new InvalidOperationException(result.Message);
            });

        if (Captured(snapshot.GameMode)) Try("Game Mode", () => _registry.RestoreCurrentUserValue(snapshot.GameMode));
        if (Captured(snapshot.GameDvrEnabled)) Try("Game DVR", () => _registry.RestoreCurrentUserValue(snapshot.GameDvrEnabled));
        if (Captured(snapshot.AppCaptureEnabled)) Try("App Capture", () => _registry.RestoreCurrentUserValue(snapshot.AppCaptureEnabled));
        if (Captured(snapshot.TimerPolicy)) Try("таймер Windows", () => _registry.RestoreLocalMachineValue(snapshot.TimerPolicy));
        if (Captured(snapshot.MmcssGameSchedulingCategory))
            Try("MMCSS Games category", () => _registry.RestoreLocalMachineValue(snapshot.MmcssGameSchedulingCategory));
        if (Captured(snapshot.MmcssGamePriority))
            Try("MMCSS Games priority", () => _registry.RestoreLocalMachineValue(snapshot.MmcssGamePriority));
        if (Captured(snapshot.MmcssSystemResponsiveness))
            Try("MMCSS responsiveness", () => _registry.RestoreLocalMachineValue(snapshot.MmcssSystemResponsiveness));
        if (Captured(snapshot.MemoryIntegrity)) Try("Memory Integrity", () => _registry.RestoreLocalMachineValue(snapshot.MemoryIntegrity));
        if (snapshot.MouseAcceleration is not null) Try("мышь", () => _inputLatency.RestoreMouseAcceleration(snapshot.MouseAcceleration));
        if (snapshot.WindowsAnimations is not null) Try("анимации Windows", () => _windowsPerformance.RestoreAnimations(snapshot.WindowsAnimations));

        var network = snapshot.Network;
        // Network settings are applied only if they were captured and the recorded adapter name is
        // still recognised.
        if (network is not null && network.Captured && NetworkTuningService.IsKnownAdapter(network.AdapterName))
        {
            if (network.RssSupported)
                await TryAsync("RSS", async () =>
                {
                    var result = await _networkTuning.SetRssAsync(network.AdapterName, network.RssEnabled, cancellationToken);
                    if (!result.Success) throw new InvalidOperationException(result.Message);
                });
            await TryAsync("энергосбережение сети", async () =>
            {
                // Features that were unsupported at capture time are passed as null rather than as
                // their recorded values.
                var result = await _networkTuning.SetPowerManagementAsync(
                    network.AdapterName,
                    network.SelectiveSuspendSupported ? network.SelectiveSuspend : null,
                    network.D0PacketCoalescingSupported ? network.D0PacketCoalescing : null,
                    cancellationToken);
                if (!result.Success) throw new InvalidOperationException(result.Message);
            });
        }
        var vpn = snapshot.Vpn;
        if (vpn is not null && vpn.Captured && NetworkTuningService.IsKnownAdapter(vpn.AdapterName))
            await TryAsync("VPN MTU", async () =>
            {
                // Puts back the MTU recorded at capture time, not AppliedMtu.
                var result = await _networkTuning.SetIpv4MtuAsync(vpn.AdapterName, vpn.OriginalMtu, cancellationToken);
                if (!result.Success) throw new InvalidOperationException(result.Message);
            });

        // A copy, so merging the late list does not alter the loaded snapshot.
        var files = snapshot.GameFiles.ToList();
        var lateFilesPath = Path.Combine(AppPaths.InitialState, "late-game-files.json");
        if (File.Exists(lateFilesPath))
        {
            try
            {
                // Late entries are added only when their OriginalPath, compared
                // case-insensitively, is not already present, so the snapshot's own entry wins on
                // duplicates.
                foreach (var file in JsonSerializer.Deserialize<List<InitialGameFileSnapshot>>(File.ReadAllText(lateFilesPath), Options)
                                     ?? new List<InitialGameFileSnapshot>())
                    if (!files.Any(existing => existing.OriginalPath.Equals(file.OriginalPath, StringComparison.OrdinalIgnoreCase)))
                        files.Add(file);
            }
            catch (Exception ex) { _log.Warning("Точка ноль: поздние игровые конфиги не прочитаны", ex.Message); }
        }
        // Each file is restored in its own Try, labelled with its game id.
        foreach (var file in files)
            Try("игровой конфиг " + file.GameId, () => RestoreGameFile(file));

        var gpuPath = Path.Combine(AppPaths.InitialState, "game-gpu-originals.json");
        if (File.Exists(gpuPath))
        {
            try
            {
                // Each entry counts separately through Try; a list that cannot be parsed adds
                // exactly one failure via the outer catch.
                foreach (var gpu in JsonSerializer.Deserialize<List<InitialRegistryPreferenceSnapshot>>(File.ReadAllText(gpuPath), Options) ?? new List<InitialRegistryPreferenceSnapshot>())
                {
                    if (Captured(gpu.Registry)) Try("GPU " + Path.GetFileName(gpu.Executable), () => _registry.RestoreCurrentUserValue(gpu.Registry));
                }
            }
            catch (Exception ex) { failed++; errors.Add("GPU: " + ex.Message); }
        }

        var compatibilityPath = Path.Combine(AppPaths.InitialState, "game-compatibility-originals.json");
        if (File.Exists(compatibilityPath))
        {
            try
            {
                foreach (var item in JsonSerializer.Deserialize<List<InitialRegistryPreferenceSnapshot>>(File.ReadAllText(compatibilityPath), Options)
                                     ?? new List<InitialRegistryPreferenceSnapshot>())
                    if (Captured(item.Registry))
                        Try("профиль запуска " + Path.GetFileName(item.Executable),
                            () => _registry.RestoreCurrentUserValue(item.Registry));
            }
            catch (Exception ex) { failed++; errors.Add("профили запуска: " + ex.Message); }
        }

        // The summary shows at most the first two errors joined by " | ". With 10 restored and 3
        // failed it reads "Восстановлено: 10, ошибок: 3. A | B".
        var summary = failed == 0
            ? $"Компьютер возвращён к исходному состоянию. Восстановлено: {restored}."
            : $"Восстановлено: {restored}, ошибок: {failed}. {string.Join(" | ", errors.Take(2))}";
        return new InitialStateRestoreResult(failed == 0, false, summary, restored, failed);
    }

    private void CaptureGameFiles(InitialStateSnapshot snapshot)
    {
        var root = Path.Combine(AppPaths.InitialState, "game-files");
        Directory.CreateDirectory(root);
        foreach (var game in _gameOptimization.Games.Where(item => item.SupportsAutomaticConfig))
        {
            try
            {
                var config = _gameOptimization.ResolveConfigPath(game);
                // A game without a resolvable config path or an existing file is skipped silently.
                if (string.IsNullOrWhiteSpace(config) || !File.Exists(config)) continue;
                var folder = Path.Combine(root, SafeName(game.Id));
                Directory.CreateDirectory(folder);
                var backup = Path.Combine(folder, Path.GetFileName(config));
                File.Copy(config, backup, true);
                snapshot.GameFiles.Add(new InitialGameFileSnapshot
                {
                    GameId = game.Id,
                    OriginalPath = Path.GetFullPath(config),
                    BackupFile = Path.GetFullPath(backup),
                    OriginalAttributes = (int)File.GetAttributes(config),
                    OriginalWriteTimeUtc = File.GetLastWriteTimeUtc(config),
                    Sha256 = ComputeSha256(backup)
                });
            }
            catch (Exception ex) { _log.Warning("Точка ноль: конфиг " + game.Name + " не сохранён", ex.Message); }
        }
    }

    /// <summary>
    /// Refuses to restore unless the backup resolves inside the initial-state folder and still
    /// matches its recorded SHA-256. It then clears a read-only flag on the target, copies the
    /// backup over it, and reapplies the original attributes and write time.
    /// </summary>
    private static void RestoreGameFile(InitialGameFileSnapshot file)
    {
        // The trailing separator stops a sibling folder whose name merely starts with the same
        // text from passing the prefix check.
        var root = Path.GetFullPath(AppPaths.InitialState) + Path.DirectorySeparatorChar;
        var backup = Path.GetFullPath(file.BackupFile);
        if (!backup.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Файл точки ноль находится вне защищённой папки.");
        if (!File.Exists(backup) || !ComputeSha256(backup).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма исходного игрового конфига не совпадает.");
        Directory.CreateDirectory(Path.GetDirectoryName(file.OriginalPath)!);
        if (File.Exists(file.OriginalPath))
        {
            var attributes = File.GetAttributes(file.OriginalPath);
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file.OriginalPath, attributes & ~FileAttributes.ReadOnly);
        }
        File.Copy(backup, file.OriginalPath, true);
        File.SetAttributes(file.OriginalPath, (FileAttributes)file.OriginalAttributes);
        // The write time is set last so the copy itself does not leave the copy-time timestamp.
        if (file.OriginalWriteTimeUtc.HasValue) File.SetLastWriteTimeUtc(file.OriginalPath, file.OriginalWriteTimeUtc.Value.UtcDateTime);
    }

    private void Save(InitialStateSnapshot snapshot)
    {
        Directory.CreateDirectory(AppPaths.InitialState);
        // Writing to a temporary file and then moving it over the target means a failure during
        // serialisation or writing leaves the previous file untouched.
        var temp = AppPaths.InitialStateFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, Options));
        File.Move(temp, AppPaths.InitialStateFile, true);
    }

    /// <summary>
    /// A missing "captured" property counts as not captured.
    /// </summary>
    private static bool Captured(System.Text.Json.Nodes.JsonObject snapshot)
        => snapshot["captured"]?.GetValue<bool>() ?? false;

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and replaces every other character with '_'. For example,
    /// "my game:1" becomes "my_game_1".
    /// </summary>
    private static string SafeName(string value)
        => new(value.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());

    /// <summary>
    /// Convert.ToHexString returns uppercase hex, and the comparison in RestoreGameFile ignores
    /// case.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
