/*
 * Provides the Fortnite game optimizer plugin and a registry that looks plugins up by id. The
 * plugin receives a profile catalog and eight services through its primary constructor. It exposes
 * those services in a dictionary keyed by their concrete types. It creates a fresh set of
 * optimization actions on each call and builds a display plan of optimization items whose default
 * selection depends on the scanned hardware and on the app settings. The registry takes every
 * plugin at construction, indexes them by id without regard to letter case, and refuses to start
 * with none.
 */
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Optimization.Actions;
using AlveRex.Services;

namespace AlveRex.Plugins;

/// <summary>
/// Holds no mutable state after construction. Each call to CreateActions or BuildPlan produces new
/// objects, so callers can change the returned items without affecting later calls.
/// </summary>
public sealed class FortniteOptimizerPlugin(
    FortniteProfileCatalog profiles,
    FortniteConfigService config,
    NetworkTuningService networkTuning,
    NetworkDiagnosticsService networkDiagnostics,
    AdminService admin,
    WindowsPerformanceService windowsPerformance,
    InputLatencyService inputLatency,
    GpuOptimizationService gpuOptimization,
    SafeCleanupService safeCleanup) : IGameOptimizerPlugin
{
    /// <summary>
    /// Copies the primary constructor parameter into a readonly field of the same name, so
    /// LoadProfiles reads the field rather than a captured parameter.
    /// </summary>
    private readonly FortniteProfileCatalog profiles = profiles;
    /// <summary>
    /// Built once per plugin instance. Keys are the exact concrete service types, so a consumer
    /// must look up by that type; asking for a base type or an interface finds nothing.
    /// </summary>
    private readonly IReadOnlyDictionary<Type, object> _runtimeServices = new Dictionary<Type, object>
    {
        [typeof(FortniteConfigService)] = config,
        [typeof(NetworkTuningService)] = networkTuning,
        [typeof(NetworkDiagnosticsService)] = networkDiagnostics,
        [typeof(AdminService)] = admin,
        [typeof(WindowsPerformanceService)] = windowsPerformance,
        [typeof(InputLatencyService)] = inputLatency,
        [typeof(GpuOptimizationService)] = gpuOptimization,
        [typeof(SafeCleanupService)] = safeCleanup,
    };

    /// <summary>
    /// Registry key for this plugin; GamePluginRegistry matches it case-insensitively, so
    /// "Fortnite" also resolves here.
    /// </summary>
    public string Id => "fortnite";

    public string DisplayName
        => "Fortnite";

    /// <summary>
    /// Returns the same dictionary instance on every read rather than a copy.
    /// </summary>
    public IReadOnlyDictionary<Type, object> RuntimeServices
        => _runtimeServices;

    /// <summary>
    /// Passes the optional hardware profile straight to the catalog, which alone decides what a
    /// null hardware argument means.
    /// </summary>
    public IReadOnlyList<OptimizationProfile> LoadProfiles(HardwareProfile? hardware = null)
        => profiles.Load(hardware);

    /// <summary>
    /// The collection expression creates fourteen new action objects on each call, so no action
    /// instance is shared between two callers.
    /// </summary>
    public IReadOnlyCollection<IOptimizationAction> CreateActions() =>
    [
        new FortniteConfigAction(),
        new PowerPlanAction(),
        new GameModeAction(),
        new WindowsAnimationsAction(),
        new GpuPreferenceAction(),
        new MouseAccelerationAction(),
        new SafeCleanupAction(),
        new GameDvrAction(),
        new NetworkRssAction(),
        new NetworkChecksumOffloadAction(),
        new NetworkInterruptModerationAction(),
        new NetworkPowerManagementAction(),
        new VpnMtuGuardAction(),
        new GlobalTimerResolutionRequestsAction()
    ];

    /// <summary>
    /// Returns the items in a fixed order. The eight base items come first, with the GPU item
    /// inserted among them when it applies. The remaining conditional items are then appended in
    /// the order of the checks below.
    /// </summary>
    public IReadOnlyList<OptimizationItem> BuildPlan(HardwareProfile hardware, AppSettings settings)
    {
        // These eight base items are always present, and only their selection and status vary.
        // Interrupt moderation is preselected only when its setting is on, the CPU has at least 8
        // threads and the selected profile id is one of the three listed. The is-or pattern
        // applies to the profile id alone. With 6 threads it stays unselected and shows the
        // off-for-this-processor status even if the setting is on, because that status checks only
        // the thread count.
        var plan = new List<OptimizationItem>
        {
            new()
            {
                // When no Fortnite config file was found, the item is still listed but unselected,
                // and its description and status ask the user to start the game and scan again.
                Id = "fortnite-config",
                Title = Lang.T("Настройки Fortnite", "Fortnite settings"),
                Description = hardware.FortniteConfigFound
                    ? Lang.T(
                        "Подбирает настройки FPS и качества под выбранный профиль. Исходный файл сохраняется.",
                        "Picks FPS and quality settings for the selected profile. The original file is kept.")
                    : Lang.T("Запустите Fortnite один раз и снова проверьте ПК.", "Start Fortnite once, then scan the PC again."),
                Category = "FORTNITE",
                IconGlyph = "\uE714",
                Safety = OptimizationSafety.Safe,
                IsSelected = hardware.FortniteConfigFound,
                State = OptimizationItemState.Ready,
                Status = hardware.FortniteConfigFound
                    ? Lang.T("Готово", "Ready")
                    : Lang.T("Конфигурация не найдена", "No configuration found")
            },
            new()
            {
                Id = "windows-power-plan",
                Title = Lang.T("Производительность Windows", "Windows performance"),
                Description = Lang.T(
                    "Включает производительную схему питания и сохраняет текущую для отката.",
                    "Switches on the high-performance power plan and keeps the current one for rollback."),
                Category = "SYSTEM",
                IconGlyph = "\uE73C",
                Safety = OptimizationSafety.Safe,
                IsSelected = true,
                State = OptimizationItemState.Ready
            },
            new()
            {
                Id = "windows-game-mode",
                Title = Lang.T("Игровой режим", "Game Mode"),
                Description = Lang.T("Включает игровой режим Windows.", "Turns on Windows Game Mode."),
                Category = "SYSTEM",
                IconGlyph = "\uE714",
                Safety = OptimizationSafety.Safe,
                IsSelected = settings.EnableGameModeAction,
                State = OptimizationItemState.Ready
            },
            new()
            {
                Id = "windows-animations",
                Title = Lang.T("Меньше анимаций Windows", "Fewer Windows animations"),
                Description = Lang.T(
                    "Убирает часть эффектов интерфейса, чтобы снизить фоновую нагрузку.",
                    "Removes some interface effects to lower the background load."),
                Category = "SYSTEM",
                IconGlyph = "\uE790",
                Safety = OptimizationSafety.Safe,
                IsSelected = settings.EnableWindowsAnimationsAction,
                State = OptimizationItemState.Ready
            },
            new()
            {
                Id = "disable-mouse-acceleration",
                Title = Lang.T("Точный ввод мыши", "Precise mouse input"),
                Description = Lang.T(
                    "Отключает ускорение курсора Windows для более предсказуемого управления.",
                    "Turns off Windows pointer acceleration for more predictable aiming."),
                Category = "INPUT",
                IconGlyph = "\uE706",
                Safety = OptimizationSafety.Optional,
                IsSelected = settings.EnableMouseAccelerationAction,
                State = OptimizationItemState.Ready,
                Status = Lang.T("По желанию", "Optional")
            },
            new()
            {
                Id = "network-rss",
                Title = Lang.T("Быстрее обработка сети", "Faster network processing"),
                Description = Lang.T(
                    "Использует несколько ядер процессора для сети, если адаптер это поддерживает.",
                    "Spreads network processing across several CPU cores when the adapter supports it."),
                Category = "NETWORK",
                IconGlyph = "\uE701",
                Safety = OptimizationSafety.Safe,
                IsSelected = settings.EnableRssAction,
                RequiresElevation = true,
                RequiresRestart = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Применится автоматически", "Applied automatically")
            },
            new()
            {
                Id = "network-checksum-offload",
                Title = Lang.T("Меньше нагрузки от сети", "Lower network overhead"),
                Description = Lang.T(
                    "Передаёт часть сетевой обработки сетевой карте, снижая нагрузку на процессор.",
                    "Moves part of the network processing onto the network card, easing the processor."),
                Category = "NETWORK",
                IconGlyph = "\uE968",
                Safety = OptimizationSafety.Safe,
                IsSelected = settings.EnableChecksumOffloadAction,
                RequiresElevation = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Рекомендуется", "Recommended")
            },
            new()
            {
                Id = "network-interrupt-moderation",
                Title = Lang.T("Минимальная задержка Ethernet", "Minimum Ethernet latency"),
                Description = Lang.T(
                    "На подходящих Ethernet-системах ускоряет передачу пакетов. Может немного повысить нагрузку на процессор.",
                    "Speeds up packet delivery on suitable Ethernet systems. May raise processor load slightly."),
                Category = "NETWORK",
                IconGlyph = "\uE701",
                Safety = OptimizationSafety.Optional,
                IsSelected = settings.EnableInterruptModerationAction
                    && hardware.CpuThreads >= 8
                    && settings.SelectedProfileId is "competitive" or "competitive-vrr" or "maximum-fps",
                RequiresElevation = true,
                RequiresRestart = true,
                State = OptimizationItemState.Ready,
                Status = hardware.CpuThreads >= 8
                    ? Lang.T("Для быстрого отклика Ethernet", "For fast Ethernet response")
                    : Lang.T("Отключено для этого процессора", "Off for this processor")
            }
        };
        // Both conditions must hold: the Fortnite executable was found and more than one GPU
        // adapter was seen. A single-adapter PC never gets this item.
        if (hardware.FortniteExecutableFound && hardware.GpuAdapterCount > 1)
        {
            // Index 4 is the mouse acceleration item in the base list. Inserting here places the
            // GPU item right after the animations item, and mouse acceleration and the items after
            // it each move down by one.
            plan.Insert(4, new OptimizationItem
            {
                Id = "fortnite-gpu-preference",
                Title = Lang.T("Приоритет мощной видеокарте", "Prefer the faster graphics card"),
                Description = Lang.T(
                    "Для Fortnite выбирает более производительную видеокарту через Windows.",
                    "Tells Windows to run Fortnite on the faster graphics card."),
                Category = "GPU",
                IconGlyph = "\uE7F8",
                Safety = OptimizationSafety.Safe,
                IsSelected = settings.EnableGpuPreferenceAction,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Для ПК с несколькими видеокартами", "For PCs with more than one graphics card")
            });
        }
        // A zero or negative candidate count leaves the cleanup item out of the plan, whatever the
        // cleanup setting says.
        if (hardware.CleanupCandidateFileCount > 0)
        {
            // Both language variants are formatted before Lang.T picks one. The breakdown sentence
            // is appended only when the breakdown string is non-empty. IsDestructive marks this as
            // the only item in the plan that deletes files.
            plan.Add(new OptimizationItem
            {
                Id = "safe-cleanup",
                Title = Lang.T("Очистка мусора", "Clean up junk"),
                Description = Lang.T(
                    $"Удаляет старые временные файлы и журналы: {CleanupAnalysis.FormatBytes(hardware.CleanupCandidateBytes)}."
                    + (hardware.CleanupBreakdown.Length > 0 ? $" Из них: {hardware.CleanupBreakdown}." : ""),
                    $"Deletes stale temporary files and logs: {CleanupAnalysis.FormatBytes(hardware.CleanupCandidateBytes)}."
                    + (hardware.CleanupBreakdown.Length > 0 ? $" Of which: {hardware.CleanupBreakdown}." : "")),
                Category = "CLEANUP",
                IconGlyph = "\uE74D",
                Safety = OptimizationSafety.Optional,
                IsSelected = settings.EnableSafeCleanupAction,
                IsDestructive = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Файлы будут удалены", "Files will be deleted")
            });
        }
        // Unlike the settings-gated base items, the remaining conditional items appear only when
        // their setting is on. When they do appear they are always preselected, so a listed item
        // of this kind starts selected.
        if (settings.IncludeOptionalActions)
        {
            // Background capture shares the SYSTEM category with the base Windows items but
            // appears only when optional actions are included.
            plan.Add(new OptimizationItem
            {
                Id = "disable-background-capture",
                Title = Lang.T("Отключить фоновую запись", "Turn off background capture"),
                Description = Lang.T(
                    "Останавливает постоянную фоновую запись игровых клипов Windows.",
                    "Stops the constant background recording of Windows game clips."),
                Category = "SYSTEM",
                IconGlyph = "\uE714",
                Safety = OptimizationSafety.Optional,
                IsSelected = true,
                State = OptimizationItemState.Ready
            });
        }

        // Shown only when its setting is on. It needs elevation and a restart, like the RSS and
        // interrupt moderation items.
        if (settings.EnableNetworkPowerLatencyAction)
        {
            plan.Add(new OptimizationItem
            {
                Id = "network-power-latency",
                Title = Lang.T("Сеть без энергосбережения", "Network without power saving"),
                Description = Lang.T(
                    "Не даёт сетевой карте уходить в энергосбережение во время игры.",
                    "Keeps the network card out of power saving while you play."),
                Category = "NETWORK",
                IconGlyph = "\uE73C",
                Safety = OptimizationSafety.Optional,
                IsSelected = true,
                RequiresElevation = true,
                RequiresRestart = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("По желанию", "Optional")
            });
        }

        // The VPN MTU item is one of two items marked Experimental, and its status warns that it
        // acts only after a network check.
        if (settings.EnableVpnMtuGuard)
        {
            // Elevation is required, but no restart is flagged for this item, unlike the other
            // experimental one below.
            plan.Add(new OptimizationItem
            {
                Id = "vpn-mtu-guard",
                Title = Lang.T("Стабильнее VPN", "Steadier VPN"),
                Description = Lang.T(
                    "После сетевого теста подбирает безопасный размер пакетов и сохраняет исходное значение.",
                    "After the network test it picks a safe packet size and keeps the original value."),
                Category = "VPN",
                IconGlyph = "\uE701",
                Safety = OptimizationSafety.Experimental,
                IsSelected = true,
                RequiresElevation = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Только после проверки сети", "Only after a network check")
            });
        }

        // The timer resolution item is the second Experimental item. It needs both elevation and a
        // restart.
        if (settings.EnableGlobalTimerResolutionRequests)
        {
            plan.Add(new OptimizationItem
            {
                Id = "global-timer-resolution-requests",
                Title = Lang.T("Дополнительный отклик Windows", "Extra Windows responsiveness"),
                Description = Lang.T(
                    "Экспериментальная настройка отклика Windows. Исходное значение сохраняется.",
                    "An experimental Windows responsiveness tweak. The original value is kept."),
                Category = "SYSTEM",
                IconGlyph = "\uE72C",
                Safety = OptimizationSafety.Experimental,
                IsSelected = true,
                RequiresElevation = true,
                RequiresRestart = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Тестовая настройка", "Test tweak")
            });
        }

        // With every condition met the plan holds fourteen items: eight base, the GPU item,
        // cleanup, and four setting-gated additions.
        return plan;
    }
}

