/*
 * Plugin contract: an id and display name, profiles (hardware optional), actions, a plan built
 * from hardware and settings, and runtime services keyed by type.
 */
using AlveRex.Models;
using AlveRex.Optimization;

namespace AlveRex.Plugins;

public interface IGameOptimizerPlugin
{
    string Id { get; }
    string DisplayName { get; }
    IReadOnlyList<OptimizationProfile> LoadProfiles(HardwareProfile? hardware = null);
    IReadOnlyCollection<IOptimizationAction> CreateActions();
    IReadOnlyList<OptimizationItem> BuildPlan(HardwareProfile hardware, AppSettings settings);
    IReadOnlyDictionary<Type, object> RuntimeServices { get; }
}
