using System.Diagnostics;

namespace AlveRex.Optimization;

/// <summary>
/// How a game have to be treated, because engines do not share threading models.
/// </summary>
/// <param name="EngineName">Free-text name from the catalog, kept so it can be shown to the user.</param>
/// <param name="Threading">Whether the frame runs on one hot thread or spreads over a worker pool.</param>
/// <param name="CompilesShadersAtRuntime">True when the engine still builds pipeline state on the fly, so a cold shader cache is normal and expected.</param>
/// <param name="StreamsWorldFromDisk">True when the engine pages world data in while playing, so disk throughput matters during the session.</param>
/// <param name="Summary">One line explaining the consequence for this optimizer.</param>
public sealed record GameEngineProfile(
    string EngineName,
    EngineThreading Threading,
    bool CompilesShadersAtRuntime,
    bool StreamsWorldFromDisk,
    string Summary)
{
    /// <summary>
    /// Engines that cannot produce a frame without their main thread. Pushing
    /// such an engine's main thread off a core it wants hurts
    /// 1%/0.1% lows, because the stall still happens and now also hops cores.
    /// </summary>
    public bool AllowsFastCoreSteering => Threading != EngineThreading.NarrowHotPath;

    /// <summary>
    /// Above-normal for main-thread-bound engines instead of High. High makes
    /// the process preempt the core it was just relieved of, undoing the
    /// offload by running over itself.
    /// </summary>
    public ProcessPriorityClass PreferredPriority =>
        Threading == EngineThreading.NarrowHotPath ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.High;

    /// <summary>
    /// True for engines that build pipeline state on the fly, so removing
    /// their shader cache is harmful.
    /// </summary>
    public bool ShaderCacheCleanupHarmful => CompilesShadersAtRuntime;

    /// <summary>
    /// Turns the free-text engine name from the catalog into a behaviour
    /// profile. Substring match with precedence, because titles carry suffixes
    /// (“Unreal Engine 3”, “Anvil Next”, “id Tech 4”) that still have to resolve.
    /// </summary>
    public static GameEngineProfile Resolve(string? engine)
    {
        // Null and whitespace-only names both collapse to empty and resolve to Unknown. Other
        // names are kept trimmed for display.
        var name = (engine ?? "").Trim();
        // Matching is case-insensitive substring. Earlier checks win, so the order of the checks
        // below decides every name that contains two tokens.
        bool Has(string token) => name.Contains(token, StringComparison.OrdinalIgnoreCase);

        // Unknown has thread model Unknown, so it allows core steering, prefers High priority and
        // does not flag shader-cache cleanup as harmful.
        if (name.Length == 0) return Unknown;

        // Wide frame-time engines: the worker pool is the frame, so moving any
        // one thread is safe — and reducing contention helps.
        if (Has("Unreal") && !Has("Engine 3"))
            return new(name, EngineThreading.WidePool, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: true,
                "Unreal Engine: широкий пул воркеров и компиляция шейдеров по ходу игры.");
        // Must run before the plain "Source" check further down. Otherwise "Source 2" would
        // resolve as narrow-path Source.
        if (Has("Source 2"))
            return new(name, EngineThreading.WidePool, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: false,
                "Source 2: широкий пул воркеров, синхронизация кадра чувствительна к задержке.");
        if (Has("Unity"))
            return new(name, EngineThreading.WidePool, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: true,
                "Unity: система задач раскладывает работу по ядрам, мир подгружается на ходу.");
        // These tokens are short, so any name containing them anywhere resolves here unless an
        // earlier check already matched.
        if (Has("RAGE") || Has("Insomniac") || Has("RED"))
            return new(name, EngineThreading.WidePool, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: true,
                "Движок открытого мира: потоковая подгрузка и компиляция шейдеров на ходу.");
        if (Has("Frostbite") || Has("Snowdrop") || Has("Anvil") || Has("Dunia") || Has("Creation Engine") ||
            Has("IW Engine") || Has("ForzaTech") || Has("Decima") || Has("Northlight") || Has("RE Engine") ||
            Has("Dagor") || Has("CryEngine") || Has("Slipspace") || Has("id Tech") || Has("Divinity") ||
            Has("Naughty Dog") || Has("Sucker Punch") || Has("Santa Monica") || Has("Hello Games") ||
            Has("Asobo") || Has("Stingray") || Has("Swarm"))
            return new(name, EngineThreading.WidePool, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: true,
                "Современный движок AAA: многопоточный рендер, шейдеры и мир подгружаются на ходу.");

        // A real base, but the main thread is still the contended resource:
        // offloading work *from* it is what helps.
        if (Has("FromSoftware"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: true, StreamsWorldFromDisk: true,
                "Главный поток решает, но шейдеры компилируются по ходу игры.");
        // Reached only for names without "Source 2". Here "Source" and "Respawn" give a
        // narrow-path profile with no runtime shader compilation.
        if (Has("Source") || Has("Respawn"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: false, StreamsWorldFromDisk: false,
                "Source: кадр держится на паре горячих потоков.");
        // "Unreal Engine 3" only arrives here because the first Unreal check excludes names
        // containing "Engine 3". For example, "Unreal Engine 3" resolves narrow-path with no
        // runtime shaders.
        if (Has("BigWorld") || Has("LithTech") || Has("MT Framework") || Has("Crystal Tools") ||
            Has("XNA") || Has("MonoGame") || Has("Prism3D") || Has("Chrome Engine") || Has("EGO") ||
            Has("Unreal Engine 3"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: false, StreamsWorldFromDisk: false,
                "Кадр держится на одном-двух потоках.");
        // Narrow-path like the others in this group, but streams the world from disk.
        if (Has("Blizzard"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: false, StreamsWorldFromDisk: true,
                "Движок Blizzard: главный поток решает, мир подгружается на ходу.");
        if (Has("Java"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: false, StreamsWorldFromDisk: true,
                "Java: генерация мира и отрисовка держатся на главном потоке.");
        // Last named group. Any name that misses every token falls through to the Unknown defaults
        // below.
        if (Has("Roblox") || Has("Core") || Has("GGG") || Has("RenderDragon"))
            return new(name, EngineThreading.NarrowHotPath, CompilesShadersAtRuntime: false, StreamsWorldFromDisk: false,
                "Кадр держится на паре горячих потоков.");

        // Keeps the general Unknown behaviour but shows the catalog's own name instead of "PC".
        return Unknown with { EngineName = name };
    }

    /// <summary>
    /// Shared default instance, also returned as-is for empty names. Its EngineName "PC" is what
    /// users see when no name was given.
    /// </summary>
    public static GameEngineProfile Unknown { get; } = new("PC", EngineThreading.Unknown, false, false,
        "Движок не определён — общие правила.");
}
