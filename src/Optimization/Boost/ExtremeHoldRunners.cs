using System.Globalization;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Boost;

/// <summary>
/// Adds the game folder and executable to Microsoft Defender exclusions for the session. The
/// snapshot marks which of the two were not excluded before, and rollback removes only those, so
/// exclusions the user already had stay.
/// </summary>
public sealed class ExtremeDefenderExclusionRunner : IBoostRunner, IBoostPreparedRunner
{
    public string ActionId => BoostIds.ExtremeDefenderExclusion;

    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
        => Task.FromResult(!context.Admin.IsAdministrator ? BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required."))
            : GameFolder(context.GameExecutable) is null ? BoostEligibility.No(Lang.T("Папка игры не определена.", "The game folder is unknown."))
            : BoostEligibility.Yes(""));

    public async Task<JsonObject?> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken) => await CaptureAsync(context, cancellationToken);

    public async Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var snapshot = await CaptureAsync(context, cancellationToken);
        var (folder, process) = Owned(snapshot);
        if (folder is null && process is null) return BoostApplyOutcome.Nothing(Lang.T("Папка и процесс игры уже в исключениях Defender.", "The game folder and process are already Defender exclusions."));
        var script = "Add-MpPreference" + (folder is null ? "" : $" -ExclusionPath '{ProOptimizationService.Quote(folder)}'") + (process is null ? "" : $" -ExclusionProcess '{ProOptimizationService.Quote(process)}'");
        await ProOptimizationService.PowerShellAsync(script, cancellationToken);
        return new BoostApplyOutcome(true, Lang.T("Папка и процесс игры исключены из проверки Defender до конца сессии.", "The game folder and process are excluded from Defender scanning until the session ends."), snapshot);
    }

    public async Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        var (hasFolder, hasProcess) = await ReadAsync(snapshot["folder"]!.GetValue<string>(), snapshot["process"]!.GetValue<string>(), cancellationToken);
        return hasFolder && hasProcess
            ? BoostVerifyResult.Ok(Lang.T("Исключения прочитаны обратно.", "The exclusions were read back."))
            : BoostVerifyResult.Fail(Lang.T("Defender не показывает добавленные исключения.", "Defender does not list the added exclusions."));
    }

    public async Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        try
        {
            var (folder, process) = Owned(snapshot);
            if (folder is null && process is null) return true;
            var script = "$p = Get-MpPreference"
                + (folder is null ? "" : $"\r\nif (@($p.ExclusionPath) -contains '{ProOptimizationService.Quote(folder)}') {{ Remove-MpPreference -ExclusionPath '{ProOptimizationService.Quote(folder)}' }}")
                + (process is null ? "" : $"\r\nif (@($p.ExclusionProcess) -contains '{ProOptimizationService.Quote(process)}') {{ Remove-MpPreference -ExclusionProcess '{ProOptimizationService.Quote(process)}' }}");
            await ProOptimizationService.PowerShellAsync(script, cancellationToken);
            return true;
        }
        catch (Exception ex) { context.Log.Warning(Lang.T("Не удалось снять исключения Defender", "The Defender exclusions could not be removed"), ex.Message); return false; }
    }

    private static async Task<JsonObject> CaptureAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var process = context.GameExecutable;
        var folder = GameFolder(process) ?? throw new InvalidOperationException(Lang.T("Папка игры не определена.", "The game folder is unknown."));
        var (hasFolder, hasProcess) = await ReadAsync(folder, process, cancellationToken);
        return new JsonObject { ["folder"] = folder, ["process"] = process, ["ownsFolder"] = !hasFolder, ["ownsProcess"] = !hasProcess };
    }

    private static (string? Folder, string? Process) Owned(JsonObject snapshot)
        => (snapshot["ownsFolder"]?.GetValue<bool>() == true ? snapshot["folder"]!.GetValue<string>() : null,
            snapshot["ownsProcess"]?.GetValue<bool>() == true ? snapshot["process"]!.GetValue<string>() : null);

    private static async Task<(bool Folder, bool Process)> ReadAsync(string folder, string process, CancellationToken cancellationToken)
    {
        var output = await ProOptimizationService.PowerShellAsync(
            $"$p = Get-MpPreference\r\n[bool](@($p.ExclusionPath) -contains '{ProOptimizationService.Quote(folder)}')\r\n[bool](@($p.ExclusionProcess) -contains '{ProOptimizationService.Quote(process)}')", cancellationToken);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length != 2) throw new InvalidOperationException(Lang.T("Исключения Defender не прочитаны.", "The Defender exclusions could not be read."));
        return (bool.Parse(lines[0]), bool.Parse(lines[1]));
    }

    private static string? GameFolder(string executable)
        => Path.IsPathFullyQualified(executable) ? Path.GetDirectoryName(executable) : null;
}

