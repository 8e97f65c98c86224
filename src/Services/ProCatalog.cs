using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// One Deep Tuning change as data: what it writes, stops, disables or deletes. Tier says from
/// which preset on it is chosen (1 Base, 2 Optimal, 3 Maximum, 4 Extreme; 0 only by hand), so
/// every preset holds everything of the presets below it.
/// </summary>
internal sealed record ProTweakDefinition(
    string Id, string Category, string Title, string Description, ProRiskLevel Risk, int Tier, ProOp[] Ops,
    bool Restart = false, bool Network = false, Func<HardwareProfile, string?>? Gate = null, string? Route = null,
    string? TitleEn = null, string? DescriptionEn = null);

/// <summary>
/// An item runs its Ops as listed; an empty array means the item only routes somewhere.
/// </summary>
internal abstract record ProOp;
/// <summary>A registry value: an int is written as DWORD, a string as REG_SZ.</summary>
internal sealed record RegOp(bool Machine, string Path, string Name, object Value) : ProOp;
/// <summary>
/// Path is the full scheduled-task path with a leading backslash.
/// </summary>
internal sealed record TaskOp(string Path) : ProOp;
/// <summary>A service stopped until the game session ends; its start type is not touched.</summary>
internal sealed record ServiceOp(string Name) : ProOp;
/// <summary>
/// Windows optional feature name, passed on as written.
/// </summary>
internal sealed record FeatureOp(string Name) : ProOp;
/// <summary>Irreversible: files matching the pattern under the folder (environment variables expanded).</summary>
internal sealed record CleanOp(string Folder, string Pattern = "*") : ProOp;
/// <summary>Irreversible PowerShell maintenance.</summary>
internal sealed record ScriptOp(string Script) : ProOp;
/// <summary>
/// false builds the gaming plan at tier 2; true builds the same plan on Ultimate Performance at
/// tier 4, gated by Laptop.
/// </summary>
internal sealed record PowerOp(bool Ultimate) : ProOp;
/// <summary>Active adapter: "rss", "power", "offload", "moderation", or "latency" (per-interface TCP values).</summary>
internal sealed record NetOp(string Kind) : ProOp;
/// <summary>Memory Integrity/VBS (true) or Virtual Machine Platform (false) through the Extreme snapshot.</summary>
internal sealed record ExtremeOp(bool Vbs) : ProOp;

internal static class ProCatalog
{
    private const string Games = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
    /// <summary>
    /// Also the parent key of PrefetchParameters for the two prefetch rows.
    /// </summary>
    private const string MemoryManagement = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string FileSystem = @"SYSTEM\CurrentControlSet\Control\FileSystem";
    private const string Content = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Shared by three rows in two categories: background share and cache size under network,
    /// download mode under privacy.
    /// </summary>
    private const string DeliveryPolicy = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";
    /// <summary>
    /// Shared by the activity feed, publish and upload rows.
    /// </summary>
    private const string SystemPolicy = @"SOFTWARE\Policies\Microsoft\Windows\System";
    private const string DataCollection = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
    /// <summary>
    /// This path has a leading and a trailing backslash so task names can be appended to it
    /// directly.
    /// </summary>
    private const string Experience = @"\Microsoft\Windows\Application Experience\";
    /// <summary>
    /// One-letter aliases keep each catalog row short.
    /// </summary>
    private const ProRiskLevel L = ProRiskLevel.Low, M = ProRiskLevel.Medium, H = ProRiskLevel.High, X = ProRiskLevel.Experimental;

    /// <summary>
    /// Each helper builds a one-element op array. Hkcu passes Machine false and Hklm passes true;
    /// the CLR type of the value decides the registry kind per RegOp.
    /// </summary>
    private static ProOp[] Hkcu(string path, string name, object value) => [new RegOp(false, path, name, value)];
    private static ProOp[] Hklm(string path, string name, object value) => [new RegOp(true, path, name, value)];
    /// <summary>
    /// Returns null when the item fits this PC and a reason when it does not; only HasBattery is
    /// read.
    /// </summary>
    private static string? Laptop(HardwareProfile h) => h.HasBattery ? "На ноутбуке это лишний нагрев и потеря турбо — только для настольного ПК" : null;

    /// <summary>
    /// Each entry is one category; its Id is the key that item rows name in Category.
    /// </summary>
    public static readonly (string Id, string Name, string Subtitle, string Icon)[] Categories =
    [
        ("base", "База", "Ключевые игровые настройки", "\uE7FC"), ("cpu", "Процессор", "Планировщик и кванты времени", "\uE950"),
        ("gpu", "Графика", "MPO, TDR и вывод кадров", "\uE7F4"), ("input", "Ввод", "Мышь, клавиатура, очереди", "\uE962"),
        ("memory", "Память", "Ядро, предзагрузка, файл подкачки", "\uE964"), ("storage", "Диск", "NTFS и файловая система", "\uEDA2"),
        ("power", "Питание", "CPU, парковка, EPP, PCIe", "\uE945"), ("network", "Сетевые адаптеры", "RSS, offload, задержка", "\uE968"),
        ("cleanup", "Очистка", "Кэши и временные файлы", "\uE74D"), ("privacy", "Приватность", "Фоновые сборщики и подсказки", "\uE72E"),
        ("custom", "Оформление", "Интерфейс Windows", "\uE771"), ("tasks", "Задачи", "Фоновые планировщики", "\uE823"),
        ("services", "Службы", "Необязательный фон Windows", "\uE912"), ("components", "Компоненты", "Виртуализация и Xbox", "\uE74C"),
        ("legacy", "Наследие", "Старые компоненты Windows", "\uE81C")
    ];

