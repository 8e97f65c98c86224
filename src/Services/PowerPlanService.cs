using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Switches Windows to a gaming power plan through powercfg and back. The gaming plan is a copy of
/// the high-performance scheme (Ultimate Performance in Extreme mode) that carries the profile's
/// processor settings under this program's name, so it is recognisable and removable.
/// </summary>
public sealed partial class PowerPlanService
{
    private const string HighPerformance = "8c5e7fd1-ce92-466d-be55-c3230a8a0a0c";
    private const string UltimatePerformance = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly LogService _log;

    public PowerPlanService(LogService log) => _log = log;

    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex GuidRegex();

    /// <summary>The active scheme's GUID, or null when powercfg gives none.</summary>
    public async Task<string?> GetActiveGuidAsync(CancellationToken cancellationToken = default)
    {
        var result = await PowerCfgAsync("/getactivescheme", cancellationToken);
        return result.Success ? FirstGuid(result.StandardOutput) : null;
    }

    public Task<PowerPlanApplyResult> ApplyGamingPlanAsync(OptimizationProfile? profile, CancellationToken cancellationToken = default)
        => ApplyGamingPlanAsync(ProfilePolicyService.Resolve(profile), false, cancellationToken);

    public async Task<PowerPlanApplyResult> ApplyGamingPlanAsync(ProfilePolicy policy, bool extreme, CancellationToken cancellationToken = default)
    {
        var active = await PowerCfgAsync("/getactivescheme", cancellationToken);
        var previous = active.Success ? FirstGuid(active.StandardOutput) : null;
        if (previous is null)
            return new PowerPlanApplyResult(false, false,
                Lang.T("Текущую схему питания определить не удалось.", "The active power plan could not be read."),
                new PowerPlanSnapshot("", "", false));

        var unchanged = new PowerPlanSnapshot(previous, previous, false);
        // The gaming plan is already active (an earlier session that was not restored): switching
        // again would make the gaming plan its own restore target.
        if (active.StandardOutput.Contains(AppBrand.ShortName, StringComparison.OrdinalIgnoreCase))
            return new PowerPlanApplyResult(true, false,
                Lang.T("Игровая схема питания уже активна.", "The gaming power plan is already active."), unchanged);

        var copy = await PowerCfgAsync($"/duplicatescheme {(extreme ? UltimatePerformance : HighPerformance)}", cancellationToken);
        if (!copy.Success && extreme) copy = await PowerCfgAsync($"/duplicatescheme {HighPerformance}", cancellationToken);
        var applied = copy.Success ? FirstGuid(copy.StandardOutput) : null;
        if (applied is null)
        {
            _log.Warning("Не удалось создать игровую схему питания", copy.StandardError);
            return new PowerPlanApplyResult(false, false,
                Lang.T("Windows не дала создать игровую схему питания.", "Windows did not allow creating the gaming power plan."), unchanged);
        }

        await PowerCfgAsync($"/changename {applied} \"{AppBrand.ShortName} Gaming\"", cancellationToken);
        foreach (var (setting, value) in new[]
                 {
                     ("PROCTHROTTLEMIN", policy.ProcessorMinimumPercent),
                     ("PERFEPP", policy.EnergyPerformancePreference),
                     ("CPMINCORES", policy.CoreParkingMinimumPercent),
                     ("PERFBOOSTMODE", policy.BoostMode),
                 })
        {
            await PowerCfgAsync($"/setacvalueindex {applied} SUB_PROCESSOR {setting} {value}", cancellationToken);
            await PowerCfgAsync($"/setdcvalueindex {applied} SUB_PROCESSOR {setting} {value}", cancellationToken);
        }

        if (!(await PowerCfgAsync($"/setactive {applied}", cancellationToken)).Success)
        {
            await PowerCfgAsync($"/delete {applied}", cancellationToken);
            return new PowerPlanApplyResult(false, false,
                Lang.T("Windows не переключилась на игровую схему питания.", "Windows did not switch to the gaming power plan."), unchanged);
        }

        _log.Success("Игровая схема питания включена", policy.ModeLabel);
        return new PowerPlanApplyResult(true, true,
            Lang.T("Игровая схема питания включена: ", "Gaming power plan enabled: ") + policy.PowerSummary,
            new PowerPlanSnapshot(previous, applied, true));
    }

    /// <summary>
    /// Switches back to the previous plan, then deletes the gaming plan when this program created
    /// it. Deleting is skipped when the switch failed, since Windows cannot delete the active plan.
    /// </summary>
    public async Task<(bool Success, string Message)> RestoreAsync(PowerPlanSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        if (!(await PowerCfgAsync($"/setactive {snapshot.PreviousGuid}", cancellationToken)).Success)
            return (false, Lang.T("Прежняя схема питания не включилась.", "The previous power plan could not be activated."));

        if (snapshot.CreatedByAlveRex && !snapshot.AppliedGuid.Equals(snapshot.PreviousGuid, StringComparison.OrdinalIgnoreCase))
            await PowerCfgAsync($"/delete {snapshot.AppliedGuid}", cancellationToken);
        return (true, Lang.T("Схема питания восстановлена.", "The power plan was restored."));
    }

    private static string? FirstGuid(string text)
    {
        var match = GuidRegex().Match(text);
        return match.Success ? match.Value.ToLowerInvariant() : null;
    }

    private static Task<ProcessResult> PowerCfgAsync(string arguments, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync("powercfg.exe", arguments, Timeout, cancellationToken);
}