/// <summary>
/// Pauses Windows Update for a day through the values Settings' Pause updates writes, and stops
/// Delivery Optimization. Rollback puts the captured values back and starts Delivery Optimization
/// only if it was running.
/// </summary>
public sealed class ExtremeUpdateHoldRunner : IBoostRunner, IBoostPreparedRunner
{
    private const string Key = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
    private const string DeliveryOptimization = "DoSvc";
    private static readonly string[] StartValues = ["PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime"];
    private static readonly string[] EndValues = ["PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime"];

    public string ActionId => BoostIds.ExtremeUpdateHold;

    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
        => Task.FromResult(context.Admin.IsAdministrator ? BoostEligibility.Yes("") : BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required.")));

    public async Task<JsonObject?> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken) => await CaptureAsync(context, cancellationToken);

    public async Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var snapshot = await CaptureAsync(context, cancellationToken);
        var now = DateTime.UtcNow;
        foreach (var name in StartValues) context.Registry.SetLocalMachineString(Key, name, Stamp(now));
        foreach (var name in EndValues) context.Registry.SetLocalMachineString(Key, name, Stamp(now.AddDays(1)));
        var stopped = false;
        if (snapshot["deliveryOptimizationRunning"]!.GetValue<bool>())
        {
            // The pause is what holds the download, so a Delivery Optimization that refuses to stop does not undo it.
            try { await SessionServices.StopAsync([DeliveryOptimization], cancellationToken); stopped = true; }
            catch (InvalidOperationException ex) { context.Log.Warning(Lang.T("Delivery Optimization не остановлена", "Delivery Optimization could not be stopped"), ex.Message); }
        }
        return new BoostApplyOutcome(true, stopped
            ? Lang.T("Обновления Windows на паузе до конца сессии, Delivery Optimization остановлена.", "Windows Update is paused until the session ends and Delivery Optimization is stopped.")
            : Lang.T("Обновления Windows на паузе до конца сессии.", "Windows Update is paused until the session ends."), snapshot);
    }

    public Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        var expiry = context.Registry.CaptureLocalMachineValue(Key, EndValues[0])["value"]?.ToString();
        return Task.FromResult(DateTimeOffset.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until) && until > DateTimeOffset.UtcNow
            ? BoostVerifyResult.Ok(Lang.T("Пауза подтверждена чтением.", "The pause was confirmed by a read-back."))
            : BoostVerifyResult.Fail(Lang.T("Windows не приняла паузу обновлений.", "Windows did not accept the update pause.")));
    }

    public async Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        if (snapshot["values"] is not JsonArray values) return false;
        try
        {
            foreach (var value in values.OfType<JsonObject>()) context.Registry.RestoreLocalMachineValue(value);
            if (snapshot["deliveryOptimizationRunning"]?.GetValue<bool>() == true) await SessionServices.StartAsync([DeliveryOptimization], cancellationToken);
            return true;
        }
        catch (Exception ex) { context.Log.Warning(Lang.T("Не удалось снять паузу обновлений", "The update pause could not be lifted"), ex.Message); return false; }
    }

    private static async Task<JsonObject> CaptureAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var values = new JsonArray();
        foreach (var name in StartValues.Concat(EndValues))
        {
            var value = context.Registry.CaptureLocalMachineValue(Key, name);
            if (value["captured"]?.GetValue<bool>() != true) throw new InvalidOperationException(Lang.T("Исходное значение паузы обновлений не прочитано: " + name, "The original update pause value could not be read: " + name));
            values.Add(value);
        }
        var running = await SessionServices.RunningAsync([DeliveryOptimization], cancellationToken);
        return new JsonObject { ["values"] = values, ["deliveryOptimizationRunning"] = running.Length > 0 };
    }

    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}

