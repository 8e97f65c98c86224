/*
 * Supplies the host with everything for the "universal" all-games optimizer: profiles from the
 * catalog, a set of fifteen action objects, a type-keyed map of injected services and a plan of
 * selectable optimization items. BuildPlan combines four inputs into that plan: the game currently
 * selected in the game service, the profile resolved from the settings' profile id, the hardware
 * snapshot and the user's toggles. It always emits ten items and adds up to five more depending on
 * hardware and settings. Every user-facing string goes through Lang.T with a Russian and an
 * English variant. The plan, the action list and the display name are rebuilt on each call.
 */
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization;
using AlveRex.Optimization.Actions;
using AlveRex.Services;

namespace AlveRex.Plugins;

/// <summary>
/// Keeps only readonly references set in the constructor, so each call works from the current state
/// of the injected services and the arguments passed in.
/// </summary>
public sealed class UniversalOptimizerPlugin : IGameOptimizerPlugin
{
    /// <summary>
    /// Used only by LoadProfiles; it takes no part in building the plan.
    /// </summary>
    private readonly FortniteProfileCatalog _profiles;
    /// <summary>
    /// Read by BuildPlan for the selected game, and also published through the runtime service map.
    /// </summary>
    private readonly GameOptimizationService _games;
    /// <summary>
    /// Maps each concrete service type to its instance, so a consumer can fetch a service with
    /// typeof(T) and cast the result back to T.
    /// </summary>
    private readonly IReadOnlyDictionary<Type, object> _runtimeServices;

    /// <summary>
    /// Six of the eight parameters are kept only inside the runtime service map, and this class
    /// never uses them directly. The profile catalog is the only parameter left out of the map.
    /// </summary>
    public UniversalOptimizerPlugin(
        FortniteProfileCatalog profiles,
        NetworkTuningService networkTuning,
        NetworkDiagnosticsService networkDiagnostics,
        AdminService admin,
        WindowsPerformanceService windowsPerformance,
        InputLatencyService inputLatency,
        SafeCleanupService safeCleanup,
        GameOptimizationService gameOptimization)
    {
        _profiles = profiles;
        _games = gameOptimization;
        // Fills the map with indexer assignments, where a repeated key would overwrite an earlier
        // entry instead of throwing. Here all seven keys are distinct types.
        _runtimeServices = new Dictionary<Type, object>
        {
            [typeof(NetworkTuningService)] = networkTuning,
            [typeof(NetworkDiagnosticsService)] = networkDiagnostics,
            [typeof(AdminService)] = admin,
            [typeof(WindowsPerformanceService)] = windowsPerformance,
            [typeof(InputLatencyService)] = inputLatency,
            [typeof(SafeCleanupService)] = safeCleanup,
            [typeof(GameOptimizationService)] = gameOptimization
        };
    }

    /// <summary>
    /// Fixed identifier for this plugin. DisplayName, by contrast, runs Lang.T on every read, so it
    /// follows the current language.
    /// </summary>
    public string Id => "universal";
    public string DisplayName => Lang.T("Все игры", "All games");
    /// <summary>
    /// Returns the same map instance on every read.
    /// </summary>
    public IReadOnlyDictionary<Type, object> RuntimeServices => _runtimeServices;

    /// <summary>
    /// Passes the hardware straight through, and null is allowed by the default, so any
    /// hardware-specific filtering is left to the catalog.
    /// </summary>
    public IReadOnlyList<OptimizationProfile> LoadProfiles(HardwareProfile? hardware = null) => _profiles.Load(hardware);

