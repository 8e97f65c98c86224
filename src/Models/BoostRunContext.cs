using AlveRex.Services;

namespace AlveRex.Models;

/// <summary>
/// Everything a boost runner needs for one run: the evaluated boost context, the session policy and
/// the services that touch the system.
/// </summary>
public sealed record BoostRunContext(
    BoostContext Boost,
    BoostSessionPolicy Policy,
    LogService Log,
    RegistryService Registry,
    PowerPlanService PowerPlan,
    AdminService Admin)
{
    /// <summary>
    /// Full path of the running game, or an empty string when no game is known.
    /// </summary>
    public string GameExecutable => Boost.Game?.ExecutablePath ?? "";
}
