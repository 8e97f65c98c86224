using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The persistent, system-level part of Extreme: Memory Integrity (HVCI), virtualization-based
/// security and the Virtual Machine Platform component. The original values are written to
/// AppPaths.ExtremeStateFile before the first change; Restore puts them back and deletes the file
/// only when every item came back, so a partial restore can be retried. The session-level parts
/// (Defender exclusions, update pause, held services) belong to the Boost Layer.
/// </summary>
public sealed class ExtremeOptimizationService
{
    private const string DeviceGuardPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    private const string HvciPath = DeviceGuardPath + @"\Scenarios\HypervisorEnforcedCodeIntegrity";
    private const string VmpFeature = "VirtualMachinePlatform";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly LogService _log;
    private readonly RegistryService _registry;
    private readonly AdminService _admin;

    public ExtremeOptimizationService(LogService log, RegistryService registry, AdminService admin)
    {
        _log = log;
        _registry = registry;
        _admin = admin;
    }

    public bool HasSnapshot => File.Exists(AppPaths.ExtremeStateFile);

    public DateTimeOffset? SnapshotCreatedUtc
    {
        get
        {
            try { return HasSnapshot ? Load().CreatedUtc : null; }
            catch { return null; }
        }
    }

    public async Task<ExtremeStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var state = await ReadStateAsync(cancellationToken);
        var vmp = state.Vmp.Length > 0 ? state.Vmp : Lang.T("неизвестно", "unknown");
        return new ExtremeStatus(HasSnapshot, state.Hvci, state.Vbs, vmp,
            Lang.T($"Memory Integrity: {OnOff(state.Hvci)} · VBS: {OnOff(state.Vbs)} · Virtual Machine Platform: {vmp}", $"Memory Integrity: {OnOff(state.Hvci)} · VBS: {OnOff(state.Vbs)} · Virtual Machine Platform: {vmp}")
            + (HasSnapshot ? Lang.T(" · есть снимок для возврата", " · a restore snapshot exists") : ""));
    }

    public async Task<ExtremeApplyResult> ApplyAsync(bool disableMemoryIntegrityAndVbs, bool disableVirtualMachinePlatform, CancellationToken cancellationToken = default)
    {
        if (!disableMemoryIntegrityAndVbs && !disableVirtualMachinePlatform)
            return new ExtremeApplyResult(true, false, false, Lang.T("Защита Windows не меняется.", "Windows protection is left as it is."), []);
        if (!_admin.IsAdministrator)
            return new ExtremeApplyResult(false, false, false, Lang.T("Нужны права администратора.", "Administrator rights are needed."), []);

        var state = await ReadStateAsync(cancellationToken);
        // The journal is written before any change; an existing snapshot keeps its originals and
        // only gains values it did not have yet.
        var snapshot = HasSnapshot ? Load() : new ExtremeStateSnapshot();
        if (disableMemoryIntegrityAndVbs)
        {
            var hvci = _registry.CaptureLocalMachineValue(HvciPath, "Enabled");
            var vbs = _registry.CaptureLocalMachineValue(DeviceGuardPath, "EnableVirtualizationBasedSecurity");
            // Nothing is changed that could not be put back.
            if (hvci["captured"]?.GetValue<bool>() != true || vbs["captured"]?.GetValue<bool>() != true)
                return new ExtremeApplyResult(false, false, false, Lang.T("Исходные значения защиты не прочитаны — ничего не изменено.", "The original protection values could not be read — nothing was changed."), []);
            snapshot.Registry.TryAdd("hvci", hvci);
            snapshot.Registry.TryAdd("vbs", vbs);
        }
        if (disableVirtualMachinePlatform && snapshot.VirtualMachinePlatformState.Length == 0)
            snapshot.VirtualMachinePlatformState = state.Vmp;
        Save(snapshot);

        var applied = new List<string>();
        var changed = false;
        try
        {
            if (disableMemoryIntegrityAndVbs)
            {
                changed |= state.Hvci || state.Vbs || _registry.ReadLocalMachineDword(HvciPath, "Enabled") is not (null or 0)
                    || _registry.ReadLocalMachineDword(DeviceGuardPath, "EnableVirtualizationBasedSecurity") is not (null or 0);
                _registry.SetLocalMachineDword(HvciPath, "Enabled", 0);
                _registry.SetLocalMachineDword(DeviceGuardPath, "EnableVirtualizationBasedSecurity", 0);
                applied.Add("Memory Integrity / VBS");
            }
            if (disableVirtualMachinePlatform && state.Vmp.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
            {
                var result = await RunPowerShellAsync($"Disable-WindowsOptionalFeature -Online -FeatureName {VmpFeature} -NoRestart -ErrorAction Stop | Out-Null", cancellationToken);
                if (!result.Success) throw new InvalidOperationException(Error(result, "Virtual Machine Platform"));
                changed = true;
                applied.Add("Virtual Machine Platform");
            }
        }
        catch (Exception ex)
        {
            // A failed or cancelled apply puts back what it changed: the caller's refusal leaves
            // the system as it was.
            var restore = changed ? await RestoreAsync(CancellationToken.None) : null;
            if (ex is OperationCanceledException) throw;
            _log.Error("Экстрим: защита Windows не изменена", ex);
            var left = restore is { Success: false };
            return new ExtremeApplyResult(false, left, left, Lang.T("Не удалось изменить защиту Windows: ", "Could not change Windows protection: ") + ex.Message, left ? applied : []);
        }

        _log.Success("Экстрим: системная защита изменена", string.Join(", ", applied));
        return new ExtremeApplyResult(true, changed, changed,
            changed ? Lang.T("Изменения защиты вступят в силу после перезагрузки.", "The protection changes take effect after a restart.")
                : Lang.T("Эти функции защиты уже были выключены.", "These protection features were already off."), applied);
    }

    public async Task<ExtremeRestoreResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        if (!HasSnapshot) return new ExtremeRestoreResult(true, false, Lang.T("Экстрим ничего не менял.", "Extreme changed nothing."), 0, 0);
        if (!_admin.IsAdministrator)
            return new ExtremeRestoreResult(false, false, Lang.T("Для возврата Экстрима нужны права администратора.", "Restoring Extreme needs administrator rights."), 0, 0);

        var snapshot = Load();
        int restored = 0, failed = 0;
        var restart = false;
        foreach (var (name, value) in snapshot.Registry)
        {
            try { _registry.RestoreLocalMachineValue(value); restored++; restart = true; }
            catch (Exception ex) { failed++; _log.Warning("Экстрим: не восстановлено " + name, ex.Message); }
        }
        if (snapshot.VirtualMachinePlatformState.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
            && !(await ReadStateAsync(cancellationToken)).Vmp.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
        {
            var result = await RunPowerShellAsync($"Enable-WindowsOptionalFeature -Online -FeatureName {VmpFeature} -All -NoRestart -ErrorAction Stop | Out-Null", cancellationToken);
            if (result.Success) { restored++; restart = true; }
            else { failed++; _log.Warning("Экстрим: Virtual Machine Platform не включён обратно", Error(result, "")); }
        }
        if (failed == 0) File.Delete(AppPaths.ExtremeStateFile);
        var message = failed == 0
            ? Lang.T($"Экстрим восстановлен: {restored} параметров.", $"Extreme restored: {restored} settings.")
            : Lang.T($"Экстрим восстановлен частично: {restored} из {restored + failed}. Снимок сохранён.", $"Extreme partly restored: {restored} of {restored + failed}. The snapshot is kept.");
        _log.Info(message);
        return new ExtremeRestoreResult(failed == 0, restart, message, restored, failed);
    }

    /// <summary>Running VBS and HVCI from Win32_DeviceGuard, and the VMP component state.</summary>
    private async Task<(bool Hvci, bool Vbs, string Vmp)> ReadStateAsync(CancellationToken cancellationToken)
    {
        const string script = """
$dg = Get-CimInstance -Namespace root\Microsoft\Windows\DeviceGuard -ClassName Win32_DeviceGuard -ErrorAction SilentlyContinue
$vmp = ''
try { $vmp = [string](Get-WindowsOptionalFeature -Online -FeatureName VirtualMachinePlatform -ErrorAction Stop).State } catch { }
[ordered]@{ Vbs = ([int]$dg.VirtualizationBasedSecurityStatus -eq 2); Hvci = (@($dg.SecurityServicesRunning) -contains 2); Vmp = $vmp } | ConvertTo-Json -Compress
""";
        var result = await RunPowerShellAsync(script, cancellationToken);
        try
        {
            var json = JsonNode.Parse(result.StandardOutput)!;
            return (json["Hvci"]?.GetValue<bool>() ?? false, json["Vbs"]?.GetValue<bool>() ?? false, json["Vmp"]?.GetValue<string>() ?? "");
        }
        catch (Exception ex)
        {
            _log.Warning("Экстрим: состояние защиты не прочитано", result.StandardError.Length > 0 ? result.StandardError : ex.Message);
            return (_registry.ReadLocalMachineDword(HvciPath, "Enabled") == 1, _registry.ReadLocalMachineDword(DeviceGuardPath, "EnableVirtualizationBasedSecurity") == 1, "");
        }
    }

    private static Task<ProcessResult> RunPowerShellAsync(string script, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + ProcessRunner.EncodePowerShell(script),
            TimeSpan.FromMinutes(3), cancellationToken);

    private static string Error(ProcessResult result, string what)
        => (what.Length > 0 ? what + ": " : "") + (result.StandardError.Trim() is { Length: > 0 } error ? error : result.StandardOutput.Trim());

    private static string OnOff(bool value) => value ? Lang.T("вкл", "on") : Lang.T("выкл", "off");

    private static ExtremeStateSnapshot Load()
        => JsonSerializer.Deserialize<ExtremeStateSnapshot>(File.ReadAllText(AppPaths.ExtremeStateFile), Options)
           ?? throw new InvalidDataException("Снимок Экстрима не читается.");

    private static void Save(ExtremeStateSnapshot snapshot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.ExtremeStateFile)!);
        var temp = AppPaths.ExtremeStateFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, Options));
        File.Move(temp, AppPaths.ExtremeStateFile, true);
    }

    private sealed class ExtremeStateSnapshot
    {
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public Dictionary<string, JsonObject> Registry { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string VirtualMachinePlatformState { get; set; } = "";
    }
}