    /// <summary>
    /// Tier 0 items are never chosen by a preset. A row whose description says it is kept out of
    /// presets must stay at tier 0, and raising a tier adds the item to every preset from that tier
    /// up.
    /// </summary>
    public static readonly ProTweakDefinition[] Items =
    [
        // base
        new("base_game_mode", "base", "Игровой режим Windows", "Открывает пункт базового плана: Windows отдаёт приоритет игре.", L, 0, [], Route: "action:windows-game-mode",
            TitleEn: "Windows Game Mode", DescriptionEn: "Opens the item of the basic plan: Windows gives the game priority."),
        new("perf_game_dvr_policy", "base", "Запрет Game DVR политикой", "Надёжнее отключает запись и трансляцию игр Windows.", L, 1, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0)),
        new("perf_gamebar_startup", "base", "Без подсказки Game Bar при запуске игры", "Убирает всплывающую подсказку Xbox Game Bar при первом запуске игры.", L, 1, Hkcu(@"Software\Microsoft\GameBar", "ShowStartupPanel", 0)),
        new("perf_gamebar_nexus", "base", "Game Bar не перехватывает клавишу", "Игровая клавиша больше не обрабатывается через Nexus Game Bar.", L, 2, Hkcu(@"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", 0)),
        new("perf_mmcss_games_gpu", "base", "MMCSS Games: приоритет GPU", "Поднимает приоритет GPU профиля Games.", L, 1, Hklm(Games, "GPU Priority", 8)),
        new("perf_mmcss_games_io", "base", "MMCSS Games: высокий I/O", "Поднимает приоритет SFIO мультимедийного игрового профиля.", L, 2, Hklm(Games, "SFIO Priority", "High")),
        new("perf_visual_fx", "base", "Визуальные эффекты: быстродействие", "Снижает нагрузку анимаций оболочки Windows.", L, 2, Hkcu(@"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2)),
        new("perf_transparency_off", "base", "Отключить прозрачность", "Убирает прозрачность Windows и часть нагрузки композиции.", L, 2, Hkcu(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)),
        new("perf_window_animations_off", "base", "Отключить анимацию окон", "Убирает задержку интерфейса при открытии и сворачивании окон.", L, 2, Hkcu(@"Control Panel\Desktop\WindowMetrics", "MinAnimate", "0")),
        // cpu
        new("cpu_distribute_timers", "cpu", "Распределить таймеры по ядрам", "Разносит системные таймеры по логическим ядрам. Измеримого влияния на фреймтайм нет — только вручную и с проверкой Proof Engine.", M, 0,
            Hklm(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "DistributeTimers", 1), Restart: true),
        // gpu
        new("perf_hags", "gpu", "Аппаратное планирование GPU", "Включает HAGS. На части видеокарт и драйверов отнимает FPS и добавляет микрофризы, поэтому ни в один пресет не входит — включайте вручную и сравнивайте.", M, 0,
            Hklm(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2), Restart: true),
        new("gpu_disable_mpo", "gpu", "Отключить Multi-Plane Overlay", "Только лечение мерцания: без MPO окно собирает DWM, нагрузка GPU растёт, FPS падает. Ни в один пресет не входит.", M, 0,
            Hklm(@"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5), Restart: true),
        new("gpu_graphics_settings", "gpu", "Настройки графики Windows", "Открывает параметры графики: выбор видеокарты для игры.", L, 0, [], Route: "settings:ms-settings:display-advancedgraphics",
            TitleEn: "Windows graphics settings", DescriptionEn: "Opens the graphics settings: which GPU a game uses."),
        new("gpu_nvidia_panel", "gpu", "Панель управления NVIDIA", "Открывает панель драйвера NVIDIA.", L, 0, [], Route: "nvidia", TitleEn: "NVIDIA Control Panel", DescriptionEn: "Opens the NVIDIA driver panel."),
        new("gpu_amd_panel", "gpu", "AMD Software", "Открывает панель драйвера AMD Radeon.", L, 0, [], Route: "amd", TitleEn: "AMD Software", DescriptionEn: "Opens the AMD Radeon driver panel."),
        // input
        new("input_mouse_hover", "input", "Задержка наведения 10 мс", "Ускоряет подсказки и подсветку под курсором.", L, 2, Hkcu(@"Control Panel\Mouse", "MouseHoverTime", "10")),
        new("input_keyboard_delay", "input", "Минимальная задержка автоповтора", "KeyboardDelay = 0 — самое короткое ожидание перед повтором зажатой клавиши.", L, 3, Hkcu(@"Control Panel\Keyboard", "KeyboardDelay", "0")),
        new("input_keyboard_speed", "input", "Максимальная скорость автоповтора", "KeyboardSpeed = 31 — самый быстрый повтор зажатой клавиши.", L, 3, Hkcu(@"Control Panel\Keyboard", "KeyboardSpeed", "31")),
        // memory
        new("mem_paging_executive", "memory", "Держать ядро в памяти", "Ядро и его данные не выгружаются в файл подкачки. Полезно от 16 ГБ.", M, 3, Hklm(MemoryManagement, "DisablePagingExecutive", 1), Restart: true,
            Gate: h => h.RamGb is > 0 and < 16 ? "Нужно от 16 ГБ памяти" : null),
        new("mem_clear_pagefile_off", "memory", "Не очищать файл подкачки при выключении", "Ускоряет выключение. В Windows и так 0 — возвращает значение, если его изменила политика.", L, 1, Hklm(MemoryManagement, "ClearPageFileAtShutdown", 0)),
        new("mem_prefetcher_off", "memory", "Prefetcher выключен", "Эксперимент только для NVMe: выигрыш спорный, холодный запуск может замедлиться. В пресеты не входит.", X, 0,
            Hklm(MemoryManagement + @"\PrefetchParameters", "EnablePrefetcher", 0), Restart: true, Gate: h => h.StorageType.Length > 0 && !h.IsSolidStateSystemDrive ? "Только для SSD/NVMe" : null),
        new("mem_superfetch_off", "memory", "Superfetch выключен", "Отключает предзагрузку памяти в реестре. Microsoft не советует этого на обычной Windows — только вручную.", X, 0,
            Hklm(MemoryManagement + @"\PrefetchParameters", "EnableSuperfetch", 0), Restart: true),
        // storage
        new("fs_last_access_off", "storage", "Не обновлять время последнего доступа", "NTFS перестаёт писать отметку доступа при каждом чтении файла — меньше мелких записей.", L, 2, Hklm(FileSystem, "NtfsDisableLastAccessUpdate", unchecked((int)0x80000001))),
        new("fs_8dot3_off", "storage", "Отключить имена 8.3", "Короткие имена MS-DOS для новых файлов не создаются. Очень старые программы могут на них полагаться.", M, 3, Hklm(FileSystem, "NtfsDisable8dot3NameCreation", 1)),
        new("fs_ntfs_memory", "storage", "NTFS: расширенный пул памяти", "Поднимает лимит страничного пула NTFS. Помогает с огромным числом файлов, но при нехватке памяти вредит — только вручную.", M, 0, Hklm(FileSystem, "NtfsMemoryUsage", 2), Restart: true),
        new("storage_maintenance", "storage", "Обслуживание Windows", "Открывает центр безопасности и обслуживания.", L, 0, [], Route: "maintenance", TitleEn: "Windows maintenance", DescriptionEn: "Opens Security and Maintenance."),
        // power
        new("power_gaming_plan", "power", "Игровая схема питания", "Отдельная схема: минимум частоты 100 %, EPP на производительность, без парковки ядер, агрессивный турбо.", M, 2, [new PowerOp(false)],
            TitleEn: "Gaming power plan", DescriptionEn: "A separate plan: 100% minimum clock, EPP for performance, no core parking, aggressive boost."),
        new("power_ultimate", "power", "Максимальная производительность", "Та же схема на основе Ultimate Performance: заметно больше нагрева и потребления.", H, 4, [new PowerOp(true)], Gate: Laptop,
            TitleEn: "Ultimate performance", DescriptionEn: "The same plan based on Ultimate Performance: noticeably more heat and power draw."),
        new("perf_power_throttle_off", "power", "Global Power Throttling OFF", "Windows перестаёт менять производительность фона на экономию. На ноутбуке это нагрев и потеря турбо — только вручную.", M, 0,
            Hklm(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1), Gate: Laptop),
        // network
        new("net_adapter_rss", "network", "RSS на активном адаптере", "Приём пакетов распределяется по нескольким ядрам.", L, 2, [new NetOp("rss")], Restart: true, Network: true,
            TitleEn: "RSS on the active adapter", DescriptionEn: "Incoming packets are spread over several cores."),
        new("net_adapter_power", "network", "Без энергосбережения адаптера", "Выключает Selective Suspend и D0 Packet Coalescing: адаптер не засыпает между пакетами.", L, 2, [new NetOp("power")], Network: true,
            TitleEn: "No adapter power saving", DescriptionEn: "Turns off Selective Suspend and D0 Packet Coalescing: the adapter does not doze between packets."),
        new("net_checksum_offload", "network", "Checksum offload", "Проверка контрольных сумм уходит на сетевую карту.", L, 2, [new NetOp("offload")], Network: true,
            TitleEn: "Checksum offload", DescriptionEn: "Checksum work moves to the network card."),
        new("net_interrupt_moderation", "network", "Без Interrupt Moderation", "Каждый пакет обрабатывается сразу, а не пачкой: меньше задержка, больше нагрузка на CPU.", M, 0, [new NetOp("moderation")], Network: true,
            TitleEn: "Interrupt Moderation off", DescriptionEn: "Each packet is handled at once instead of in batches: lower latency, more CPU load."),
        new("net_interface_latency", "network", "Задержка TCP: без Nagle и отложенного ACK", "Выключает склейку мелких пакетов и таймер отложенного подтверждения на активных адаптерах. Включайте, когда Network Lab видит проблему на ближнем участке.", M, 0,
            [new NetOp("latency")], Network: true),
        new("net_throttling_off", "network", "Снять сетевой троттлинг Windows", "Windows ограничивает немультимедийный трафик примерно 10 пакетами в миллисекунду. Не в общих пресетах: без измеренной причины это просто правка реестра.", M, 0,
            Hklm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", -1), Network: true),
        new("net_qos_reserve", "network", "Без резерва QoS", "Windows не держит долю канала под пакеты QoS.", L, 0, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", 0), Network: true,
            TitleEn: "No QoS reserve", DescriptionEn: "Windows keeps no share of the link for QoS packets."),
        new("net_max_syn_retransmissions", "network", "Меньше повторов TCP", "Три повтора вместо пяти: оборванное соединение видно раньше. На кадры не влияет, поэтому не в пресетах.", L, 0,
            Hklm(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpMaxDataRetransmissions", 3)),
        new("net_do_background_30", "network", "Delivery Optimization: фон ≤ 30 %", "Фоновые загрузки Delivery Optimization — не больше 30 % канала.", L, 2, Hklm(DeliveryPolicy, "DOPercentageMaxBackgroundBandwidth", 30), Network: true),
        new("net_do_cache_5", "network", "Delivery Optimization: кэш 5 %", "Кэш Delivery Optimization — не больше пяти процентов диска.", L, 2, Hklm(DeliveryPolicy, "DOMaxCacheSize", 5)),
        new("net_lab", "network", "Network Lab", "Открывает замер сети: задержка, джиттер и потери по участкам.", L, 0, [], Route: "latency", TitleEn: "Network Lab", DescriptionEn: "Opens the network test: latency, jitter and loss per hop."),
        // cleanup
        new("clean_user_temp", "cleanup", "Временные файлы пользователя", "Удаляет доступные файлы из %TEMP%.", L, 1, [new CleanOp("%TEMP%")]),
        new("clean_windows_temp", "cleanup", "Windows Temp", "Удаляет доступные системные временные файлы; занятые пропускаются.", L, 1, [new CleanOp(@"%SystemRoot%\Temp")]),
        new("clean_crash_dumps", "cleanup", "Дампы сбоев", "Удаляет пользовательские дампы аварий.", L, 1, [new CleanOp(@"%LOCALAPPDATA%\CrashDumps")]),
        new("clean_wer", "cleanup", "Кэш Windows Error Reporting", "Очищает локальные очереди отчётов об ошибках.", L, 1,
            [new CleanOp(@"%ProgramData%\Microsoft\Windows\WER\ReportQueue"), new CleanOp(@"%ProgramData%\Microsoft\Windows\WER\ReportArchive")]),
        new("clean_thumbnails", "cleanup", "Кэш эскизов", "Удаляет thumbcache Проводника. Эскизы пересоздаются сами.", L, 2, [new CleanOp(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer", "thumbcache_*.db")]),
        new("clean_icon_cache", "cleanup", "Кэш значков", "Удаляет iconcache Проводника. Значки пересоздаются сами.", L, 2, [new CleanOp(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer", "iconcache_*.db")]),
        new("clean_cbs_logs", "cleanup", "Журналы CBS", "Удаляет разрастающиеся журналы обслуживания компонентов Windows.", L, 2, [new CleanOp(@"%SystemRoot%\Logs\CBS", "*.log")]),
        new("clean_inet_cache", "cleanup", "INetCache", "Очищает системный кэш загруженного веб-содержимого оболочки.", L, 2, [new CleanOp(@"%LOCALAPPDATA%\Microsoft\Windows\INetCache")]),
        new("clean_delivery", "cleanup", "Кэш Delivery Optimization", "Просит Windows очистить кэш доставки обновлений.", L, 2, [new ScriptOp("Delete-DeliveryOptimizationCache -Force -ErrorAction Stop")]),
        new("clean_windows_update", "cleanup", "Кэш Windows Update", "Останавливает службы обновления, очищает SoftwareDistribution\\Download и запускает их снова.", M, 3,
            [new ScriptOp(@"Stop-Service wuauserv,bits -Force -ErrorAction SilentlyContinue; Remove-Item ""$env:SystemRoot\SoftwareDistribution\Download\*"" -Recurse -Force -ErrorAction SilentlyContinue; Start-Service wuauserv,bits -ErrorAction SilentlyContinue")]),
        new("clean_dx_shader", "cleanup", "DirectX Shader Cache", "Лечение повреждённого кэша, не ускорение: игра заново соберёт шейдеры, первые сессии будут с фризами. Ни в один пресет не входит.", M, 0, [new CleanOp(@"%LOCALAPPDATA%\D3DSCache")]),
        new("clean_gpu_shader_vendor", "cleanup", "Кэши шейдеров NVIDIA / AMD / Intel", "То же для кэшей драйвера: помогает только при повреждении, иначе стоит FPS на первых запусках. Ни в один пресет не входит.", M, 0,
            [new CleanOp(@"%LOCALAPPDATA%\NVIDIA\DXCache"), new CleanOp(@"%LOCALAPPDATA%\NVIDIA\GLCache"), new CleanOp(@"%LOCALAPPDATA%\AMD\DxCache"), new CleanOp(@"%LOCALAPPDATA%\Intel\ShaderCache")]),
        new("clean_prefetch", "cleanup", "Папка Prefetch", "Удаляет накопленные .pf. Пока Windows их не пересоздаст, программы и игры стартуют медленнее — не в пресетах.", M, 0, [new CleanOp(@"%SystemRoot%\Prefetch", "*.pf")]),
        new("clean_font_cache", "cleanup", "Кэш шрифтов", "Останавливает службу FontCache, очищает кэш и запускает её снова. Помогает при испорченной отрисовке шрифтов.", M, 0,
            [new ScriptOp(@"Stop-Service FontCache -Force -ErrorAction SilentlyContinue; Remove-Item ""$env:SystemRoot\ServiceProfiles\LocalService\AppData\Local\FontCache\*"" -Recurse -Force -ErrorAction SilentlyContinue; Start-Service FontCache -ErrorAction SilentlyContinue")]),
        // privacy
        new("privacy_ad_id", "privacy", "Рекламный идентификатор", "Отключает рекламный ID для приложений.", L, 1, Hkcu(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)),
        new("privacy_tailored", "privacy", "Персональные предложения", "Выключает предложения на основе диагностических данных.", L, 1, Hkcu(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0)),
        new("privacy_feedback", "privacy", "Запросы отзывов", "Убирает периодические запросы отзывов Windows.", L, 1, Hkcu(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0)),
        new("privacy_start_suggestions", "privacy", "Предложения в «Пуске»", "Выключает рекомендуемое содержимое в меню «Пуск».", L, 1, Hkcu(Content, "SubscribedContent-338388Enabled", 0)),
        new("privacy_soft_landing", "privacy", "Советы Windows", "Убирает всплывающие советы Windows.", L, 1, Hkcu(Content, "SoftLandingEnabled", 0)),
        new("privacy_silent_apps", "privacy", "Тихая установка приложений", "Windows перестаёт молча ставить рекомендованные приложения.", L, 1, Hkcu(Content, "SilentInstalledAppsEnabled", 0)),
        new("privacy_preinstalled_apps", "privacy", "Предустановленные предложения", "Выключает предлагаемые приложения при настройке профиля.", L, 1, Hkcu(Content, "PreInstalledAppsEnabled", 0)),
        new("privacy_lockscreen_ads", "privacy", "Реклама на экране блокировки", "Убирает рекламные надписи Windows Spotlight с экрана блокировки.", L, 1, Hkcu(Content, "RotatingLockScreenOverlayEnabled", 0)),
        new("privacy_consumer", "privacy", "Consumer Experience", "Выключает потребительские предложения и автоматические рекомендации Windows.", L, 2, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1)),
        new("privacy_tailored_policy", "privacy", "Политика Tailored Experiences", "Надёжнее блокирует персональные предложения.", L, 2, Hkcu(@"Software\Policies\Microsoft\Windows\CloudContent", "DisableTailoredExperiencesWithDiagnosticData", 1)),
        new("privacy_activity_feed", "privacy", "Журнал действий", "Выключает системную ленту действий.", L, 2, Hklm(SystemPolicy, "EnableActivityFeed", 0)),
        new("privacy_publish_activity", "privacy", "Публикация действий", "Windows перестаёт публиковать действия пользователя.", L, 2, Hklm(SystemPolicy, "PublishUserActivities", 0)),
        new("privacy_upload_activity", "privacy", "Синхронизация действий", "Действия не выгружаются в облако.", L, 2, Hklm(SystemPolicy, "UploadUserActivities", 0)),
        new("privacy_delivery_opt", "privacy", "Delivery Optimization P2P", "Обновления не раздаются другим компьютерам.", L, 2, Hklm(DeliveryPolicy, "DODownloadMode", 0)),
        new("privacy_feedback_policy", "privacy", "Уведомления об отзывах", "Выключает системные уведомления с просьбой об отзыве.", L, 2, Hklm(DataCollection, "DoNotShowFeedbackNotifications", 1)),
        new("privacy_copilot_off", "privacy", "Отключить Windows Copilot", "Политика TurnOffWindowsCopilot не даёт Copilot вернуться после обновлений.", L, 2, Hkcu(@"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1)),
        new("privacy_recall_machine", "privacy", "Отключить Recall (компьютер)", "Политикой запрещает анализ снимков экрана Windows Recall на всём компьютере.", L, 2, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1)),
        new("privacy_recall_user", "privacy", "Отключить Recall (пользователь)", "Повторяет запрет Recall для текущего пользователя.", L, 2, Hkcu(@"Software\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1)),
        new("privacy_search_suggestions", "privacy", "Веб-подсказки в поиске", "Убирает подсказки Bing из поиска Windows — остаются только локальные результаты.", L, 2, Hkcu(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1)),
        new("privacy_app_telemetry", "privacy", "Application Telemetry", "Выключает Application Impact Telemetry политикой AppCompat.", M, 3, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable", 0)),
        new("privacy_wer", "privacy", "Windows Error Reporting", "Выключает WER: диагностические отчёты приложений перестают отправляться.", M, 3, Hklm(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 1)),
        new("privacy_diagnostic_min", "privacy", "Минимальная диагностика", "Просит минимально допустимый уровень диагностических данных. Что возможно, зависит от редакции Windows.", M, 3, Hklm(DataCollection, "AllowTelemetry", 0)),
        // customisation
        new("ui_menu_delay", "custom", "MenuShowDelay = 0", "Убирает задержку перед появлением классических меню.", L, 2, Hkcu(@"Control Panel\Desktop", "MenuShowDelay", "0")),
        new("ui_taskbar_animations_off", "custom", "Анимации панели задач выключены", "Выключает часть анимаций панели задач. Изменение полностью сохраняется для отката.", L, 3, Hkcu(Advanced, "TaskbarAnimations", 0)),
        new("ui_widgets_off", "custom", "Виджеты на панели задач", "Скрывает виджеты с панели задач.", L, 0, Hkcu(Advanced, "TaskbarDa", 0)),
        new("ui_taskview_off", "custom", "Представление задач", "Скрывает кнопку представления задач.", L, 0, Hkcu(Advanced, "ShowTaskViewButton", 0)),
        new("ui_search_off", "custom", "Поиск на панели задач", "Скрывает поле поиска; сам поиск Windows не удаляется.", L, 0, Hkcu(@"Software\Microsoft\Windows\CurrentVersion\Search", "SearchboxTaskbarMode", 0)),
        new("ui_start_recommendations_off", "custom", "Рекомендации в «Пуске»", "Сокращает рекомендации «Пуска», где Windows это поддерживает.", L, 0, Hkcu(Advanced, "Start_IrisRecommendations", 0)),
        new("ui_recent_docs_off", "custom", "Недавние документы", "Проводник перестаёт запоминать недавно открытые документы.", L, 0, Hkcu(Advanced, "Start_TrackDocs", 0)),
        new("ui_recent_apps_off", "custom", "Часто используемые приложения", "Оболочка перестаёт считать часто запускаемые приложения.", L, 0, Hkcu(Advanced, "Start_TrackProgs", 0)),
        new("ui_file_extensions", "custom", "Показывать расширения файлов", "Проводник всегда показывает .exe, .zip, .json и другие расширения.", L, 0, Hkcu(Advanced, "HideFileExt", 0)),
        new("ui_compact_explorer", "custom", "Компактный Проводник", "Уменьшает вертикальные отступы в Проводнике.", L, 0, Hkcu(Advanced, "UseCompactMode", 1)),
        new("ui_taskbar_left", "custom", "Панель задач слева", "Переносит кнопки панели задач Windows 11 к левому краю.", L, 0, Hkcu(Advanced, "TaskbarAl", 0)),
        new("ui_aero_shake_off", "custom", "Отключить Aero Shake", "Встряхивание окна больше не сворачивает остальные.", L, 0, Hkcu(Advanced, "DisallowShaking", 1)),
        new("ui_lockscreen_off", "custom", "Отключить экран блокировки", "При входе сразу открывается поле пароля, без экрана блокировки.", L, 0, Hklm(@"SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen", 1)),
        // tasks
        new("task_compat_appraiser", "tasks", "Microsoft Compatibility Appraiser", "Отключает задачу совместимости и телеметрии. Windows Update может её пересоздать.", L, 2, [new TaskOp(Experience + "Microsoft Compatibility Appraiser")]),
        new("task_program_data", "tasks", "ProgramDataUpdater", "Отключает задачу Application Experience ProgramDataUpdater.", L, 2, [new TaskOp(Experience + "ProgramDataUpdater")]),
        new("task_ceip_consolidator", "tasks", "CEIP Consolidator", "Отключает фоновую задачу CEIP, где она есть.", L, 2, [new TaskOp(@"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator")]),
        new("task_ceip_usb", "tasks", "USB CEIP", "Отключает задачу USB Customer Experience Improvement.", L, 2, [new TaskOp(@"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip")]),
        new("task_feedback_dmclient", "tasks", "Feedback DmClient", "Отключает задачу отзывов Windows.", L, 2, [new TaskOp(@"\Microsoft\Windows\Feedback\Siuf\DmClient")]),
        new("task_feedback_scenario", "tasks", "Feedback Scenario Download", "Отключает загрузку сценариев отзывов.", L, 2, [new TaskOp(@"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload")]),
        new("task_maps_update", "tasks", "Maps Update Task", "Отключает фоновое обновление офлайн-карт.", L, 2, [new TaskOp(@"\Microsoft\Windows\Maps\MapsUpdateTask")]),
        new("task_winsat", "tasks", "WinSAT Maintenance", "Отключает плановый WinSAT; ручная оценка производительности работает.", L, 2, [new TaskOp(@"\Microsoft\Windows\Maintenance\WinSAT")]),
        new("task_wer_queue", "tasks", "WER Queue Reporting", "Отключает фоновую отправку очереди отчётов об ошибках.", L, 3, [new TaskOp(@"\Microsoft\Windows\Windows Error Reporting\QueueReporting")]),
        new("task_diskfootprint", "tasks", "DiskFootprint Diagnostics", "Отключает плановый анализ занятого места DiskFootprint.", L, 3, [new TaskOp(@"\Microsoft\Windows\DiskFootprint\Diagnostics")]),
        new("task_maps_toast", "tasks", "Maps Toast Task", "Отключает уведомления и фоновую задачу офлайн-карт, если Карты не нужны.", L, 3, [new TaskOp(@"\Microsoft\Windows\Maps\MapsToastTask")]),
        new("task_startup_app", "tasks", "StartupAppTask", "Отключает фоновый анализ автозапуска Application Experience.", L, 3, [new TaskOp(Experience + "StartupAppTask")]),
        new("task_pca_patch", "tasks", "PcaPatchDbTask", "Отключает обновление базы помощника совместимости программ.", L, 3, [new TaskOp(Experience + "PcaPatchDbTask")]),
        new("task_power_efficiency", "tasks", "Power Efficiency Diagnostics", "Отключает плановый анализ энергоэффективности; отчёт powercfg можно запустить вручную.", L, 3, [new TaskOp(@"\Microsoft\Windows\Power Efficiency Diagnostics\AnalyzeSystem")]),
        new("task_cloud_experience", "tasks", "CloudExperienceHost CreateObjectTask", "Отключает фоновую облачную задачу первого входа.", L, 3, [new TaskOp(@"\Microsoft\Windows\CloudExperienceHost\CreateObjectTask")]),
        new("task_speech_model", "tasks", "SpeechModelDownloadTask", "Отключает фоновую загрузку речевых моделей, если распознавание речи не используется.", L, 3, [new TaskOp(@"\Microsoft\Windows\Speech\SpeechModelDownloadTask")]),
        new("task_disk_diagnostic", "tasks", "Disk Diagnostic Data Collector", "Отключает фоновый сборщик диагностики дисков. Только вручную: диагностика станет неполнее.", M, 0, [new TaskOp(@"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector")]),
        new("task_autochk_proxy", "tasks", "Autochk Proxy", "Отключает фоновую задачу Autochk Proxy. Не входит в пресеты.", M, 0, [new TaskOp(@"\Microsoft\Windows\Autochk\Proxy")]),
        new("task_family_safety", "tasks", "Family Safety Monitor", "Отключает семейный контроль. Не включайте, если пользуетесь родительским контролем.", M, 0, [new TaskOp(@"\Microsoft\Windows\Shell\FamilySafetyMonitor")]),
        new("task_license_validation", "tasks", "Clip License Validation", "Отключает плановую проверку лицензий приложений Store. Может задеть приложения Microsoft Store.", M, 0, [new TaskOp(@"\Microsoft\Windows\Clip\License Validation")]),
        new("task_proactive_scan", "tasks", "Chkdsk ProactiveScan", "Отключает фоновую проактивную проверку NTFS. Диагностика диска станет реже.", M, 0, [new TaskOp(@"\Microsoft\Windows\Chkdsk\ProactiveScan")]),
        new("task_component_cleanup", "tasks", "StartComponentCleanup", "Отключает автоочистку хранилища компонентов. WinSxS будет расти быстрее.", M, 0, [new TaskOp(@"\Microsoft\Windows\Servicing\StartComponentCleanup")]),
        new("task_scheduled_defrag", "tasks", "Плановая оптимизация дисков", "Отключает встроенное расписание дефрагментации/TRIM. На SSD это плановый TRIM — не рекомендуется, только вручную.", H, 0, [new TaskOp(@"\Microsoft\Windows\Defrag\ScheduledDefrag")]),
        // services: stopped until the Extreme game session ends, start types untouched
        new("service_diagtrack", "services", "Connected User Experiences (DiagTrack)", "Останавливает службу диагностического отслеживания до конца сессии.", M, 0, [new ServiceOp("DiagTrack")]),
        new("service_maps", "services", "Downloaded Maps Manager", "Останавливает MapsBroker, если офлайн-карты не нужны.", L, 0, [new ServiceOp("MapsBroker")]),
        new("service_sysmain", "services", "SysMain", "Только ручной эксперимент: Microsoft советует оставлять SysMain включённой. Для сравнения с обязательным откатом.", X, 0, [new ServiceOp("SysMain")]),
        new("service_search", "services", "Windows Search", "Экспериментально останавливает индексатор. Поиск Windows станет хуже.", M, 0, [new ServiceOp("WSearch")]),
        new("service_xbox_auth", "services", "Xbox Live Auth Manager", "Останавливает вход Xbox. Не для Game Pass и игр Xbox.", M, 0, [new ServiceOp("XblAuthManager")]),
        new("service_xbox_save", "services", "Xbox Live Game Save", "Останавливает облачные сохранения Xbox.", M, 0, [new ServiceOp("XblGameSave")]),
        new("service_xbox_net", "services", "Xbox Live Networking", "Останавливает сетевую службу Xbox.", M, 0, [new ServiceOp("XboxNetApiSvc")]),
        new("service_lmhosts", "services", "TCP/IP NetBIOS Helper", "Microsoft допускает отключение, если не нужны старые общие ресурсы NetBIOS и зависящие от NetBT программы.", M, 0, [new ServiceOp("lmhosts")]),
        new("service_tapi", "services", "Телефония (TapiSrv)", "Допустимо, если TAPI и маршрутизация удалённого доступа не используются.", L, 0, [new ServiceOp("TapiSrv")]),
        new("service_remote_registry", "services", "Удалённый реестр", "Закрывает удалённый доступ к реестру. Дома не нужен и обычно уже выключен.", L, 0, [new ServiceOp("RemoteRegistry")]),
        new("service_fax", "services", "Факс", "Останавливает службу факсов, если факс-модема нет.", L, 0, [new ServiceOp("Fax")]),
        new("service_print_notify", "services", "Расширения и уведомления принтеров", "Останавливает уведомления расширений печати. Сама печать работает.", L, 0, [new ServiceOp("PrintNotify")]),
        new("service_wmp_network", "services", "Сетевой доступ Windows Media Player", "Останавливает раздачу библиотеки WMP по сети.", L, 0, [new ServiceOp("WMPNetworkSvc")]),
        new("service_retail_demo", "services", "Retail Demo", "Останавливает демонстрационный режим для магазинов.", L, 0, [new ServiceOp("RetailDemo")]),
        new("service_dmwappush", "services", "WAP Push Message Routing", "Останавливает маршрутизацию push-сообщений управления устройством.", L, 0, [new ServiceOp("dmwappushservice")]),
        new("service_diag_hub", "services", "Diagnostics Hub Collector", "Останавливает сборщик диагностики Visual Studio. Нужен только при профилировании из VS.", L, 0, [new ServiceOp("diagnosticshub.standardcollector.service")]),
        new("service_wersvc", "services", "Служба Windows Error Reporting", "Останавливает службу отчётов об ошибках. Диагностика сбоев станет неполнее.", M, 0, [new ServiceOp("WerSvc")]),
        new("service_insider", "services", "Служба Windows Insider", "Останавливает службу программы Insider. Не для участников Insider.", M, 0, [new ServiceOp("wisvc")]),
        new("service_dps", "services", "Служба политики диагностики", "Останавливает DPS: встроенные средства устранения неполадок не работают. Для опытных.", H, 0, [new ServiceOp("DPS")]),
        new("service_wdi_host", "services", "Узел службы диагностики", "Останавливает узел диагностики. Часть мастеров устранения неполадок перестанет работать.", H, 0, [new ServiceOp("WdiServiceHost")]),
        new("service_pca", "services", "Помощник по совместимости программ", "Останавливает помощника совместимости. Старые программы не получат автоматических исправлений запуска.", M, 0, [new ServiceOp("PcaSvc")]),
        // components
        new("component_vbs", "components", "Memory Integrity / VBS выключены", "Отключает изоляцию ядра через снимок Экстрима. Снижает защиту.", H, 4, [new ExtremeOp(true)], Restart: true),
        new("component_vmp", "components", "Virtual Machine Platform выключена", "Отключает VMP. Может сломать WSL 2, Docker и виртуальные машины.", H, 0, [new ExtremeOp(false)], Restart: true),
        new("component_hyperv", "components", "Hyper-V выключен", "Отключает Hyper-V до восстановления. Нужна перезагрузка.", H, 0, [new FeatureOp("Microsoft-Hyper-V-All")], Restart: true),
        new("component_wsl", "components", "WSL выключена", "Отключает подсистему Windows для Linux до восстановления.", H, 0, [new FeatureOp("Microsoft-Windows-Subsystem-Linux")], Restart: true),
        new("component_sandbox", "components", "Песочница Windows выключена", "Отключает Windows Sandbox до восстановления.", M, 0, [new FeatureOp("Containers-DisposableClientVM")], Restart: true),
        // legacy
        new("legacy_smb1", "legacy", "SMB 1.0 выключен", "Отключает устаревший компонент SMB1, если он установлен.", L, 2, [new FeatureOp("SMB1Protocol")], Restart: true),
        new("legacy_powershell2", "legacy", "PowerShell 2.0 выключен", "Отключает устаревший PowerShell 2.0, если он установлен.", L, 2, [new FeatureOp("MicrosoftWindowsPowerShellV2Root")]),
        new("legacy_telnet", "legacy", "Клиент Telnet выключен", "Отключает устаревший клиент Telnet, если он установлен и не нужен.", L, 3, [new FeatureOp("TelnetClient")]),
        new("legacy_tftp", "legacy", "Клиент TFTP выключен", "Отключает клиент TFTP, если он не нужен для старого сетевого оборудования.", L, 3, [new FeatureOp("TFTP")]),
        new("legacy_directplay", "legacy", "DirectPlay выключен", "Отключает устаревший DirectPlay. Он может понадобиться старым играм, поэтому в пресеты не входит.", M, 0, [new FeatureOp("DirectPlay")])
    ];
}