/// <summary>
/// Stops SysMain, Windows Search and DiagTrack for the session without touching their start type;
/// rollback starts again only the ones that were running.
/// </summary>
public sealed class ExtremeServiceHoldRunner : IBoostRunner, IBoostPreparedRunner
{
    private static readonly string[] Services = ["SysMain", "WSearch", "DiagTrack"];

    public string ActionId => BoostIds.ExtremeServiceHold;

    public Task<BoostEligibility> ValidateAsync(BoostRunContext context, CancellationToken cancellationToken)
        => Task.FromResult(context.Admin.IsAdministrator ? BoostEligibility.Yes("") : BoostEligibility.No(Lang.T("Нужны права администратора.", "Administrator rights are required.")));

    public async Task<JsonObject?> PrepareAsync(BoostRunContext context, CancellationToken cancellationToken) => await CaptureAsync(cancellationToken);

    public async Task<BoostApplyOutcome> ApplyAsync(BoostRunContext context, CancellationToken cancellationToken)
    {
        var snapshot = await CaptureAsync(cancellationToken);
        var held = Held(snapshot);
        if (held.Length == 0) return BoostApplyOutcome.Nothing(Lang.T("Ни одна из служб не запущена.", "None of the services is running."));
        await SessionServices.StopAsync(held, cancellationToken);
        return new BoostApplyOutcome(true, Lang.T("Остановлены до конца сессии: " + string.Join(", ", held) + ".", "Stopped until the session ends: " + string.Join(", ", held) + "."), snapshot);
    }

    public async Task<BoostVerifyResult> VerifyAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        var running = await SessionServices.RunningAsync(Held(snapshot), cancellationToken);
        return running.Length == 0
            ? BoostVerifyResult.Ok(Lang.T("Службы остановлены.", "The services are stopped."))
            : BoostVerifyResult.Fail(Lang.T("Всё ещё работают: " + string.Join(", ", running) + ".", "Still running: " + string.Join(", ", running) + "."));
    }

    public async Task<bool> RollbackAsync(BoostRunContext context, JsonObject snapshot, CancellationToken cancellationToken)
    {
        var held = Held(snapshot);
        if (held.Length == 0) return true;
        try { await SessionServices.StartAsync(held, cancellationToken); return true; }
        catch (Exception ex) { context.Log.Warning(Lang.T("Не удалось запустить службы обратно", "The services could not be started again"), ex.Message); return false; }
    }

    private static async Task<JsonObject> CaptureAsync(CancellationToken cancellationToken)
        => new() { ["running"] = new JsonArray((await SessionServices.RunningAsync(Services, cancellationToken)).Select(name => (JsonNode?)name).ToArray()) };

    /// <summary>Only names from the fixed list are taken from a journal entry.</summary>
    private static string[] Held(JsonObject snapshot)
        => Services.Where(service => snapshot["running"] is JsonArray running && running.Any(name => string.Equals(name?.GetValue<string>(), service, StringComparison.OrdinalIgnoreCase))).ToArray();
}

/// <summary>
/// The Get-Service, Stop-Service -Force and Start-Service commands Deep Tuning holds its catalogue
/// services with, for a list of names.
/// </summary>
internal static class SessionServices
{
    /// <summary>The names among the given ones whose service exists and is running.</summary>
    public static async Task<string[]> RunningAsync(IReadOnlyList<string> names, CancellationToken cancellationToken)
    {
        if (names.Count == 0) return [];
        var output = await ProOptimizationService.PowerShellAsync(
            $"$running = @(Get-Service -Name {List(names)} -ErrorAction SilentlyContinue | Where-Object Status -eq 'Running' | ForEach-Object Name)\r\n$running -join ','", cancellationToken);
        var running = output.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return names.Where(name => running.Contains(name, StringComparer.OrdinalIgnoreCase)).ToArray();
    }

    public static Task StopAsync(IEnumerable<string> names, CancellationToken cancellationToken)
        => ProOptimizationService.PowerShellAsync($"Stop-Service -Name {List(names)} -Force -ErrorAction Stop", cancellationToken);

    public static Task StartAsync(IEnumerable<string> names, CancellationToken cancellationToken)
        => ProOptimizationService.PowerShellAsync($"Start-Service -Name {List(names)} -ErrorAction Stop", cancellationToken);

    private static string List(IEnumerable<string> names) => string.Join(",", names.Select(name => "'" + ProOptimizationService.Quote(name) + "'"));
}