    /// <summary>
    /// A collection expression creates fresh action instances on every call, so action objects from
    /// two calls never share state.
    /// </summary>
    public IReadOnlyCollection<IOptimizationAction> CreateActions() =>
    [
        new GameSettingsAction(),
        new GameCompatibilityAction(),
        new PowerPlanAction(),
        new MultimediaSchedulerAction(),
        new GameModeAction(),
        new WindowsAnimationsAction(),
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
    /// Builds the ordered list of items for the UI. Fields such as IsSelected set the initial
    /// choice, while Safety, RequiresElevation, RequiresRestart and IsDestructive describe the
    /// consequences of each item.
    /// </summary>
    public IReadOnlyList<OptimizationItem> BuildPlan(HardwareProfile hardware, AppSettings settings)
    {
        // Reads the selected game once, so the title, description, selection and status of both
        // game items see the same value.
        var selectedGame = _games.SelectedGame;
        // The resolved profile drives the power summary text and the "maximum-fps" checks. It also
        // supplies EnableMmcss, which sets only the scheduler item's status, while that item's
        // selection comes from settings.EnableMmcssAction.
        var profile = ProfilePolicyService.Resolve(settings.SelectedProfileId);
        // Creates the ten base items in a fixed order. The window-mode status depends on Windows
        // build 22621 or later. Power plan and scheduler become Experimental only for the
        // "maximum-fps" profile. Interrupt moderation is preselected only when three conditions
        // all hold: its setting is on, the CPU has at least 8 threads, and the profile id is
        // competitive, competitive-vrr or maximum-fps. The "is ... or ..." pattern binds tighter
        // than &&, so the three ids form one test. For example, a 6-thread CPU leaves it
        // unselected with the "off for this processor" status, whatever the setting says.
        var items = new List<OptimizationItem>
        {
            new()
            {
                // The description has three cases: no game selected gives a prompt to pick one; a
                // game that supports automatic config gets tuned in-game settings; any other game
                // gets only Windows and graphics settings. Both game items are preselected only
                // when a game is chosen.
                Id = "game-settings",
                Title = selectedGame is null ? Lang.T("Настройки игры", "Game settings") : $"{selectedGame.Name} · {Lang.T("профиль", "profile")}",
                Description = selectedGame is null ? Lang.T("Выберите игру в каталоге выше.", "Pick a game from the catalog above.") : selectedGame.SupportsAutomaticConfig
                    ? Lang.T("Настраивает поддерживаемые параметры игры под выбранный профиль.", "Tunes the game's supported settings for the selected profile.")
                    : Lang.T("Применяет совместимые настройки Windows и видеокарты для этой игры.", "Applies compatible Windows and graphics settings for this game."),
                Category = "GAME",
                IconGlyph = "\uE714",
                Safety = OptimizationSafety.Safe,
                IsSelected = selectedGame is not null,
                State = OptimizationItemState.Ready,
                Status = selectedGame?.OptimizationSupportText ?? Lang.T("Игра не выбрана", "No game selected")
            },
            new()
            {
                Id = "game-compatibility-profile",
                Title = selectedGame is null ? Lang.T("Плавный режим окна", "Smooth windowed mode") : $"{selectedGame.Name} · {Lang.T("режим окна", "window mode")}",
                Description = Lang.T("Использует современные оптимизации Windows для оконного и безрамочного режима, когда они доступны.", "Uses the modern Windows optimizations for windowed and borderless mode where available."),
                Category = "GAME",
                IconGlyph = "\uE73E",
                Safety = OptimizationSafety.Safe,
                IsSelected = selectedGame is not null,
                State = OptimizationItemState.Ready,
                Status = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621, 0)
                    ? Lang.T("Готово для оконного и безрамочного режима", "Ready for windowed and borderless mode")
                    : Lang.T("Режим самой игры не меняется", "The game's own mode is left alone")
            },
            new()
            {
                Id = "windows-power-plan",
                Title = Lang.T("Производительность Windows", "Windows performance"),
                Description = Lang.T($"Ускоряет отклик процессора и питание Windows под профиль: {profile.PowerSummary}.", $"Speeds up processor response and Windows power delivery for the profile: {profile.PowerSummary}."),
                Category = "SYSTEM",
                IconGlyph = "\uE73C",
                Safety = profile.ProfileId == "maximum-fps" ? OptimizationSafety.Experimental : OptimizationSafety.Safe,
                IsSelected = true,
                RequiresElevation = true,
                State = OptimizationItemState.Ready,
                Status = profile.ProfileId == "maximum-fps"
                    ? Lang.T("Latency Boost · максимум скорости", "Latency Boost · maximum speed")
                    : Lang.T("Настраивается автоматически", "Tuned automatically")
            },
            new()
            {
                Id = "multimedia-scheduler",
                Title = Lang.T("Приоритет игре", "Priority for the game"),
                Description = Lang.T("Windows отдаёт больше ресурсов игровым задачам и меньше — безопасному фону.", "Windows gives more resources to game tasks and fewer to the safe background."),
                Category = "SYSTEM",
                IconGlyph = "\uE790",
                Safety = profile.ProfileId == "maximum-fps" ? OptimizationSafety.Experimental : OptimizationSafety.Safe,
                IsSelected = settings.EnableMmcssAction,
                RequiresElevation = true,
                State = OptimizationItemState.Ready,
                Status = profile.EnableMmcss ? Lang.T("Включено профилем", "Enabled by the profile") : Lang.T("Для этого профиля не требуется", "Not needed for this profile")
            },
            new()
            {
                Id = "windows-game-mode",
                Title = Lang.T("Игровой режим", "Game Mode"),
                Description = Lang.T("Включает игровой режим Windows для поддерживаемых игр.", "Turns on Windows Game Mode for supported games."),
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
                Description = Lang.T("Убирает часть эффектов интерфейса, чтобы снизить фоновую нагрузку.", "Removes some interface effects to lower the background load."),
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
                Description = Lang.T("Отключает ускорение курсора Windows для более предсказуемого управления.", "Turns off Windows pointer acceleration for more predictable aiming."),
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
                Description = Lang.T("Использует несколько ядер процессора для сети, если адаптер это поддерживает.", "Spreads network processing across several CPU cores when the adapter supports it."),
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
                Description = Lang.T("Передаёт часть сетевой обработки сетевой карте, снижая нагрузку на процессор.", "Moves part of the network processing onto the network card, easing the processor."),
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
                Description = Lang.T("На подходящих Ethernet-системах ускоряет передачу пакетов. Может немного повысить нагрузку на процессор.", "Speeds up packet delivery on suitable Ethernet systems. May raise processor load slightly."),
                Category = "NETWORK",
                IconGlyph = "\uE701",
                Safety = OptimizationSafety.Optional,
                IsSelected = settings.EnableInterruptModerationAction && hardware.CpuThreads >= 8
                    && settings.SelectedProfileId is "competitive" or "competitive-vrr" or "maximum-fps",
                RequiresElevation = true,
                RequiresRestart = true,
                State = OptimizationItemState.Ready,
                Status = hardware.CpuThreads >= 8
                    ? Lang.T("Для быстрого отклика Ethernet", "For fast Ethernet response")
                    : Lang.T("Отключено для этого процессора", "Off for this processor")
            }
        };

        // Adds the cleanup item only when the hardware scan found at least one candidate file.
        // With zero files the item is absent even if EnableSafeCleanupAction is on.
        if (hardware.CleanupCandidateFileCount > 0)
        {
            // Formats the size with CleanupAnalysis.FormatBytes and appends the breakdown sentence
            // only when the breakdown string is non-empty. The item is marked destructive because
            // it deletes files.
            items.Add(new OptimizationItem
            {
                Id = "safe-cleanup",
                Title = Lang.T("Очистка мусора", "Clean up junk"),
                Description = Lang.T($"Удаляет старые временные файлы и журналы: {CleanupAnalysis.FormatBytes(hardware.CleanupCandidateBytes)}.{(hardware.CleanupBreakdown.Length > 0 ? $" Из них: {hardware.CleanupBreakdown}." : "")}", $"Deletes stale temporary files and logs: {CleanupAnalysis.FormatBytes(hardware.CleanupCandidateBytes)}.{(hardware.CleanupBreakdown.Length > 0 ? $" Of which: {hardware.CleanupBreakdown}." : "")}"),
                Category = "CLEANUP",
                IconGlyph = "\uE74D",
                Safety = OptimizationSafety.Optional,
                IsSelected = settings.EnableSafeCleanupAction,
                IsDestructive = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Файлы будут удалены", "Files will be deleted")
            });
        }

        // Background capture appears only when optional actions are included, and is then
        // preselected, since including it was already the user's opt-in.
        if (settings.IncludeOptionalActions)
        {
            items.Add(new OptimizationItem
            {
                Id = "disable-background-capture",
                Title = Lang.T("Отключить фоновую запись", "Turn off background capture"),
                Description = Lang.T("Останавливает постоянную фоновую запись игровых клипов Windows.", "Stops the constant background recording of Windows game clips."),
                Category = "SYSTEM",
                IconGlyph = "\uE714",
                Safety = OptimizationSafety.Optional,
                IsSelected = true,
                State = OptimizationItemState.Ready
            });
        }

        // The same setting both adds this item and implies it is wanted, so it is always
        // preselected when present. It needs elevation and a restart, like the other adapter-level
        // network changes.
        if (settings.EnableNetworkPowerLatencyAction)
        {
            items.Add(new OptimizationItem
            {
                Id = "network-power-latency",
                Title = Lang.T("Сеть без энергосбережения", "Network without power saving"),
                Description = Lang.T("Не даёт сетевой карте уходить в энергосбережение во время игры.", "Keeps the network card out of power saving while you play."),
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

        // Present only when the guard is enabled. It is marked Experimental, and its status tells
        // the user it waits for a network check.
        if (settings.EnableVpnMtuGuard)
        {
            items.Add(new OptimizationItem
            {
                Id = "vpn-mtu-guard",
                Title = Lang.T("Стабильнее VPN", "Steadier VPN"),
                Description = Lang.T("После сетевого теста подбирает безопасный размер пакетов и сохраняет исходное значение.", "After the network test it picks a safe packet size and keeps the original value."),
                Category = "VPN",
                IconGlyph = "\uE701",
                Safety = OptimizationSafety.Experimental,
                IsSelected = true,
                RequiresElevation = true,
                State = OptimizationItemState.Ready,
                Status = Lang.T("Только после проверки сети", "Only after a network check")
            });
        }

        // Present only when enabled in settings. It is the last conditional item, marked
        // Experimental and needing both elevation and a restart.
        if (settings.EnableGlobalTimerResolutionRequests)
        {
            items.Add(new OptimizationItem
            {
                Id = "global-timer-resolution-requests",
                Title = Lang.T("Дополнительный отклик Windows", "Extra Windows responsiveness"),
                Description = Lang.T("Экспериментальная настройка отклика Windows. Исходное значение сохраняется.", "An experimental Windows responsiveness tweak. The original value is kept."),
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

        // Order is the ten base items, then cleanup, background capture, network power, VPN guard
        // and timer requests, each only when its condition held. This gives between ten and
        // fifteen items.
        return items;
    }
}
