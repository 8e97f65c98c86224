/*
 * Bundles the services handed to each action and the records that apply and restore return.
 */
using System.Text.Json.Nodes;

namespace AlveRex.Optimization;

public sealed record OptimizationContext(
    AlveRex.Models.OptimizationProfile Profile,
    string BackupFolder,
    AlveRex.Services.LogService Log,
    AlveRex.Services.PowerPlanService PowerPlan,
    AlveRex.Services.RegistryService Registry,
    IReadOnlyDictionary<Type, object> RuntimeServices)
{
    public T GetRequiredService<T>() where T : class
    {
        // The exact requested type is the lookup key, so a service stored under another key, such
        // as its base type, is not found, and a stored value of the wrong type also throws.
        if (RuntimeServices.TryGetValue(typeof(T), out var service) && service is T typedService)
            return typedService;

        throw new InvalidOperationException($"Сервис игрового модуля не зарегистрирован: {typeof(T).Name}");
    }
}

public sealed record ActionApplyResult(bool Success, bool ChangedSystem, string Message, JsonObject Snapshot);

public sealed record ActionRestoreResult(bool Success, string Message);