/// <summary>
/// Resolves game plugins by id. The set of plugins is fixed at construction, and nothing adds or
/// removes one afterward.
/// </summary>
public sealed class GamePluginRegistry
{
    /// <summary>
    /// Keyed by plugin Id with an ordinal case-insensitive comparer, so ids that differ only in
    /// letter case count as the same key.
    /// </summary>
    private readonly Dictionary<string, IGameOptimizerPlugin> _plugins;

    public GamePluginRegistry(IEnumerable<IGameOptimizerPlugin> plugins)
    {
        // ToDictionary throws ArgumentException when two plugins share an id under this comparer,
        // for example "fortnite" and "FORTNITE". The registry then fails to construct.
        _plugins = plugins.ToDictionary(plugin => plugin.Id, StringComparer.OrdinalIgnoreCase);
        // An empty plugin sequence is rejected here, so every constructed registry holds at least
        // one plugin.
        if (_plugins.Count == 0)
        {
            throw new InvalidOperationException("Не зарегистрирован ни один игровой модуль.");
        }
    }

    /// <summary>
    /// Exposes the dictionary's live value collection rather than a copy.
    /// </summary>
    public IReadOnlyCollection<IGameOptimizerPlugin> All => _plugins.Values;

    /// <summary>
    /// Use this when a missing plugin is a hard error; TryGet is the non-throwing alternative for
    /// optional lookups.
    /// </summary>
    public IGameOptimizerPlugin GetRequired(string id)
    {
        // A null id makes the dictionary lookup throw ArgumentNullException before any not-found
        // handling runs.
        if (!_plugins.TryGetValue(id, out var plugin))
        {
            // The message embeds the requested id as given, not normalized for letter case.
            throw new KeyNotFoundException($"Игровой модуль '{id}' не зарегистрирован.");
        }

        // Returns the registered instance itself, so every caller asking for the same id gets the
        // same plugin object.
        return plugin;
    }

    /// <summary>
    /// Returns false and sets plugin to null when the id is unknown. Like GetRequired, it throws on
    /// a null id.
    /// </summary>
    public bool TryGet(string id, out IGameOptimizerPlugin? plugin)
        => _plugins.TryGetValue(id, out plugin);
}
