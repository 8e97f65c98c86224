using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Services;

/// <summary>
/// One game session: the game gets its profile's priority, the highest memory priority and
/// HighQoS scheduling, its traffic a DSCP tag and background uploads a cap (temporary QoS policies
/// of the active store), and SessionSystemBoostService holds the background back. The game's own
/// settings are remembered by GameSessionRecoveryService and everything else in last-session.json
/// before anything changes, so StopAsync, the game's exit, a hang or the next start after a crash
/// puts it all back. Focus mode Off only measures.
/// </summary>
public sealed class GameSessionService(LogService log, AdminService admin, NetworkDiagnosticsService network,
    SessionSystemBoostService systemBoost, GameSessionRecoveryService recovery)
{
    private const string PolicyPrefix = "AlveRex Session";
    private const uint HighestMemoryPriority = 5;
    private const int HangPolls = 3;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly Dictionary<int, TimeSpan> _threads = [];
    private Journal? _journal;
    private GameProcessCandidate? _game;
    private DateTime _sampledAt;
    private TimeSpan _cpuAt;
    private int _hangs;

    /// <summary>What a session changed, written to last-session.json before and after each step.</summary>
    private sealed class Journal
    {
        public string SessionId { get; set; } = "";
        public int ProcessId { get; set; }
        public long StartedUtcTicks { get; set; }
        public bool GameQosChanged { get; set; }
        public uint GameQosControl { get; set; }
        public uint GameQosState { get; set; }
        public bool TrafficPolicies { get; set; }
        public SessionSystemBoostSnapshot? System { get; set; }
    }

    /// <summary>CPU time of the game's threads over one interval; shares are of one logical core and of the whole CPU.</summary>
    public sealed record ThreadLoad(int ActiveThreads, bool FrameThreadSaturated, double ProcessCpuShare, double TopCoreShare);

    public double LinkCapacityMbps { get; set; }

    /// <summary>Null when the link was never measured, so no default reads as a measurement.</summary>
    public double? LinkBufferbloatMs { get; set; }

    public GameSessionSnapshot Snapshot { get; private set; } = new();
    public string SessionId => _journal?.SessionId ?? "";
    public string SessionEndReason { get; private set; } = "";

    /// <summary>The game whose session ended because it stopped responding; 0 when none.</summary>
    public int HangGuardedProcessId { get; private set; }

    public async Task<GameSessionStartResult> StartAsync(GameProcessCandidate game, AppSettings settings, OptimizationProfile? profile,
        CancellationToken cancellationToken, BoostSessionPolicy policy)
    {
        if (Snapshot.Active)
            return new(false, false, Lang.T("Игровая сессия уже идёт.", "A game session is already running."));
        // A journal whose restore did not finish holds the real originals: it is put back before
        // a new session records the still-raised state as its own.
        if (File.Exists(AppPaths.SessionFile))
        {
            try { await RecoverAfterCrashAsync(); }
            catch (Exception ex) { log.Warning(Lang.T("Прошлая сессия не возвращена", "The previous session was not restored"), ex.Message); }
            if (File.Exists(AppPaths.SessionFile))
                return new(false, false, Lang.T("Сначала завершите восстановление прошлой сессии.", "Finish restoring the previous session first."));
        }
        Process process;
        try
        {
            process = Process.GetProcessById(game.ProcessId);
            if (process.HasExited) { process.Dispose(); throw new ArgumentException(); }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new(false, false, Lang.T("Игровой процесс больше не доступен.", "The game process is no longer available."));
        }

        using (process)
        {
            var journal = new Journal { SessionId = Guid.NewGuid().ToString("N"), ProcessId = process.Id };
            var applied = new List<string>();
            var memoryProtected = false;
            try
            {
                journal.StartedUtcTicks = process.StartTime.ToUniversalTime().Ticks;
                _game = game; _journal = journal; _hangs = 0; _threads.Clear(); _sampledAt = default;
                SessionEndReason = "";
                if (HangGuardedProcessId != game.ProcessId) HangGuardedProcessId = 0;
                if (settings.GameFocusMode == GameFocusMode.Off)
                {
                    Snapshot = new GameSessionSnapshot { Active = true, ProcessId = process.Id };
                    return new(true, false, Lang.T($"{game.DisplayName}: только мониторинг, процессы не меняются.", $"{game.DisplayName}: monitoring only, no process is changed."));
                }

                var previousPriority = process.PriorityClass;
                var previousBoost = process.PriorityBoostEnabled;
                uint? previousMemory = TryReadMemoryPriority(process, out var memory) ? memory : null;
                recovery.Remember(process, previousPriority, previousBoost, previousMemory);
                Save(journal);
                var profilePolicy = ProfilePolicyService.Resolve(profile);
                if (settings.EnableGameProcessPriority)
                {
                    // Realtime starves input and audio; High only on 8+ logical cores and never next to a live encoder.
                    var priority = profilePolicy.GamePriority == ProcessPriorityClass.RealTime ? ProcessPriorityClass.High : profilePolicy.GamePriority;
                    if (priority == ProcessPriorityClass.High && (policy.ProtectEncoder || Environment.ProcessorCount < 8)) priority = ProcessPriorityClass.AboveNormal;
                    process.PriorityClass = priority;
                    process.PriorityBoostEnabled = true;
                    applied.Add(Lang.T("приоритет " + priority, "priority " + priority));
                }
                if (settings.EnableGameMemoryPriority)
                {
                    memoryProtected = BoostProcessTools.TrySetMemoryPriority(process, HighestMemoryPriority)
                        && TryReadMemoryPriority(process, out var now) && now == HighestMemoryPriority;
                    if (memoryProtected) applied.Add(Lang.T("память игры", "game memory"));
                }
                if (settings.EnableGameHighQos && BoostProcessTools.TryReadQos(process, out var qos))
                {
                    journal.GameQosControl = qos.ControlMask; journal.GameQosState = qos.StateMask;
                    journal.GameQosChanged = true;
                    Save(journal);
                    // Execution speed controlled and not throttled is HighQoS.
                    var high = qos; high.ControlMask |= 1u; high.StateMask &= ~1u;
                    if (BoostProcessTools.TryWriteQos(process, high)) applied.Add("HighQoS");
                }
                if ((settings.EnableGameTrafficPriority || settings.EnableBackgroundTrafficShaper) && admin.IsAdministrator)
                {
                    journal.TrafficPolicies = true;
                    Save(journal);
                    if (await ApplyTrafficAsync(game, settings, cancellationToken))
                        applied.Add(Lang.T("сеть", "network"));
                }

                journal.System = await systemBoost.ApplyAsync(game.ExecutablePath, settings.EnableSessionSystemBoost,
                    settings.EnableBackgroundPriorityControl, settings.EnableBackgroundMemoryPriority,
                    game.GameId is "cs2" or "dota2", settings.GameFocusMode, profilePolicy, cancellationToken);
                Save(journal);
                var held = journal.System.BackgroundPriorities.Select(item => item.ProcessId)
                    .Concat(journal.System.BackgroundPowerQos.Select(item => item.ProcessId))
                    .Concat(journal.System.BackgroundMemoryPriorities.Select(item => item.ProcessId)).Distinct().Count();
                Snapshot = new GameSessionSnapshot { Active = true, ProcessId = process.Id, BackgroundProcesses = held, GameMemoryProtected = memoryProtected };
                log.Success(Lang.T("Игровая сессия запущена", "Game session started"), $"{game.DisplayName} · {string.Join(" · ", applied)} · {journal.System.StatusText}");
                return new(true, false, Lang.T($"Игровая сессия: {game.DisplayName}", $"Game session: {game.DisplayName}")
                    + (applied.Count > 0 ? " · " + string.Join(" · ", applied) : "") + " · " + Lang.Phrase(journal.System.StatusText));
            }
            catch (Exception ex)
            {
                var denied = ex is Win32Exception && !admin.IsAdministrator;
                try { await RestoreAsync(journal); } catch (Exception restoreError) { log.Warning(Lang.T("Сессия откатилась не полностью", "The session was not fully rolled back"), restoreError.Message); }
                if (ex is OperationCanceledException) throw;
                log.Warning(Lang.T("Игровая сессия не запущена", "The game session did not start"), ex.Message);
                return new(false, denied, denied
                    ? Lang.T("Игра запущена с правами администратора — перезапустите программу от администратора.", "The game runs elevated — restart the app as administrator.")
                    : ex.Message);
            }
        }
    }

    public async Task<GameSessionLiveMetrics> PollAsync(RealtimeLatencySnapshot? latency, CancellationToken cancellationToken = default)
    {
        if (_journal is not { } journal || !Snapshot.Active) return new GameSessionLiveMetrics { Latency = latency };
        Process process;
        try
        {
            process = Process.GetProcessById(journal.ProcessId);
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != journal.StartedUtcTicks) { process.Dispose(); throw new ArgumentException(); }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            await EndAsync(Lang.T("Игра закрыта — настройки сессии возвращены", "The game closed — session settings were restored"));
            return new GameSessionLiveMetrics { SampledUtc = DateTimeOffset.UtcNow, Latency = latency };
        }

        using (process)
        {
            // A window that stops answering for three polls in a row is not held at a raised
            // priority; the watcher does not set the same process up again.
            _hangs = await Task.Run(() => process.Responding, cancellationToken) ? 0 : _hangs + 1;
            // A stop that ran while the window was being asked has ended this session.
            if (!ReferenceEquals(_journal, journal)) return new GameSessionLiveMetrics { Latency = latency };
            if (_hangs >= HangPolls)
            {
                HangGuardedProcessId = journal.ProcessId;
                await EndAsync(Lang.T("Игра не отвечает — сессия снята, приоритеты возвращены", "The game stopped responding — the session ended and priorities were restored"));
                return new GameSessionLiveMetrics { SampledUtc = DateTimeOffset.UtcNow, Latency = latency };
            }

            var now = DateTime.UtcNow;
            var cpu = process.TotalProcessorTime;
            var delta = new Dictionary<int, TimeSpan>();
            var current = new Dictionary<int, TimeSpan>();
            foreach (ProcessThread thread in process.Threads)
            {
                try { current[thread.Id] = thread.TotalProcessorTime; }
                catch { continue; }
                delta[thread.Id] = current[thread.Id] - _threads.GetValueOrDefault(thread.Id);
            }
            var elapsed = now - _sampledAt;
            var cpuPercent = 0d;
            if (_sampledAt != default && elapsed > TimeSpan.Zero)
            {
                var load = ReadThreadLoad(delta, elapsed, Environment.ProcessorCount);
                cpuPercent = (cpu - _cpuAt).TotalSeconds / elapsed.TotalSeconds / Environment.ProcessorCount * 100;
                if (load.ActiveThreads > 0)
                    Snapshot = new GameSessionSnapshot
                    {
                        Active = true, ProcessId = Snapshot.ProcessId, BackgroundProcesses = Snapshot.BackgroundProcesses,
                        GameMemoryProtected = Snapshot.GameMemoryProtected, FrameThreadSaturated = load.FrameThreadSaturated, FrameThreadCoreShare = load.TopCoreShare
                    };
            }
            _threads.Clear();
            foreach (var (id, time) in current) _threads[id] = time;
            _sampledAt = now; _cpuAt = cpu;

            // A latency reading older than 30 s is measured again for the session's own game.
            if (latency is not { Available: true } || DateTime.UtcNow - latency.ObservedUtc > TimeSpan.FromSeconds(30))
            {
                try { latency = await network.MeasureRealtimeAsync(_game, null, cancellationToken); }
                catch (Exception ex) when (ex is not OperationCanceledException) { log.Warning(Lang.T("Задержка сессии не измерена", "Session latency was not measured"), ex.Message); }
            }
            return new GameSessionLiveMetrics
            {
                SampledUtc = DateTimeOffset.UtcNow,
                GameCpuPercent = Math.Round(Math.Max(0, cpuPercent), 1),
                GameWorkingSetGb = process.WorkingSet64 / 1073741824d,
                Latency = latency
            };
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_journal is not { } journal) return;
        cancellationToken.ThrowIfCancellationRequested();
        await RestoreAsync(journal);
        log.Info(Lang.T("Игровая сессия остановлена", "Game session stopped"), _game?.DisplayName);
    }

    /// <summary>
    /// Puts back what a session interrupted by a crash left: the game's own settings, the QoS
    /// policies and the background. Null when nothing was left.
    /// </summary>
    public async Task<string?> RecoverAfterCrashAsync()
    {
        var parts = new List<string>();
        if (recovery.RecoverPending() is { } game) parts.Add(game);
        Journal? journal = null;
        try
        {
            if (File.Exists(AppPaths.SessionFile)) journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(AppPaths.SessionFile));
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Журнал игровой сессии повреждён", "The game session journal is damaged"), ex.Message);
            File.Delete(AppPaths.SessionFile);
        }
        if (journal is null) return parts.Count == 0 ? null : string.Join("; ", parts);
        await RestoreAsync(journal);
        parts.Add(Lang.T("фон, сеть и системные настройки сессии", "the session's background, network and system settings"));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Shares of the game's threads over one interval. The frame thread is saturated when the
    /// hottest thread holds 80 % or more of one logical core while the whole process stays under
    /// 90 % of the CPU (a process filling every core is CPU-bound, not thread-bound). Threads below
    /// 1 % of a core do not count as active.
    /// </summary>
    public static ThreadLoad ReadThreadLoad(Dictionary<int, TimeSpan> delta, TimeSpan elapsed, int logicalCores)
    {
        if (elapsed <= TimeSpan.Zero || delta.Count == 0) return new(0, false, 0, 0);
        var shares = delta.Values.Select(time => Math.Max(0, time.TotalSeconds) / elapsed.TotalSeconds).ToArray();
        var top = Math.Min(1, shares.Max());
        var process = Math.Min(1, shares.Sum() / Math.Max(1, logicalCores));
        return new(shares.Count(share => share >= 0.01), top >= 0.8 && process < 0.9, process, top);
    }

    /// <summary>Writes the saved memory priority back; true only when it differed and the write took.</summary>
    public static bool TryRestoreMemoryPriority(Process process, uint priority)
        => (!TryReadMemoryPriority(process, out var current) || current != priority)
           && BoostProcessTools.TrySetMemoryPriority(process, priority);

    private async Task EndAsync(string reason)
    {
        try { if (_journal is { } journal) await RestoreAsync(journal); }
        catch (Exception ex) { log.Error(Lang.T("Сессия завершилась, но возврат не полный", "The session ended but the restore is incomplete"), ex); }
        SessionEndReason = reason;
        log.Info(reason, _game?.DisplayName);
    }

    /// <summary>
    /// Every step runs even when another fails; the journal is deleted only when all succeeded, so
    /// the next start tries again.
    /// </summary>
    private async Task RestoreAsync(Journal journal)
    {
        var errors = new List<Exception>();
        async Task Step(Func<Task> step) { try { await step(); } catch (Exception ex) { errors.Add(ex); } }
        if (journal.TrafficPolicies) await Step(async () =>
        {
            var result = await RunPowerShellAsync(RemovePolicies);
            if (!result.Success) throw new InvalidOperationException(result.StandardError);
        });
        if (journal.GameQosChanged) await Step(() =>
        {
            using var process = Process.GetProcessById(journal.ProcessId);
            if (process.StartTime.ToUniversalTime().Ticks == journal.StartedUtcTicks && BoostProcessTools.TryReadQos(process, out var qos))
            {
                qos.ControlMask = (qos.ControlMask & ~1u) | (journal.GameQosControl & 1u);
                qos.StateMask = (qos.StateMask & ~1u) | (journal.GameQosState & 1u);
                BoostProcessTools.TryWriteQos(process, qos);
            }
            return Task.CompletedTask;
        });
        await Step(() => { recovery.RecoverPending(); return Task.CompletedTask; });
        if (journal.System is { } system) await Step(() => systemBoost.RestoreAsync(system));
        Snapshot = new GameSessionSnapshot();
        if (ReferenceEquals(journal, _journal)) _journal = null;
        // A game that already exited has nothing left to restore on its side.
        errors.RemoveAll(error => error is ArgumentException);
        if (errors.Count > 0) throw new AggregateException(errors);
        if (File.Exists(AppPaths.SessionFile)) File.Delete(AppPaths.SessionFile);
    }

    private async Task<bool> ApplyTrafficAsync(GameProcessCandidate game, AppSettings settings, CancellationToken cancellationToken)
    {
        var lines = new List<string> { "$ErrorActionPreference = 'Stop'", RemovePolicies };
        var exe = Path.GetFileName(game.ExecutablePath);
        if (settings.EnableGameTrafficPriority && exe.Length > 0)
            lines.Add($"New-NetQosPolicy -Name '{PolicyPrefix} Game' -AppPathNameMatchCondition '{Quote(exe)}' -DSCPAction 46 -NetworkProfile All -PolicyStore ActiveStore | Out-Null");
        if (settings.EnableBackgroundTrafficShaper)
        {
            var bits = (long)(ShaperMbps(settings.BackgroundThrottleMbps) * 1_000_000);
            foreach (var name in SafeBackgroundExecutables(game.ExecutablePath, settings.StutterRescueWhitelist))
                lines.Add($"New-NetQosPolicy -Name '{PolicyPrefix} {Quote(name)}' -AppPathNameMatchCondition '{Quote(name)}' -ThrottleRateActionBitsPerSecond {bits} -NetworkProfile All -PolicyStore ActiveStore | Out-Null");
        }
        var result = await RunPowerShellAsync(string.Join(Environment.NewLine, lines), cancellationToken);
        if (!result.Success) log.Warning(Lang.T("Политики трафика сессии не применены", "The session traffic policies were not applied"), result.StandardError);
        return result.Success;
    }

    /// <summary>
    /// The background cap: the configured rate, or half the measured link when the link was shown to
    /// hold its latency under load (bufferbloat under 15 ms), since a tight cap buys nothing there.
    /// </summary>
    private double ShaperMbps(int configuredMbps)
        => LinkCapacityMbps > 0 && LinkBufferbloatMs is < 15 ? Math.Max(configuredMbps, LinkCapacityMbps / 2) : Math.Max(1, configuredMbps);

    private static IEnumerable<string> SafeBackgroundExecutables(string gameExecutable, IEnumerable<string> whitelist)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (BoostProcessTools.Classify(process, gameExecutable, whitelist) == BoostProcessClass.SafeBackground
                    && BoostProcessTools.TryGetPath(process) is { } path)
                    names.Add(Path.GetFileName(path));
            }
        }
        return names;
    }

    private static string RemovePolicies =>
        $"Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object {{ $_.Name -like '{PolicyPrefix}*' }} | Remove-NetQosPolicy -PolicyStore ActiveStore -Confirm:$false";

    private static string Quote(string value) => value.Replace("'", "''");

    private static Task<ProcessResult> RunPowerShellAsync(string script, CancellationToken cancellationToken = default)
        => ProcessRunner.RunAsync("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + ProcessRunner.EncodePowerShell(script), TimeSpan.FromSeconds(30), cancellationToken);

    private void Save(Journal journal)
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(AppPaths.SessionFile, JsonSerializer.Serialize(journal, JsonOptions));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryPriorityInformation
    {
        public uint MemoryPriority;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(IntPtr process, int informationClass, ref MemoryPriorityInformation information, uint size);

    private static bool TryReadMemoryPriority(Process process, out uint priority)
    {
        var information = new MemoryPriorityInformation();
        priority = 0;
        try
        {
            if (!GetProcessInformation(process.Handle, 0, ref information, (uint)Marshal.SizeOf<MemoryPriorityInformation>())) return false;
            priority = information.MemoryPriority;
            return true;
        }
        catch { return false; }
    }
}
