/*
 * Tunes a running game and a chosen streaming app for live broadcasting on Windows, and later puts
 * every change back. StartAsync first captures each process's priority class, affinity mask,
 * power-throttling state and memory priority. It then splits logical processors between the two,
 * sets raised priority classes, and extends the same settings to child processes and to other
 * streaming apps. It also writes per-user GPU preference values and can throttle a fixed list of
 * background processes. The originals live in _snapshot and the two child dictionaries and are
 * mirrored to a JSON journal, so StopAsync or RecoverAfterCrash can undo them. Reattach rescans
 * children at most every 15 seconds, and SampleLoad measures CPU share as the difference between
 * two calls, so both are built to be called repeatedly during a session.
 */
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AlveRex.Services;

public sealed class StreamBoostService
{
    private LogService _log;

    private RegistryService _registry;

    /// <summary>
    /// Process names, matched case-insensitively against Process.ProcessName, which has no
    /// extension. ThrottleBackground and LowerBackgroundMemory may slow these down when
    /// holdBackground is set, but the game, the streaming app and any partner apps are still
    /// skipped by their path.
    /// </summary>
    private static readonly HashSet<string> BackgroundProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "YandexDisk", "YandexDisk2",
        "steamwebhelper", "EpicWebHelper", "CCXProcess", "AdobeIPCBroker",
        "AdobeCollabSync", "CreativeCloud", "Widgets", "WidgetService",
        "YourPhone", "PhoneExperienceHost", "SearchIndexer", "MSPCManager"
    };

    /// <summary>
    /// Per-user registry key whose value names are full executable paths. StartAsync writes a
    /// GpuPreference entry for the game and for the streaming app under it, and Restore puts back
    /// the values captured before.
    /// </summary>
    private const string GpuPreferencesPath = "Software\\Microsoft\\DirectX\\UserGpuPreferences";

    /// <summary>
    /// Version written into every PowerThrottlingState this class sets.
    /// </summary>
    private const uint PowerThrottlingCurrentVersion = 1u;

    /// <summary>
    /// Execution-speed bit. As ControlMask it marks this policy as managed; as StateMask it turns
    /// throttling on (ThrottleBackground), while StateMask 0 turns it off (ClearThrottling).
    /// </summary>
    private const uint PowerThrottlingExecutionSpeed = 1u;

    /// <summary>
    /// Information class passed with PowerThrottlingState to Get/SetProcessInformation; the memory
    /// class below is passed with MemoryPriorityInformation instead.
    /// </summary>
    private const int PowerThrottlingInformationClass = 4;

    private const int MemoryPriorityInformationClass = 0;

    /// <summary>
    /// Serializes StartAsync, StopAsync and Reattach, and guards the child-snapshot dictionaries
    /// that MeasureEncoder reads from the sampling path.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// Originals captured at start for the two root processes, the background processes and the GPU
    /// preferences. It is non-null exactly while the mode is active, which is what Active reports.
    /// </summary>
    private StreamBoostSnapshot _snapshot;

    /// <summary>
    /// Mode chosen at start. Later reapplication, child rescans, core counts and the rebalance
    /// condition all read it.
    /// </summary>
    private StreamBalanceMode _mode = StreamBalanceMode.Balanced;

    /// <summary>
    /// Executable paths of the boosted processes, kept so Reattach can find a restarted process by
    /// path; StopAsync clears them to empty.
    /// </summary>
    private string _gamePath = "";

    private string _obsPath = "";

    /// <summary>
    /// Previous CPU-time readings for SampleLoad. A default value means there is no baseline yet,
    /// so the next sample only primes it.
    /// </summary>
    private CpuSample _gameSample;

    private CpuSample _obsSample;

    /// <summary>
    /// Whether the extra core is currently moved to the encoder. SampleLoad calls
    /// ApplyDynamicRebalance only when the wanted state differs from this.
    /// </summary>
    private bool _dynamicRebalanceActive;

    /// <summary>
    /// GPU counter reader, created on the first MeasureEncoder call of a session and disposed by
    /// StopAsync.
    /// </summary>
    private GpuCounterProbe _gpu;

    /// <summary>
    /// Set once a GPU-encoding measurement has given every processor back to both roots. After
    /// that, neither SampleLoad nor the private Reattach applies a split again until StopAsync
    /// resets the flag.
    /// </summary>
    private bool _splitReleased;

    /// <summary>
    /// The split planned at start, or null when the start chose none.
    /// </summary>
    private StreamCoreSplit _split;

    /// <summary>
    /// Original settings of the game's descendants, keyed by process id and captured before they
    /// were changed. An id already present is never captured again, so the stored state stays the
    /// pre-boost one.
    /// </summary>
    private readonly Dictionary<int, StreamProcessSnapshot> _gameChildSnapshots = new Dictionary<int, StreamProcessSnapshot>();

    /// <summary>
    /// Same rule for the streaming app's descendants and for partner streaming apps picked up at
    /// start; Restore and the journal treat all of them alike.
    /// </summary>
    private readonly Dictionary<int, StreamProcessSnapshot> _obsChildSnapshots = new Dictionary<int, StreamProcessSnapshot>();

    /// <summary>
    /// Time of the last child scan; Reattach rescans once 15 seconds have passed since then.
    /// </summary>
    private DateTime _lastChildScanUtc;

    /// <summary>
    /// Static detection result shared by all instances; ResolveEncoder reuses it for 30 seconds.
    /// </summary>
    private static StreamEncoder _cachedEncoder;

    private static DateTime _cachedEncoderUtc;

    /// <summary>
    /// Last conclusive measurement from MeasureEncoder. MeasuredEncoderKind and ResolveEncoder
    /// trust it for 25 seconds, and StopAsync clears it.
    /// </summary>
    private static StreamEncoder _measuredEncoder;

    private static DateTime _measuredEncoderUtc;

    /// <summary>
    /// Classes actually in effect after start, read back from the process. Child rescans use them,
    /// and MeasureEncoder uses them as the base for capping the streaming app.
    /// </summary>
    private ProcessPriorityClass _gamePriority = ProcessPriorityClass.Normal;

    private ProcessPriorityClass _obsPriority = ProcessPriorityClass.Normal;

    /// <summary>
    /// Journal format: indented, with enums written as names, so a priority reads AboveNormal
    /// rather than a number; SelfCheckJournal checks this.
    /// </summary>
    private static readonly JsonSerializerOptions JournalOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Shared list of streaming-app process names, used both to list candidates and to find partner
    /// apps.
    /// </summary>
    private static IReadOnlySet<string> ObsProcessNames => BoostProcessTools.StreamingAppNames;

    public bool Active => _snapshot != null;

    /// <summary>
    /// Fresh 32-character hexadecimal id for each successful start; empty while stopped.
    /// </summary>
    internal string SessionId { get; private set; } = "";

    public static bool SupportsAffinity
    {
        get
        {
            // Masks here are built in one 64-bit value, and a split needs at least four logical
            // processors. So splitting is offered only for 4 to 64 logical processors; outside
            // that range only priorities change.
            int processorCount = Environment.ProcessorCount;
            return processorCount > 3 && processorCount <= 64;
        }
    }

    /// <summary>
    /// Each Win32 function is declared twice, the second pair through EntryPoint, so the same call
    /// can take either the power-throttling structure or the memory-priority structure by
    /// reference.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(nint handle, int infoClass, out PowerThrottlingState info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint handle, int infoClass, ref PowerThrottlingState info, uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetProcessInformation", SetLastError = true)]
    private static extern bool GetProcessMemoryInformation(nint handle, int infoClass, out MemoryPriorityInformation info, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessMemoryInformation(nint handle, int infoClass, ref MemoryPriorityInformation info, uint size);

    public StreamBoostService(LogService log, RegistryService registry)
    {
        _log = log;
        _registry = registry;
    }

    /// <summary>
    /// Lists running streaming apps the user could pick, largest working set first, on a
    /// thread-pool thread. A process is skipped if its name is not in the streaming list, if its
    /// path cannot be read, or if reading any property throws. Cancellation is checked before each
    /// process and ends the task as canceled.
    /// </summary>
    public Task<IReadOnlyList<StreamProcessCandidate>> FindObsAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(delegate
        {
            List<StreamProcessCandidate> candidates = new List<StreamProcessCandidate>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        if (!ObsProcessNames.Contains(process.ProcessName))
                        {
                            continue;
                        }
                        // A candidate must have a path, because StartAsync, Reattach and the
                        // journal all identify the process by it.
                        string executablePath = SafePath(process);
                        if (string.IsNullOrWhiteSpace(executablePath))
                        {
                            continue;
                        }
                        candidates.Add(new StreamProcessCandidate
                        {
                            ProcessId = process.Id,
                            ProcessName = process.ProcessName,
                            ExecutablePath = executablePath,
                            DisplayName = DescribeObs(process.ProcessName),
                            Subtitle = $"PID {process.Id} · {FormatMemory(process.WorkingSet64)}",
                            WorkingSetBytes = process.WorkingSet64
                        });
                    }
                    catch
                    {
                    }
                }
            }
            // OrderByDescending is stable, so instances with equal working sets keep their
            // enumeration order.
            return (IReadOnlyList<StreamProcessCandidate>)candidates.OrderByDescending((StreamProcessCandidate item) => item.WorkingSetBytes).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Turns a process name into a display title by comparing it in lower case; names not in the
    /// table are shown unchanged.
    /// </summary>
    private static string DescribeObs(string processName)
    {
        return processName.ToLowerInvariant() switch
        {
            "obs64" => "OBS Studio (64-бит)",
            "obs32" or "obs" or "obs-studio" => "OBS Studio",
            "streamlabs obs" or "streamlabs-obs" or "streamlabs desktop" => "Streamlabs Desktop",
            "xsplit.core" or "xsplitbroadcaster" or "xsplitgamesource" => "XSplit Broadcaster",
            "twitch studio" => "Twitch Studio",
            "tiktok live studio" or "tiktoklivestudio" => "TikTok LIVE Studio",
            "tiktok live studio launcher" => "TikTok LIVE Studio (Launcher)",
            "vmix64" or "vmix32" or "vmix" => "vMix",
            "restream studio" => "Restream Studio",
            "prismlivestudio" => "Prism Live Studio",
            "lightstream studio" => "Lightstream Studio",
            _ => processName
        };
    }

    /// <summary>
    /// Applies the stream mode to one game and one streaming app under _gate on a thread-pool
    /// thread. It returns a failed result when the mode is already active, when either id no longer
    /// resolves, or when any step throws; in the last case everything captured so far is restored
    /// first.
    /// </summary>
    public async Task<StreamBoostStartResult> StartAsync(StreamProcessCandidate obs, GameProcessCandidate game, StreamBalanceMode mode, bool holdBackground, CancellationToken cancellationToken = default)
    {
        // Cheap check before queueing the work. It is repeated under the lock because two calls
        // can pass it at the same time.
        if (Active)
        {
            return new StreamBoostStartResult(false, AlveRex.Core.Lang.T("Стрим-режим уже запущен.", "Stream mode is already running."));
        }
        return await Task.Run(delegate
        {
            lock (_gate)
            {
                if (Active)
                {
                    return new StreamBoostStartResult(false, AlveRex.Core.Lang.T("Стрим-режим уже запущен.", "Stream mode is already running."));
                }
                Process obsProcess = null;
                Process gameProcess = null;
                try
                {
                    // Both ids are resolved before anything changes, so a vanished process fails
                    // cleanly; whichever handle was obtained is disposed.
                    obsProcess = Process.GetProcessById(obs.ProcessId);
                    gameProcess = Process.GetProcessById(game.ProcessId);
                }
                catch
                {
                    obsProcess?.Dispose();
                    gameProcess?.Dispose();
                    return new StreamBoostStartResult(false, AlveRex.Core.Lang.T("Процесс закрылся. Обновите список.", "The process is gone. Refresh the list."));
                }
                using (obsProcess)
                {
                    using (gameProcess)
                    {
                        int processorCount = Environment.ProcessorCount;
                        // The encoder kind decides whether cores are split at all, because
                        // PlanSplit returns null for a hardware encoder.
                        StreamEncoder encoder = StreamEncoderProbe.Detect();
                        StreamCoreSplit split = PlanSplit(CpuTopologyProbe.ReadPhysicalCores(), processorCount, mode, encoder.Kind);
                        bool hasSplit = split != null;
                        // These counts only feed the success log; without a split, the game is
                        // reported with every logical processor.
                        int obsThreads = split?.ObsThreads ?? 0;
                        int gameThreads = split?.GameThreads ?? processorCount;
                        // Originals are captured before any change, so Restore returns the
                        // pre-boost state even if a later step throws.
                        StreamProcessSnapshot gameSnapshot = Capture(gameProcess);
                        StreamProcessSnapshot obsSnapshot = Capture(obsProcess);
                        List<BackgroundPowerQosSnapshot> backgroundPowerQos = new List<BackgroundPowerQosSnapshot>();
                        List<ProcessMemoryPrioritySnapshot> backgroundMemoryPriorities = new List<ProcessMemoryPrioritySnapshot>();
                        JsonObject obsGpuPreference = null;
                        JsonObject gameGpuPreference = null;
                        string obsExecutable = obs.ExecutablePath;
                        string gameExecutable = game.ExecutablePath;
                        IReadOnlyList<string> partnerPaths = Array.Empty<string>();
                        try
                        {
                            long? gameMask = null;
                            long? obsMask = null;
                            // When no split is planned, both masks stay null, and children and
                            // partners keep their affinity too.
                            if (split != null)
                            {
                                gameMask = split.GameMask;
                                obsMask = split.ObsMask;
                                SetAffinity(gameProcess, gameMask.Value);
                                SetAffinity(obsProcess, obsMask.Value);
                            }
                            // The game's class is set first, and the value read back replaces the
                            // wanted one, so CapStreamPriority compares against what the game
                            // really got. Example: Balanced wants AboveNormal for both. If raising
                            // the game fails and it stays Normal, the streaming app is capped to
                            // Normal as well.
                            var (wantedGameClass, wantedObsClass) = Priorities(mode);
                            wantedGameClass = TrySetPriority(gameProcess, wantedGameClass);
                            ProcessPriorityClass obsClass = CapStreamPriority(wantedObsClass, wantedGameClass, mode, encoder.Kind);
                            obsClass = TrySetPriority(obsProcess, obsClass);
                            _gamePriority = wantedGameClass;
                            _obsPriority = obsClass;
                            // Logged only when the cap or a failed set left the app below the
                            // class its mode asked for.
                            if (Rank(obsClass) < Rank(wantedObsClass))
                            {
                                _log.Info(AlveRex.Core.Lang.T("Эфир не ставится выше игры", "The broadcast is not placed above the game"), AlveRex.Core.Lang.T($"Игра идёт на классе {wantedGameClass}, программе трансляции оставлен {obsClass}. Класс выше игры не ускоряет эфир, а очередь у игры отнимает.", $"The game runs at {wantedGameClass}, the streaming app was left at {obsClass}. A class above the game does not speed the broadcast up, it only takes the queue away from the game."));
                            }
                            // Throttling is cleared and memory priority set to 5 on both roots;
                            // children, partners and restarted processes get the same two values.
                            ClearThrottling(gameProcess);
                            ClearThrottling(obsProcess);
                            SetMemoryPriority(obsProcess, 5u);
                            SetMemoryPriority(gameProcess, 5u);
                            // Children take their root's mask and actual class. Partners go into
                            // the streaming app's dictionary, so Restore and the journal handle
                            // them like its children.
                            ApplyToChildren(gameProcess.Id, gameMask, wantedGameClass, _gameChildSnapshots);
                            ApplyToChildren(obsProcess.Id, obsMask, obsClass, _obsChildSnapshots);
                            partnerPaths = ApplyToStreamPartners(obsProcess.Id, gameProcess.Id, obsMask, obsClass, _obsChildSnapshots);
                            // Marks the child scan as done now, so the first rescan in Reattach
                            // comes 15 seconds later.
                            _lastChildScanUtc = DateTime.UtcNow;
                            // The current value is captured before anything is written. When the
                            // capture reports captured false, nothing is written and the reference
                            // is dropped, so Restore leaves that entry alone.
                            gameGpuPreference = _registry.CaptureCurrentUserValue(GpuPreferencesPath, gameExecutable);
                            if (gameGpuPreference["captured"]?.GetValue<bool>() ?? false)
                            {
                                string currentGameValue = _registry.ReadCurrentUserString(GpuPreferencesPath, gameExecutable);
                                // MergeLowLatency keeps the other entries in the string and sets
                                // GpuPreference=2 in place.
                                _registry.SetCurrentUserString(GpuPreferencesPath, gameExecutable, MergeLowLatency(currentGameValue));
                            }
                            else
                            {
                                gameGpuPreference = null;
                            }
                            // Same capture-then-write rule for the streaming app's entry. Both
                            // entries are keyed by the full executable path.
                            obsGpuPreference = _registry.CaptureCurrentUserValue(GpuPreferencesPath, obsExecutable);
                            if (obsGpuPreference["captured"]?.GetValue<bool>() ?? false)
                            {
                                string currentObsValue = _registry.ReadCurrentUserString(GpuPreferencesPath, obsExecutable);
                                // MergeHighPerformance drops every existing GpuPreference entry
                                // and appends GpuPreference=2.
                                _registry.SetCurrentUserString(GpuPreferencesPath, obsExecutable, MergeHighPerformance(currentObsValue));
                            }
                            else
                            {
                                obsGpuPreference = null;
                            }
                            // Background processes are chosen by name but excluded by path, so the
                            // game, the streaming app and any partner keep their raised settings.
                            if (holdBackground)
                            {
                                List<string> skipPaths = new List<string> { game.ExecutablePath, obs.ExecutablePath };
                                skipPaths.AddRange(partnerPaths);
                                backgroundPowerQos.AddRange(ThrottleBackground(skipPaths));
                                backgroundMemoryPriorities.AddRange(LowerBackgroundMemory(skipPaths));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception above ends the start. The partial snapshot is
                            // restored, together with children and partners already in the
                            // dictionaries, and the message is returned; _snapshot stays null, so
                            // the mode is not active.
                            _log.Error(AlveRex.Core.Lang.T("Не удалось включить стрим-режим", "Could not turn the stream mode on"), ex);
                            Restore(new StreamBoostSnapshot
                            {
                                Game = gameSnapshot,
                                Obs = obsSnapshot,
                                BackgroundPowerQos = backgroundPowerQos,
                                BackgroundMemoryPriorities = backgroundMemoryPriorities,
                                ObsGpuPreference = obsGpuPreference,
                                ObsGpuPreferenceExecutable = obsExecutable,
                                GameGpuPreference = gameGpuPreference,
                                GameGpuPreferenceExecutable = gameExecutable
                            });
                            return new StreamBoostStartResult(false, ex.Message);
                        }
                        // State is committed only after every step has succeeded. The journal
                        // written below lets RecoverAfterCrash undo root and child settings if the
                        // app ends abruptly.
                        _snapshot = new StreamBoostSnapshot
                        {
                            Game = gameSnapshot,
                            Obs = obsSnapshot,
                            BackgroundPowerQos = backgroundPowerQos,
                            BackgroundMemoryPriorities = backgroundMemoryPriorities,
                            ObsGpuPreference = obsGpuPreference,
                            ObsGpuPreferenceExecutable = obsExecutable,
                            GameGpuPreference = gameGpuPreference,
                            GameGpuPreferenceExecutable = gameExecutable
                        };
                        _mode = mode;
                        _split = split;
                        SessionId = Guid.NewGuid().ToString("N");
                        _gamePath = game.ExecutablePath;
                        _obsPath = obs.ExecutablePath;
                        // Samples are reset, so the first SampleLoad after start only primes the
                        // baselines.
                        _gameSample = default;
                        _obsSample = default;
                        WriteJournal();
                        _log.Success(AlveRex.Core.Lang.T("Стрим-режим включён", "Stream mode is on"), hasSplit ? $"{game.DisplayName}: {gameThreads} · OBS: {obsThreads} · {StreamBalanceOption.Resolve(mode).Name}" : (game.DisplayName + " + OBS · " + StreamBalanceOption.Resolve(mode).Name));
                        return new StreamBoostStartResult(true, AlveRex.Core.Lang.T("Стрим-режим активен.", "Stream mode is active."));
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Restores everything captured, deletes the journal and resets all session state, including
    /// the static measured encoder and the GPU probe. Does nothing when the mode is not active.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(delegate
        {
            lock (_gate)
            {
                if (_snapshot != null)
                {
                    Restore(_snapshot);
                    ClearJournal();
                    _snapshot = null;
                    SessionId = "";
                    _gamePath = "";
                    _obsPath = "";
                    _gameSample = default;
                    _obsSample = default;
                    _dynamicRebalanceActive = false;
                    _splitReleased = false;
                    _split = null;
                    _measuredEncoder = null;
                    _gpu?.Dispose();
                    _gpu = null;
                    _lastChildScanUtc = default;
                    _log.Info(AlveRex.Core.Lang.T("Стрим-режим выключен", "Stream mode is off"), AlveRex.Core.Lang.T("Приоритеты и ядра возвращены.", "Priorities and cores are back to normal."));
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Follows the session on each call. It swaps in a restarted game or streaming app and
    /// reapplies the mode to it, and every 15 seconds it extends settings to new descendants. It
    /// returns liveness and ids for both roots; all false and zero when not active.
    /// </summary>
    public (bool gameAlive, bool obsAlive, int gamePid, int obsPid) Reattach()
    {
        lock (_gate)
        {
            if (_snapshot == null)
            {
                return (gameAlive: false, obsAlive: false, gamePid: 0, obsPid: 0);
            }
            // Each side is non-null only when the old process is gone and a new process with the
            // same path was found and boosted.
            StreamProcessSnapshot restartedGame = Reattach(_snapshot.Game, _gamePath, isObs: false);
            StreamProcessSnapshot restartedObs = Reattach(_snapshot.Obs, _obsPath, isObs: true);
            if (restartedGame != null || restartedObs != null)
            {
                // The new snapshot keeps the background and GPU originals and replaces only the
                // restarted side.
                _snapshot = new StreamBoostSnapshot
                {
                    Game = restartedGame ?? _snapshot.Game,
                    Obs = restartedObs ?? _snapshot.Obs,
                    BackgroundPowerQos = _snapshot.BackgroundPowerQos,
                    BackgroundMemoryPriorities = _snapshot.BackgroundMemoryPriorities,
                    ObsGpuPreference = _snapshot.ObsGpuPreference,
                    ObsGpuPreferenceExecutable = _snapshot.ObsGpuPreferenceExecutable,
                    GameGpuPreference = _snapshot.GameGpuPreference,
                    GameGpuPreferenceExecutable = _snapshot.GameGpuPreferenceExecutable
                };
                // Children of the old process are restored and forgotten, so the rescan below
                // captures the new process's children from scratch.
                if (restartedGame != null)
                {
                    foreach (StreamProcessSnapshot child in _gameChildSnapshots.Values)
                    {
                        RestoreProcess(child);
                    }
                    _gameChildSnapshots.Clear();
                }
                if (restartedObs != null)
                {
                    foreach (StreamProcessSnapshot child in _obsChildSnapshots.Values)
                    {
                        RestoreProcess(child);
                    }
                    _obsChildSnapshots.Clear();
                }
            }
            if (DateTime.UtcNow - _lastChildScanUtc >= TimeSpan.FromSeconds(15.0))
            {
                _lastChildScanUtc = DateTime.UtcNow;
                int processorCount = Environment.ProcessorCount;
                // Children get the mask their root process has right now, so they follow the
                // planned split, a released split or a rebalance.
                int obsThreads = StreamCoreCount(processorCount, _mode);
                // useAffinity depends only on whether the mode would split at all; when it is
                // false, children keep their own affinity. Example: 16 processors in Balanced give
                // 5 and 11, so the root's mask is copied.
                int gameThreads = processorCount - obsThreads;
                bool useAffinity = SupportsAffinity && obsThreads > 0 && gameThreads > 0;
                ProcessPriorityClass gamePriority = _gamePriority;
                ProcessPriorityClass obsPriority = _obsPriority;
                // The journal is rewritten only when the rescans captured new children.
                int childCountBefore = _gameChildSnapshots.Count + _obsChildSnapshots.Count;
                if (IsAlive(_snapshot.Game))
                {
                    ApplyToChildren(_snapshot.Game.ProcessId, useAffinity ? AffinityOf(_snapshot.Game.ProcessId) : null, gamePriority, _gameChildSnapshots);
                }
                if (IsAlive(_snapshot.Obs))
                {
                    ApplyToChildren(_snapshot.Obs.ProcessId, useAffinity ? AffinityOf(_snapshot.Obs.ProcessId) : null, obsPriority, _obsChildSnapshots);
                }
                if (_gameChildSnapshots.Count + _obsChildSnapshots.Count != childCountBefore)
                {
                    WriteJournal();
                }
            }
            return (gameAlive: IsAlive(_snapshot.Game), obsAlive: IsAlive(_snapshot.Obs), gamePid: _snapshot.Game?.ProcessId ?? 0, obsPid: _snapshot.Obs?.ProcessId ?? 0);
        }
    }

    /// <summary>
    /// Returns a snapshot of a new process replacing previous, or null when there is nothing to do.
    /// That covers no previous record or path, previous still alive, no running process with that
    /// exact path, or a throw while applying. The snapshot is taken before the new process is
    /// changed, so its own originals are what later get restored.
    /// </summary>
    private StreamProcessSnapshot Reattach(StreamProcessSnapshot previous, string executablePath, bool isObs)
    {
        if (previous == null || string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }
        if (IsAlive(previous))
        {
            return null;
        }
        Process process = FindByPath(executablePath);
        if (process == null)
        {
            return null;
        }
        using (process)
        {
            try
            {
                StreamProcessSnapshot result = Capture(process);
                // The restarted process gets its side of the split planned at start, unless the
                // start chose none or the split was released.
                if (_split != null && !_splitReleased)
                {
                    SetAffinity(process, isObs ? _split.ObsMask : _split.GameMask);
                }
                // Classes come straight from the mode table here.
                var (gameClass, obsClass) = Priorities(_mode);
                TrySetPriority(process, isObs ? obsClass : gameClass);
                ClearThrottling(process);
                SetMemoryPriority(process, 5u);
                _log.Info(isObs ? AlveRex.Core.Lang.T("OBS перезапущен — режим восстановлен", "OBS restarted — mode reapplied") : AlveRex.Core.Lang.T("Игра перезапущена — режим восстановлен", "Game restarted — mode reapplied"), $"PID {process.Id}");
                return result;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns CPU percent and working set for both roots, where a CPU of -1 means no reading yet.
    /// Each call also feeds the encoder measurement and, in Balanced mode while a split holds,
    /// switches the extra encoder core on or off.
    /// </summary>
    public (double gameCpu, long gameMemory, double obsCpu, long obsMemory) SampleLoad(int gamePid, int obsPid)
    {
        var (gameCpu, gameMemory) = Sample(gamePid, ref _gameSample);
        var (obsCpu, obsMemory) = Sample(obsPid, ref _obsSample);
        MeasureEncoder(gamePid, obsPid, obsCpu);
        if (_snapshot != null && SupportsAffinity && _mode == StreamBalanceMode.Balanced && !_splitReleased)
        {
            // The extra core goes to the encoder while the game is light and the encoder heavy.
            // Example: game 10 and encoder 60 turn it on; a later game reading of 20 turns it off.
            // A -1 reading on either side counts as off.
            bool giveEncoderExtraCore = gameCpu >= 0.0 && obsCpu >= 0.0 && gameCpu < 15.0 && obsCpu > 50.0;
            // Only a change of state leads to an affinity write.
            if (giveEncoderExtraCore != _dynamicRebalanceActive)
            {
                _dynamicRebalanceActive = giveEncoderExtraCore;
                ApplyDynamicRebalance(gamePid, obsPid, giveEncoderExtraCore);
            }
        }
        return (gameCpu, gameMemory, obsCpu, obsMemory);
    }

    /// <summary>
    /// Reads per-process GPU video-encode load for the streaming app and its captured children, and
    /// lets StreamEncoderProbe classify that load together with the app's CPU share. Any conclusive
    /// result is stored. A hardware result lowers the app's class through the hardware cap and
    /// gives all processors back once per session. Every failure is swallowed, leaving the previous
    /// state.
    /// </summary>
    private void MeasureEncoder(int gamePid, int obsPid, double obsCpu)
    {
        if (obsPid <= 0 || _snapshot == null)
        {
            return;
        }
        try
        {
            if (_gpu == null)
            {
                _gpu = new GpuCounterProbe();
            }
            // When the probe reports no counters, nothing is measured; the probe object stays for
            // the next call.
            if (!_gpu.Available)
            {
                return;
            }
            _gpu.Sample();
            IReadOnlyDictionary<int, double> videoEncodeByProcess = _gpu.VideoEncodeByProcess;
            // With no encode counters there is nothing to judge, and the previous measurement ages
            // out after 25 seconds.
            if (videoEncodeByProcess.Count == 0)
            {
                return;
            }
            double encodeLoad = (videoEncodeByProcess.TryGetValue(obsPid, out var obsLoad) ? obsLoad : 0.0);
            // The load of every id in _obsChildSnapshots, partners included, is added to the
            // root's own load.
            lock (_gate)
            {
                foreach (int childPid in _obsChildSnapshots.Keys)
                {
                    if (videoEncodeByProcess.TryGetValue(childPid, out var childLoad))
                    {
                        encodeLoad += childLoad;
                    }
                }
            }
            StreamEncoder measured = StreamEncoderProbe.FromMeasurement(encodeLoad, obsCpu);
            // An Unknown result leaves the older measurement in place rather than overwriting it.
            if (measured.Kind == StreamEncoderKind.Unknown)
            {
                return;
            }
            _measuredEncoder = measured;
            _measuredEncoderUtc = DateTime.UtcNow;
            if (measured.Kind != StreamEncoderKind.Hardware)
            {
                return;
            }
            // This only ever lowers the class: it applies when the capped rank is below the
            // recorded one. Example: GameFirst with the app at AboveNormal under a hardware result
            // gives Normal.
            ProcessPriorityClass cappedClass = CapStreamPriority(_obsPriority, _gamePriority, _mode, StreamEncoderKind.Hardware);
            if (Rank(cappedClass) < Rank(_obsPriority))
            {
                try
                {
                    using Process obsProcess = Process.GetProcessById(obsPid);
                    _obsPriority = TrySetPriority(obsProcess, cappedClass);
                    _log.Info(AlveRex.Core.Lang.T("Кодирует видеокарта — эфир снят с повышенного класса", "The GPU is encoding — the broadcast left the raised class"), AlveRex.Core.Lang.T($"Программе трансляции оставлен {_obsPriority}: на процессоре она только собирает кадр, и очередь впереди игры ей не нужна.", $"The streaming app was left at {_obsPriority}: on the CPU it only composes the frame, so it does not need the queue ahead of the game."));
                }
                catch
                {
                }
            }
            // The flag is set before the release, so the release happens once per session even if
            // setting affinity fails.
            if (!_splitReleased && SupportsAffinity)
            {
                _splitReleased = true;
                ReleaseSplit(gamePid, obsPid);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets both roots to every logical processor; for 8 processors the mask is 0xFF. It logs only
    /// when at least one id resolved.
    /// </summary>
    private void ReleaseSplit(int gamePid, int obsPid)
    {
        long mask = MaskFor(0, Environment.ProcessorCount);
        int changed = 0;
        int[] pids = new[] { gamePid, obsPid };
        foreach (int pid in pids)
        {
            if (pid <= 0)
            {
                continue;
            }
            try
            {
                using Process process = Process.GetProcessById(pid);
                SetAffinity(process, mask);
                changed++;
            }
            catch
            {
            }
        }
        if (changed != 0)
        {
            _log.Info(AlveRex.Core.Lang.T("Кодирует видеокарта — ядра возвращены игре", "The GPU is encoding — cores returned to the game"), AlveRex.Core.Lang.T("Блок аппаратного кодирования занят, значит кодирования на процессоре нет и делить ядра не за что.", "The hardware encode engine is busy, so there is no encoding on the CPU and nothing to split cores for."));
        }
    }

    /// <summary>
    /// CPU share since the previous call for the same id, as a percentage of all logical
    /// processors, plus the working set. The first call for an id, an invalid id, a zero interval
    /// or any failure gives -1; a failure or an invalid id also resets the baseline.
    /// </summary>
    private static (double cpu, long memory) Sample(int processId, ref CpuSample previous)
    {
        if (processId <= 0)
        {
            previous = default;
            return (cpu: -1.0, memory: 0L);
        }
        try
        {
            using Process process = Process.GetProcessById(processId);
            TimeSpan totalProcessorTime = process.TotalProcessorTime;
            DateTime utcNow = DateTime.UtcNow;
            long workingSet = process.WorkingSet64;
            if (previous.ProcessId != processId || previous.At == default)
            {
                previous = new CpuSample
                {
                    ProcessId = processId,
                    Cpu = totalProcessorTime,
                    At = utcNow
                };
                return (cpu: -1.0, memory: workingSet);
            }
            // Example: 1000 ms between calls and 2000 ms of CPU on 8 processors give 2000 / 8000 *
            // 100 = 25; the result is clamped to 0..100.
            double intervalMilliseconds = (utcNow - previous.At).TotalMilliseconds;
            double cpuMilliseconds = (totalProcessorTime - previous.Cpu).TotalMilliseconds;
            previous = new CpuSample
            {
                ProcessId = processId,
                Cpu = totalProcessorTime,
                At = utcNow
            };
            if (intervalMilliseconds <= 0.0)
            {
                return (cpu: -1.0, memory: workingSet);
            }
            return (cpu: Math.Clamp(cpuMilliseconds / (intervalMilliseconds * Environment.ProcessorCount) * 100.0, 0.0, 100.0), memory: workingSet);
        }
        catch
        {
            previous = default;
            return (cpu: -1.0, memory: 0L);
        }
    }

    /// <summary>
    /// Number of logical processors to give the encoder: 20, 30 or 40 percent by mode, rounded,
    /// then clamped between a floor of 2 (3 for StreamFirst) and half the total. Below four
    /// processors it returns 0, meaning no split. Example: 16 in Balanced is round(4.8) = 5; 4 in
    /// StreamFirst is round(1.6) = 2, with a floor of min(3, 2) = 2.
    /// </summary>
    public static int StreamCoreCount(int totalCores, StreamBalanceMode mode)
    {
        if (totalCores < 4)
        {
            return 0;
        }
        double share = mode switch
        {
            StreamBalanceMode.GameFirst => 0.2,
            StreamBalanceMode.StreamFirst => 0.4,
            _ => 0.3,
        };
        int half = totalCores / 2;
        // The floor never exceeds half, so the clamp range stays valid even on 4 or 5 processors.
        int minimum = Math.Min((mode == StreamBalanceMode.StreamFirst) ? 3 : 2, half);
        int maximum = Math.Max(minimum, half);
        return Math.Clamp((int)Math.Round(totalCores * share), minimum, maximum);
    }

    /// <summary>
    /// The measured kind while that measurement is under 25 seconds old, otherwise Unknown.
    /// </summary>
    public static StreamEncoderKind MeasuredEncoderKind
    {
        get
        {
            StreamEncoder measured = _measuredEncoder;
            if (measured == null || !(DateTime.UtcNow - _measuredEncoderUtc < TimeSpan.FromSeconds(25.0)))
            {
                return StreamEncoderKind.Unknown;
            }
            return measured.Kind;
        }
    }

    /// <summary>
    /// Prefers a conclusive measurement under 25 seconds old, then a detection under 30 seconds
    /// old, and otherwise runs a new detection that refreshes the cache.
    /// </summary>
    public static StreamEncoder ResolveEncoder()
    {
        StreamEncoder measured = _measuredEncoder;
        if (measured != null && measured.Kind != StreamEncoderKind.Unknown && DateTime.UtcNow - _measuredEncoderUtc < TimeSpan.FromSeconds(25.0))
        {
            return measured;
        }
        StreamEncoder cached = _cachedEncoder;
        if (cached != null && DateTime.UtcNow - _cachedEncoderUtc < TimeSpan.FromSeconds(30.0))
        {
            return cached;
        }
        _cachedEncoder = StreamEncoderProbe.Detect();
        _cachedEncoderUtc = DateTime.UtcNow;
        return _cachedEncoder;
    }

    /// <summary>
    /// Short user-facing text describing what a start would do now for this processor count and
    /// mode, using the same planner as StartAsync.
    /// </summary>
    public static string DescribeSplit(int totalCores, StreamBalanceMode mode)
    {
        StreamEncoder encoder = ResolveEncoder();
        StreamCoreSplit split = PlanSplit(CpuTopologyProbe.ReadPhysicalCores(), totalCores, mode, encoder.Kind);
        if (split == null && encoder.Kind == StreamEncoderKind.Hardware)
        {
            if (encoder.Name.Length != 0)
            {
                return AlveRex.Core.Lang.T("Кодировщик " + encoder.Name + " аппаратный · ядра у игры не забираются", "The " + encoder.Name + " encoder is hardware · no cores taken from the game");
            }
            return AlveRex.Core.Lang.T("Кодирует видеокарта · ядра у игры не забираются", "The GPU is encoding · no cores taken from the game");
        }
        if (split == null)
        {
            return AlveRex.Core.Lang.T($"Только приоритеты · ядер: {totalCores}", $"Priorities only · {totalCores} cores");
        }
        return AlveRex.Core.Lang.T($"Игра: {split.GameThreads} потоков · OBS: {split.ObsThreads}", $"Game: {split.GameThreads} threads · OBS: {split.ObsThreads}");
    }

    /// <summary>
    /// Plans which logical processors go to the encoder and which to the game, or returns null when
    /// only priorities should change. Null results come from unsupported affinity, fewer than four
    /// processors, a hardware encoder, a zero target or no workable split. With at least two
    /// physical cores it hands out whole cores, so no core's threads are shared between the two
    /// sides.
    /// </summary>
    public static StreamCoreSplit PlanSplit(IReadOnlyList<PhysicalCore> physicalCores, int logicalCount, StreamBalanceMode mode, StreamEncoderKind encoder)
    {
        if (!SupportsAffinity || logicalCount < 4)
        {
            return null;
        }
        if (encoder == StreamEncoderKind.Hardware)
        {
            return null;
        }
        int target = StreamCoreCount(logicalCount, mode);
        if (target <= 0)
        {
            return null;
        }
        // Without topology the split is contiguous: the game takes the low bits and the encoder
        // the next target bits. Example: 16 processors in Balanced give the game 0x7FF (11 bits)
        // and the encoder bits 11 to 15.
        if (physicalCores.Count < 2)
        {
            int gameThreads = logicalCount - target;
            if (gameThreads <= 0)
            {
                return null;
            }
            return new StreamCoreSplit(MaskFor(0, gameThreads), MaskFor(gameThreads, target), gameThreads, target);
        }
        // Cores with the lower EfficiencyClass value are offered first, highest FirstLogical first
        // within a class; the hybrid self-check expects class-1 cores to stay with the game.
        PhysicalCore[] cores = (from item in physicalCores
                                orderby item.EfficiencyClass, item.FirstLogical descending
                                select item).ToArray();
        ulong obsMask = 0uL;
        int obsThreads = 0;
        int obsCores = 0;
        // Limits: the encoder never gets more than half the logical processors, and at least two
        // physical cores stay with the game.
        int maxObsThreads = logicalCount / 2;
        int maxObsCores = physicalCores.Count - 2;
        // Whole cores are added until the target is reached, so the result can pass it. Example: 8
        // cores of 2 threads on 16 processors with target 5 take three cores, 6 threads. A core
        // that would break a limit is skipped, and smaller ones after it may still fit.
        foreach (PhysicalCore core in cores)
        {
            if (obsThreads >= target)
            {
                break;
            }
            if (obsCores < maxObsCores && obsThreads + core.ThreadCount <= maxObsThreads)
            {
                obsMask |= core.Mask;
                obsThreads += core.ThreadCount;
                obsCores++;
            }
        }
        if (obsThreads == 0)
        {
            return null;
        }
        // The game gets every reported core that was not given away; its thread count is the bit
        // count of that mask.
        ulong gameMask = physicalCores.Aggregate(0uL, (ulong mask, PhysicalCore core) => mask | core.Mask) & ~obsMask;
        if (gameMask == 0L)
        {
            return null;
        }
        return new StreamCoreSplit((long)gameMask, (long)obsMask, BitOperations.PopCount(gameMask), obsThreads);
    }

    /// <summary>
    /// Runs PlanSplit and the GPU counter-name parser on fixed inputs and returns one message per
    /// broken expectation; an empty list means everything passed.
    /// </summary>
    public static IReadOnlyList<string> SelfCheckCoreSplit()
    {
        List<string> problems = new List<string>();
        PhysicalCore[] performance = Many(8);
        StreamCoreSplit split = PlanSplit(performance, 16, StreamBalanceMode.Balanced, StreamEncoderKind.Software);
        if (split == null)
        {
            problems.Add("деление не построено для x264");
        }
        else
        {
            if ((split.GameMask & split.ObsMask) != 0L)
            {
                problems.Add("маски игры и OBS пересекаются");
            }
            foreach (PhysicalCore core in performance)
            {
                long coreMask = (long)core.Mask;
                if ((split.GameMask & coreMask) != 0L && (split.ObsMask & coreMask) != 0L)
                {
                    problems.Add("физическое ядро поделено между игрой и OBS");
                }
            }
            if (split.GameThreads < 8)
            {
                problems.Add("игре осталось меньше половины потоков");
            }
        }
        if (PlanSplit(performance, 16, StreamBalanceMode.Balanced, StreamEncoderKind.Hardware) != null)
        {
            problems.Add("аппаратный кодировщик всё ещё забирает ядра");
        }
        if (PlanSplit(performance, 16, StreamBalanceMode.StreamFirst, StreamEncoderKind.Hardware) != null)
        {
            problems.Add("аппаратный кодировщик забирает ядра в режиме «стрим важнее»");
        }
        if (PlanSplit(performance, 16, StreamBalanceMode.Balanced, StreamEncoderKind.Unknown) == null)
        {
            problems.Add("неизвестный кодировщик остался без деления");
        }
        // Hybrid fixture: six two-bit cores on bits 0 to 11, relabelled class 1 below, then eight
        // single-bit class-0 cores on bits 12 to 19. The check expects none of the first six in
        // the encoder mask.
        PhysicalCore[] hybrid = Many(6).Concat(Enumerable.Range(0, 8).Select((int index) => new PhysicalCore(1uL << 12 + index, 0))).ToArray();
        ulong performanceMask = (from core in hybrid.Take(6)
                                 select core.Mask).Aggregate(0uL, (ulong combined, ulong mask) => combined | mask);
        for (int j = 0; j < 6; j++)
        {
            hybrid[j] = hybrid[j] with
            {
                EfficiencyClass = 1
            };
        }
        StreamCoreSplit hybridSplit = PlanSplit(hybrid, 20, StreamBalanceMode.Balanced, StreamEncoderKind.Software);
        if (hybridSplit == null)
        {
            problems.Add("деление не построено для гибридного процессора");
        }
        else if ((hybridSplit.ObsMask & (long)performanceMask) != 0L)
        {
            problems.Add("кодировщик занял производительные ядра гибридного процессора");
        }
        // Instance names must yield the number after pid_, and 0 when that number is missing or
        // the name is empty.
        if (GpuCounterProbe.ProcessIdFromInstance("pid_10052_luid_0x00000000_0x0000dac6_phys_0_eng_6_engtype_videoencode") != 10052)
        {
            problems.Add("идентификатор процесса не читается из имени счётчика видеокарты");
        }
        if (GpuCounterProbe.ProcessIdFromInstance("luid_0x0_0x1_phys_0_eng_6_engtype_videoencode") != 0)
        {
            problems.Add("имя без pid принято за процесс");
        }
        if (GpuCounterProbe.ProcessIdFromInstance("pid_luid_0x0") != 0)
        {
            problems.Add("пустой pid принят за процесс");
        }
        if (GpuCounterProbe.ProcessIdFromInstance("") != 0)
        {
            problems.Add("пустое имя счётчика принято за процесс");
        }
        problems.AddRange(StreamEncoderProbe.SelfCheck());
        return problems;
    }

    /// <summary>
    /// Contiguous mask of count bits starting at firstCore; MaskFor(2, 3) is 0b11100, and a count
    /// of 0 gives 0.
    /// </summary>
    private static long MaskFor(int firstCore, int count)
    {
        long mask = 0L;
        for (int i = firstCore; i < firstCore + count; i++)
        {
            mask |= 1L << i;
        }
        return mask;
    }

    /// <summary>
    /// Wanted classes per mode; no mode asks for RealTime, which SelfCheck verifies.
    /// </summary>
    private static (ProcessPriorityClass gameClass, ProcessPriorityClass obsClass) Priorities(StreamBalanceMode mode)
    {
        return mode switch
        {
            StreamBalanceMode.GameFirst => (gameClass: ProcessPriorityClass.High, obsClass: ProcessPriorityClass.AboveNormal),
            StreamBalanceMode.StreamFirst => (gameClass: ProcessPriorityClass.AboveNormal, obsClass: ProcessPriorityClass.High),
            _ => (gameClass: ProcessPriorityClass.AboveNormal, obsClass: ProcessPriorityClass.AboveNormal),
        };
    }

    /// <summary>
    /// Gives classes a comparable order, because the enum values themselves are not in priority
    /// order; unknown values rank like Normal.
    /// </summary>
    internal static int Rank(ProcessPriorityClass priority)
    {
        return priority switch
        {
            ProcessPriorityClass.Idle => 0,
            ProcessPriorityClass.BelowNormal => 1,
            ProcessPriorityClass.Normal => 2,
            ProcessPriorityClass.AboveNormal => 3,
            ProcessPriorityClass.High => 4,
            ProcessPriorityClass.RealTime => 5,
            _ => 2,
        };
    }

    /// <summary>
    /// Class the streaming app may have. StreamFirst keeps the wanted class. Otherwise it is capped
    /// at the game's actual class, and with a hardware encoder further capped at Normal; classes at
    /// or below Normal pass through unchanged. Example: wanted AboveNormal with the game at High
    /// gives Normal under hardware, while Unknown keeps AboveNormal.
    /// </summary>
    internal static ProcessPriorityClass CapStreamPriority(ProcessPriorityClass wanted, ProcessPriorityClass gameActual, StreamBalanceMode mode, StreamEncoderKind encoder)
    {
        if (mode == StreamBalanceMode.StreamFirst)
        {
            return wanted;
        }
        ProcessPriorityClass capped = ((Rank(wanted) > Rank(gameActual)) ? gameActual : wanted);
        if (encoder == StreamEncoderKind.Hardware && Rank(capped) > Rank(ProcessPriorityClass.Normal))
        {
            capped = ProcessPriorityClass.Normal;
        }
        return capped;
    }

    /// <summary>
    /// Reads every setting this class may change, each in its own try. A failed read leaves its
    /// Captured flag false, so RestoreProcess skips that setting. A failed start-time read leaves
    /// the default value, which MatchesLiveProcess treats as no time check.
    /// </summary>
    private static StreamProcessSnapshot Capture(Process process)
    {
        long affinity = 0L;
        bool affinityCaptured = false;
        try
        {
            affinity = process.ProcessorAffinity.ToInt64();
            affinityCaptured = true;
        }
        catch
        {
        }
        bool qosCaptured = false;
        PowerThrottlingState info = default;
        try
        {
            qosCaptured = GetProcessInformation(process.Handle, PowerThrottlingInformationClass, out info, (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch
        {
        }
        bool memoryPriorityCaptured = false;
        uint memoryPriority = 0u;
        try
        {
            if (GetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, out var memoryInfo, (uint)Marshal.SizeOf<MemoryPriorityInformation>()))
            {
                memoryPriorityCaptured = true;
                memoryPriority = memoryInfo.MemoryPriority;
            }
        }
        catch
        {
        }
        DateTime startedUtc = default;
        try
        {
            startedUtc = process.StartTime.ToUniversalTime();
        }
        catch
        {
        }
        return new StreamProcessSnapshot
        {
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            StartedUtc = startedUtc,
            ExecutablePath = SafePath(process) ?? "",
            Priority = SafePriority(process),
            AffinityMask = affinity,
            AffinityCaptured = affinityCaptured,
            QosCaptured = qosCaptured,
            QosVersion = info.Version,
            QosControlMask = info.ControlMask,
            QosStateMask = info.StateMask,
            MemoryPriorityCaptured = memoryPriorityCaptured,
            MemoryPriority = memoryPriority
        };
    }

    /// <summary>
    /// Recovery journal in the app root; it exists while a session is active, or after a session
    /// ended abruptly.
    /// </summary>
    private static string JournalPath => Path.Combine(AppPaths.Root, "stream-recovery.json");

    /// <summary>
    /// Writes root and child originals as a JSON list; background throttling and GPU preference
    /// values are not included. Errors are only logged as warnings, so a start still succeeds
    /// without a journal.
    /// </summary>
    private void WriteJournal()
    {
        try
        {
            if (_snapshot == null)
            {
                return;
            }
            List<StreamProcessSnapshot> records = new List<StreamProcessSnapshot>();
            if (_snapshot.Game != null)
            {
                records.Add(_snapshot.Game);
            }
            if (_snapshot.Obs != null)
            {
                records.Add(_snapshot.Obs);
            }
            records.AddRange(_gameChildSnapshots.Values);
            records.AddRange(_obsChildSnapshots.Values);
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(JournalPath, JsonSerializer.Serialize(records, JournalOptions));
        }
        catch (Exception ex)
        {
            _log.Warning(AlveRex.Core.Lang.T("Не удалось записать точку восстановления стрим-режима", "Could not write the stream mode recovery point"), ex.Message);
        }
    }

    private void ClearJournal()
    {
        try
        {
            if (File.Exists(JournalPath))
            {
                File.Delete(JournalPath);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(AlveRex.Core.Lang.T("Не удалось удалить точку восстановления стрим-режима", "Could not delete the stream mode recovery point"), ex.Message);
        }
    }

    /// <summary>
    /// Undoes a journaled session left behind by an abrupt exit and returns how many processes were
    /// restored. Only records whose process is still the same one, by id, name and start time, are
    /// restored. The journal does not survive the call: it is deleted, or set aside as .bad when it
    /// cannot be parsed.
    /// </summary>
    public int RecoverAfterCrash()
    {
        List<StreamProcessSnapshot> records;
        try
        {
            if (!File.Exists(JournalPath))
            {
                return 0;
            }
            records = JsonSerializer.Deserialize<List<StreamProcessSnapshot>>(File.ReadAllText(JournalPath), JournalOptions);
        }
        catch (Exception ex)
        {
            _log.Warning(AlveRex.Core.Lang.T("Точка восстановления стрим-режима повреждена", "The stream mode recovery point is damaged"), ex.Message);
            try
            {
                // An older .bad file is deleted first, because File.Move without overwrite fails
                // when the target exists; if the move still fails, the journal is simply deleted.
                string badPath = JournalPath + ".bad";
                if (File.Exists(badPath))
                {
                    File.Delete(badPath);
                }
                File.Move(JournalPath, badPath);
            }
            catch
            {
                ClearJournal();
            }
            return 0;
        }
        // A null or empty list, as from a JSON null or [], just removes the file.
        if (records == null || records.Count == 0)
        {
            ClearJournal();
            return 0;
        }
        int restored = 0;
        foreach (StreamProcessSnapshot item in records)
        {
            if (MatchesLiveProcess(item))
            {
                RestoreProcess(item);
                restored++;
            }
        }
        ClearJournal();
        if (restored > 0)
        {
            _log.Success(AlveRex.Core.Lang.T("Стрим-режим прибран после аварийного закрытия", "Stream mode cleaned up after an abrupt shutdown"), AlveRex.Core.Lang.T($"Ядра и приоритеты возвращены: процессов — {restored}", $"Cores and priorities restored: {restored} processes"));
        }
        return restored;
    }

    /// <summary>
    /// Round-trips one sample record through JournalOptions and reports each field that comes back
    /// different, plus whether the priority was written as a name.
    /// </summary>
    private static IReadOnlyList<string> SelfCheckJournal()
    {
        List<string> problems = new List<string>();
        StreamProcessSnapshot original = new StreamProcessSnapshot
        {
            ProcessId = 4242,
            ProcessName = "obs64",
            StartedUtc = new DateTime(2026, 9, 8, 12, 0, 0, DateTimeKind.Utc),
            ExecutablePath = "C:\\Program Files\\obs-studio\\bin\\64bit\\obs64.exe",
            Priority = ProcessPriorityClass.AboveNormal,
            AffinityMask = 4095L,
            AffinityCaptured = true,
            QosCaptured = true,
            QosVersion = 1u,
            QosControlMask = 2u,
            QosStateMask = 3u,
            MemoryPriorityCaptured = true,
            MemoryPriority = 5u
        };
        try
        {
            string json = JsonSerializer.Serialize(new[] { original }, JournalOptions);
            List<StreamProcessSnapshot> readBack = JsonSerializer.Deserialize<List<StreamProcessSnapshot>>(json, JournalOptions);
            if (readBack == null || readBack.Count != 1)
            {
                problems.Add("журнал стрим-режима не читается обратно");
                return problems;
            }
            StreamProcessSnapshot copy = readBack[0];
            if (copy.ProcessId != original.ProcessId)
            {
                problems.Add("журнал: потерян номер процесса");
            }
            if (copy.ProcessName != original.ProcessName)
            {
                problems.Add("журнал: потеряно имя процесса");
            }
            if (copy.StartedUtc != original.StartedUtc)
            {
                problems.Add("журнал: потерян момент запуска");
            }
            if (copy.ExecutablePath != original.ExecutablePath)
            {
                problems.Add("журнал: потерян путь");
            }
            if (copy.Priority != original.Priority)
            {
                problems.Add("журнал: потерян приоритет");
            }
            if (copy.AffinityMask != original.AffinityMask || !copy.AffinityCaptured)
            {
                problems.Add("журнал: потеряна маска ядер");
            }
            if (copy.QosStateMask != original.QosStateMask || !copy.QosCaptured)
            {
                problems.Add("журнал: потерян EcoQoS");
            }
            if (copy.MemoryPriority != original.MemoryPriority || !copy.MemoryPriorityCaptured)
            {
                problems.Add("журнал: потерян приоритет памяти");
            }
            if (!json.Contains("\"AboveNormal\"", StringComparison.Ordinal))
            {
                problems.Add("журнал: приоритет записан не словом");
            }
        }
        catch (Exception ex)
        {
            problems.Add("журнал стрим-режима: " + ex.Message);
        }
        return problems;
    }

    /// <summary>
    /// Protects against a reused id: the live process must have the recorded name,
    /// case-insensitive, and a start time within 2 seconds of the recorded one. An empty name or a
    /// default start time skips that check, and any failure counts as no match.
    /// </summary>
    private static bool MatchesLiveProcess(StreamProcessSnapshot record)
    {
        try
        {
            using Process process = Process.GetProcessById(record.ProcessId);
            if (process.HasExited)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(record.ProcessName) && !process.ProcessName.Equals(record.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (record.StartedUtc != default && Math.Abs((process.StartTime.ToUniversalTime() - record.StartedUtc).TotalSeconds) > 2.0)
            {
                return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Undoes, in order, background memory priority, background throttling, children and partners,
    /// then the roots, then the GPU preference values. Children come from the fields rather than
    /// the argument, so a failed start also cleans up what it captured. Each registry restore logs
    /// its own failure, and the rest still runs.
    /// </summary>
    private void Restore(StreamBoostSnapshot snapshot)
    {
        foreach (ProcessMemoryPrioritySnapshot backgroundMemoryPriority in snapshot.BackgroundMemoryPriorities)
        {
            RestoreMemoryPriority(backgroundMemoryPriority);
        }
        foreach (BackgroundPowerQosSnapshot powerQos in snapshot.BackgroundPowerQos)
        {
            RestorePowerQos(powerQos);
        }
        foreach (StreamProcessSnapshot child in _gameChildSnapshots.Values)
        {
            RestoreProcess(child);
        }
        foreach (StreamProcessSnapshot child in _obsChildSnapshots.Values)
        {
            RestoreProcess(child);
        }
        _gameChildSnapshots.Clear();
        _obsChildSnapshots.Clear();
        RestoreProcess(snapshot.Game);
        RestoreProcess(snapshot.Obs);
        if (snapshot.ObsGpuPreference != null)
        {
            try
            {
                _registry.RestoreCurrentUserValue(snapshot.ObsGpuPreference);
            }
            catch (Exception ex)
            {
                _log.Warning(AlveRex.Core.Lang.T("Не удалось вернуть профиль графики OBS", "Could not restore the OBS graphics profile"), ex.Message);
            }
        }
        if (snapshot.GameGpuPreference != null)
        {
            try
            {
                _registry.RestoreCurrentUserValue(snapshot.GameGpuPreference);
            }
            catch (Exception ex)
            {
                _log.Warning(AlveRex.Core.Lang.T("Не удалось вернуть профиль графики игры", "Could not restore the game graphics profile"), ex.Message);
            }
        }
    }

    /// <summary>
    /// Display names of partner streaming apps found at the last start, without duplicates.
    /// </summary>
    public IReadOnlyList<string> PartnerNames { get; private set; } = Array.Empty<string>();


    /// <summary>
    /// Finds other running streaming apps, excluding the chosen pair and ids already captured, and
    /// gives them the app's mask and class after capturing their originals into captured. Protected
    /// names and processes without a readable path are skipped. It returns their paths so
    /// background throttling leaves them alone; per-process failures are skipped silently, and an
    /// enumeration failure is logged.
    /// </summary>
    private IReadOnlyList<string> ApplyToStreamPartners(int obsProcessId, int gameProcessId, long? affinityMask, ProcessPriorityClass priority, Dictionary<int, StreamProcessSnapshot> captured)
    {
        List<string> paths = new List<string>();
        List<string> partners = new List<string>();


        try
        {
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == obsProcessId || process.Id == gameProcessId || captured.ContainsKey(process.Id))
                        {
                            continue;
                        }
                        if (!ObsProcessNames.Contains(process.ProcessName))
                        {
                            continue;
                        }
                        if (BoostProcessTools.IsProtectedName(process.ProcessName))
                        {
                            continue;
                        }
                        string path = SafePath(process);
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            continue;
                        }


                        // The capture comes before any change, so the stored state is the
                        // original; the id is stored only after every change call has returned.
                        StreamProcessSnapshot snapshot = Capture(process);
                        if (affinityMask.HasValue)
                        {
                            SetAffinity(process, affinityMask.Value);
                        }
                        TrySetPriority(process, priority);
                        ClearThrottling(process);
                        SetMemoryPriority(process, 5u);
                        captured[process.Id] = snapshot;
                        paths.Add(path);
                        partners.Add(DescribeObs(process.ProcessName));
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warning(AlveRex.Core.Lang.T("Не удалось подхватить вторую программу трансляции", "The second streaming app could not be picked up"), ex.Message);
        }
        // Replaced on every start, so it is empty when no partner was found.
        PartnerNames = partners.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (PartnerNames.Count > 0)
        {
            _log.Info(AlveRex.Core.Lang.T("Подхвачена вторая программа трансляции", "A second streaming app was picked up"), AlveRex.Core.Lang.T(string.Join(", ", PartnerNames) + ": те же ядра и тот же класс приоритета, что и у выбранной программы. Эфир через виртуальную камеру ведёт она.", string.Join(", ", PartnerNames) + ": the same cores and priority class as the selected app. It is the one running the broadcast through the virtual camera."));
        }
        return paths;
    }


    /// <summary>
    /// Boosts descendants of rootProcessId that are not yet in captured, in the same sequence used
    /// for partners, and returns how many were newly handled. Already captured ids are skipped, so
    /// a rescan never records boosted values as originals. A null mask leaves affinity alone.
    /// </summary>
    private int ApplyToChildren(int rootProcessId, long? affinityMask, ProcessPriorityClass priority, Dictionary<int, StreamProcessSnapshot> captured)
    {
        int handled = 0;
        try
        {
            // Parent ids are read once per call and the tree is walked from that snapshot.
            IReadOnlyList<int> descendants = ProcessTree.Descendants(rootProcessId, ProcessTree.ReadParentProcessIds());
            foreach (int childPid in descendants)
            {
                if (!captured.ContainsKey(childPid))
                {
                    try
                    {
                        using Process process = Process.GetProcessById(childPid);
                        if (!process.HasExited)
                        {
                            if (BoostProcessTools.IsProtectedName(process.ProcessName))
                            {
                                continue;
                            }
                            StreamProcessSnapshot snapshot = Capture(process);
                            if (affinityMask.HasValue)
                            {
                                SetAffinity(process, affinityMask.Value);
                            }
                            TrySetPriority(process, priority);
                            ClearThrottling(process);
                            SetMemoryPriority(process, 5u);
                            captured[childPid] = snapshot;
                            handled++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warning(AlveRex.Core.Lang.T("Не удалось распространить настройки на дочерние процессы", "Could not extend the settings to child processes"), ex.Message);
        }
        return handled;
    }

    /// <summary>
    /// Puts one process back to its captured settings. The current path must equal the recorded
    /// one, case-insensitive, so a reused id belonging to another program is not touched. Priority
    /// is always written; affinity, throttling and memory priority only if captured, each in its
    /// own try.
    /// </summary>
    private static void RestoreProcess(StreamProcessSnapshot item)
    {
        if (item == null)
        {
            return;
        }
        try
        {
            using Process process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(SafePath(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                process.PriorityClass = item.Priority;
            }
            catch
            {
            }
            if (item.AffinityCaptured)
            {
                try
                {
                    process.ProcessorAffinity = new IntPtr(item.AffinityMask);
                }
                catch
                {
                }
            }
            if (item.QosCaptured)
            {
                PowerThrottlingState info = default;
                info.Version = item.QosVersion;
                info.ControlMask = item.QosControlMask;
                info.StateMask = item.QosStateMask;
                try
                {
                    SetProcessInformation(process.Handle, PowerThrottlingInformationClass, ref info, (uint)Marshal.SizeOf<PowerThrottlingState>());
                }
                catch
                {
                }
            }
            if (item.MemoryPriorityCaptured)
            {
                MemoryPriorityInformation memoryInfo = new MemoryPriorityInformation
                {
                    MemoryPriority = item.MemoryPriority
                };
                try
                {
                    SetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, ref memoryInfo, (uint)Marshal.SizeOf<MemoryPriorityInformation>());
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the mask and ignores failures, except when a debugger is attached: then the exception
    /// filter lets the exception through.
    /// </summary>
    private static void SetAffinity(Process process, long mask)
    {
        try
        {
            process.ProcessorAffinity = (IntPtr)mask;
        }
        catch (Exception) when (!global::System.Diagnostics.Debugger.IsAttached)
        {
        }
    }

    /// <summary>
    /// Returns the class in effect after the attempt, read back after Refresh, so callers record
    /// what actually took; if that read fails, the requested class is returned.
    /// </summary>
    private static ProcessPriorityClass TrySetPriority(Process process, ProcessPriorityClass priority)
    {
        try
        {
            process.PriorityClass = priority;
        }
        catch
        {
        }
        try
        {
            process.Refresh();
            return process.PriorityClass;
        }
        catch
        {
            return priority;
        }
    }

    /// <summary>
    /// Turns execution-speed throttling off for the process. Builds below 16299 are skipped, and
    /// the call's result and failures are ignored.
    /// </summary>
    private static void ClearThrottling(Process process)
    {
        if (Environment.OSVersion.Version.Build < 16299)
        {
            return;
        }
        try
        {
            PowerThrottlingState info = default;
            info.Version = PowerThrottlingCurrentVersion;
            info.ControlMask = PowerThrottlingExecutionSpeed;
            info.StateMask = 0u;
            SetProcessInformation(process.Handle, PowerThrottlingInformationClass, ref info, (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets the given memory priority; a false return or an exception is ignored.
    /// </summary>
    private static void SetMemoryPriority(Process process, uint priority)
    {
        try
        {
            MemoryPriorityInformation info = new MemoryPriorityInformation
            {
                MemoryPriority = priority
            };
            SetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, ref info, (uint)Marshal.SizeOf<MemoryPriorityInformation>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns execution-speed throttling on for listed background processes that are not in
    /// skipPaths, and returns the originals of those it changed. A process is recorded only when
    /// its current state was read and the new one set; otherwise it is left out and never restored.
    /// Returns an empty list below build 16299.
    /// </summary>
    private static IReadOnlyList<BackgroundPowerQosSnapshot> ThrottleBackground(IReadOnlyList<string> skipPaths)
    {
        List<BackgroundPowerQosSnapshot> changed = new List<BackgroundPowerQosSnapshot>();
        if (Environment.OSVersion.Version.Build < 16299)
        {
            return changed;
        }
        uint size = (uint)Marshal.SizeOf<PowerThrottlingState>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!BackgroundProcessNames.Contains(process.ProcessName))
                    {
                        continue;
                    }
                    string path = SafePath(process);
                    if (string.IsNullOrWhiteSpace(path) || skipPaths.Any((string skip) => string.Equals(skip, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    if (!GetProcessInformation(process.Handle, PowerThrottlingInformationClass, out var info, size))
                    {
                        continue;
                    }
                    PowerThrottlingState throttled = default;
                    throttled.Version = PowerThrottlingCurrentVersion;
                    throttled.ControlMask = PowerThrottlingExecutionSpeed;
                    throttled.StateMask = PowerThrottlingExecutionSpeed;
                    if (!SetProcessInformation(process.Handle, PowerThrottlingInformationClass, ref throttled, size))
                    {
                        continue;
                    }
                    changed.Add(new BackgroundPowerQosSnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        Version = info.Version,
                        ControlMask = info.ControlMask,
                        StateMask = info.StateMask
                    });
                }
                catch
                {
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Lowers listed background processes to memory priority 2, using the same read, set, then
    /// record rule, and returns their prior values.
    /// </summary>
    private static IReadOnlyList<ProcessMemoryPrioritySnapshot> LowerBackgroundMemory(IReadOnlyList<string> skipPaths)
    {
        List<ProcessMemoryPrioritySnapshot> changed = new List<ProcessMemoryPrioritySnapshot>();
        uint size = (uint)Marshal.SizeOf<MemoryPriorityInformation>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!BackgroundProcessNames.Contains(process.ProcessName))
                    {
                        continue;
                    }
                    string path = SafePath(process);
                    if (string.IsNullOrWhiteSpace(path) || skipPaths.Any((string skip) => string.Equals(skip, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    if (!GetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, out var info, size))
                    {
                        continue;
                    }
                    MemoryPriorityInformation lowered = new MemoryPriorityInformation
                    {
                        MemoryPriority = 2u
                    };
                    if (!SetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, ref lowered, size))
                    {
                        continue;
                    }
                    changed.Add(new ProcessMemoryPrioritySnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        Priority = info.MemoryPriority
                    });
                }
                catch
                {
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Writes back only the execution-speed bit of the saved StateMask, after the path check
    /// against a reused id.
    /// </summary>
    private static void RestorePowerQos(BackgroundPowerQosSnapshot item)
    {
        try
        {
            using Process process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(SafePath(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            PowerThrottlingState info = default;
            info.Version = PowerThrottlingCurrentVersion;
            info.ControlMask = PowerThrottlingExecutionSpeed;
            info.StateMask = item.StateMask & PowerThrottlingExecutionSpeed;
            SetProcessInformation(process.Handle, PowerThrottlingInformationClass, ref info, (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes back the saved memory priority if the same executable still owns the id.
    /// </summary>
    private static void RestoreMemoryPriority(ProcessMemoryPrioritySnapshot item)
    {
        try
        {
            using Process process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(SafePath(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            MemoryPriorityInformation info = new MemoryPriorityInformation
            {
                MemoryPriority = item.Priority
            };
            SetProcessMemoryInformation(process.Handle, MemoryPriorityInformationClass, ref info, (uint)Marshal.SizeOf<MemoryPriorityInformation>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// False for null, an id that no longer resolves, or an exited process.
    /// </summary>
    private static bool IsAlive(StreamProcessSnapshot item)
    {
        if (item == null)
        {
            return false;
        }
        try
        {
            using Process process = Process.GetProcessById(item.ProcessId);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Finds a running process whose full path matches, searching by file name without extension
    /// first. Non-matching Process objects are disposed, and the caller must dispose the one
    /// returned. Returns null when the path has no file name or nothing matches.
    /// </summary>
    private static Process FindByPath(string executablePath)
    {
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(executablePath);
        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
        {
            return null;
        }
        foreach (Process process in Process.GetProcessesByName(fileNameWithoutExtension))
        {
            if (string.Equals(SafePath(process), executablePath, StringComparison.OrdinalIgnoreCase))
            {
                return process;
            }
            process.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Path from ProcessPath.Get, or null when that throws.
    /// </summary>
    private static string SafePath(Process process)
    {
        try
        {
            return ProcessPath.Get(process);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Current mask, or null when it cannot be read, which makes ApplyToChildren leave child
    /// affinity unchanged.
    /// </summary>
    private static long? AffinityOf(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return process.ProcessorAffinity.ToInt64();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Picks one physical core wholly inside gameMask, the one with the numerically largest mask,
    /// to give to the encoder; without such a core it takes the highest single bit. Returns 0 if
    /// that would leave the game nothing. Example: game 0x3F with cores 0x3, 0xC and 0x30 gives
    /// 0x30, leaving the game 0xF.
    /// </summary>
    private static long ExtraCoreFor(long gameMask)
    {
        ulong game = (ulong)gameMask;
        ulong best = 0uL;
        foreach (PhysicalCore core in CpuTopologyProbe.ReadPhysicalCores())
        {
            if (core.Mask != 0uL && (core.Mask & game) == core.Mask && core.Mask > best)
            {
                best = core.Mask;
            }
        }
        if (best == 0uL && game != 0uL)
        {
            best = 1uL << (63 - BitOperations.LeadingZeroCount(game));
        }
        return ((game & ~best) == 0uL) ? 0L : (long)best;
    }

    /// <summary>
    /// Current class, or Normal when it cannot be read.
    /// </summary>
    private static ProcessPriorityClass SafePriority(Process process)
    {
        try
        {
            return process.PriorityClass;
        }
        catch
        {
            return ProcessPriorityClass.Normal;
        }
    }

    /// <summary>
    /// Moves the game's highest whole physical core to the encoder, on top of the split planned at
    /// start, or puts that split back. Nothing is done when the start chose no split, and the
    /// change is skipped if the game would be left with no processor.
    /// </summary>
    private void ApplyDynamicRebalance(int gamePid, int obsPid, bool giveEncoderExtraCore)
    {
        if (gamePid <= 0 || obsPid <= 0)
        {
            return;
        }
        StreamCoreSplit split = _split;
        if (split == null)
        {
            return;
        }
        int processorCount = Environment.ProcessorCount;
        // This guard uses the mode's core count rather than the stored split, and skips the change
        // when the game's share would be one processor or less.
        int obsThreads = StreamCoreCount(processorCount, _mode);
        int gameThreads = processorCount - obsThreads;
        if (gameThreads <= 1 || obsThreads <= 0)
        {
            return;
        }
        try
        {
            using Process gameProcess = Process.GetProcessById(gamePid);
            using Process obsProcess = Process.GetProcessById(obsPid);
            if (giveEncoderExtraCore)
            {
                long extraCore = ExtraCoreFor(split.GameMask);
                if (extraCore == 0L)
                {
                    return;
                }
                // Masks are derived from the stored split each time, so switching the extra core
                // off brings back exactly the masks set at start.
                long gameMask = split.GameMask & ~extraCore;
                long obsMask = split.ObsMask | extraCore;
                SetAffinity(gameProcess, gameMask);
                SetAffinity(obsProcess, obsMask);
            }
            else
            {
                SetAffinity(gameProcess, split.GameMask);
                SetAffinity(obsProcess, split.ObsMask);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets GpuPreference to 2 in a semicolon-separated value. It replaces the first existing
    /// GpuPreference entry in place or appends one, and leaves other entries untrimmed. Example:
    /// A=1;GpuPreference=0; becomes A=1;GpuPreference=2;, and an empty value becomes
    /// GpuPreference=2;.
    /// </summary>
    private static string MergeLowLatency(string existing)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return "GpuPreference=2;";
        }
        List<string> parts = existing.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        int index = parts.FindIndex((string p) => p.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            parts[index] = "GpuPreference=2";
        }
        else
        {
            parts.Add("GpuPreference=2");
        }
        return string.Join(";", parts) + ";";
    }

    /// <summary>
    /// Also yields GpuPreference=2, but trims entries, removes every GpuPreference entry and
    /// appends the new one last. Example: GpuPreference=1; B=2 becomes B=2;GpuPreference=2;.
    /// </summary>
    private static string MergeHighPerformance(string current)
    {
        string[] parts = (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> kept = parts.Where((string part) => !part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase)).ToList();
        kept.Add("GpuPreference=2");
        return string.Join(';', kept) + ";";
    }

    /// <summary>
    /// Checks core counts, priority tables, caps and process-name lists against fixed expectations,
    /// then adds the split, journal and StreamHealthService checks; returns each failure message,
    /// or an empty list when all hold.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        List<string> failures = new List<string>();
        void Expect(bool condition, string what)
        {
            if (!condition)
            {
                failures.Add(what);
            }
        }
        // For 16 processors the counts are GameFirst 3, Balanced 5 and StreamFirst 6, all at most
        // 8.
        int[] coreCounts = new[] { 4, 6, 8, 12, 16, 24, 32 };
        foreach (int cores in coreCounts)
        {
            int gameFirst = StreamCoreCount(cores, StreamBalanceMode.GameFirst);
            int balanced = StreamCoreCount(cores, StreamBalanceMode.Balanced);
            int streamFirst = StreamCoreCount(cores, StreamBalanceMode.StreamFirst);
            Expect(gameFirst <= balanced && balanced <= streamFirst, $"Порядок долей нарушен на {cores} ядрах: {gameFirst}/{balanced}/{streamFirst}");
            Expect(streamFirst <= cores / 2, $"На {cores} ядрах StreamFirst забрал у игры больше половины: {streamFirst}");
            Expect(gameFirst >= 2, $"На {cores} ядрах GameFirst оставил кодировщику меньше двух ядер: {gameFirst}");
        }
        Expect(StreamCoreCount(2, StreamBalanceMode.StreamFirst) == 0, "На двух ядрах разделение всё равно включилось");
        foreach (StreamBalanceMode mode in Enum.GetValues<StreamBalanceMode>())
        {
            var (gameClass, obsClass) = Priorities(mode);
            Expect(gameClass != ProcessPriorityClass.RealTime, $"{mode}: игра получила Realtime-приоритет");
            Expect(obsClass != ProcessPriorityClass.RealTime, $"{mode}: кодировщик получил Realtime-приоритет");
        }
        // Contiguous masks for 16 processors must not overlap and must leave the game at least one
        // bit.
        foreach (StreamBalanceMode mode in Enum.GetValues<StreamBalanceMode>())
        {
            int obsThreads = StreamCoreCount(16, mode);
            int gameThreads = 16 - obsThreads;
            long gameMask = MaskFor(0, gameThreads);
            long obsMask = MaskFor(gameThreads, obsThreads);
            Expect((gameMask & obsMask) == 0L, $"{mode}: маски игры и кодировщика пересекаются");
            Expect(gameMask != 0L, $"{mode}: игра осталась без единого ядра");
        }
        Expect(ObsProcessNames.Contains("TikTok Live Studio"), "TikTok LIVE Studio не входит в список кодировщиков");
        Expect(ObsProcessNames.Contains("TikTok LIVE Studio Launcher"), "Лаунчер TikTok LIVE Studio не входит в список кодировщиков");
        Expect(DescribeObs("TikTok Live Studio").Contains("TikTok", StringComparison.OrdinalIgnoreCase), "Имя TikTok LIVE Studio отображается некорректно");
        Expect(DescribeObs("TikTok LIVE Studio Launcher").Contains("TikTok", StringComparison.OrdinalIgnoreCase), "Имя лаунчера TikTok LIVE Studio отображается некорректно");
        Expect(ObsProcessNames.Contains("Streamlabs Desktop"), "Streamlabs Desktop не входит в список кодировщиков");
        Expect(!ObsProcessNames.Contains("TikTok"), "В список кодировщиков попало голое имя «TikTok» — совпадёт с чем угодно");
        Expect(Rank(ProcessPriorityClass.BelowNormal) < Rank(ProcessPriorityClass.Normal) && Rank(ProcessPriorityClass.Normal) < Rank(ProcessPriorityClass.AboveNormal) && Rank(ProcessPriorityClass.AboveNormal) < Rank(ProcessPriorityClass.High), "Порядок классов приоритета нарушен — сравнивать их этим порядком нельзя");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.Normal, StreamBalanceMode.Balanced, StreamEncoderKind.Software) == ProcessPriorityClass.Normal, "Программа трансляции осталась выше игры, которой приоритет поднять не удалось");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.Normal, StreamBalanceMode.GameFirst, StreamEncoderKind.Software) == ProcessPriorityClass.Normal, "«Игра важнее» пропустило эфир выше игры");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, StreamBalanceMode.GameFirst, StreamEncoderKind.Software) == ProcessPriorityClass.AboveNormal, "Программному кодировщику ниже игры класс срезан без причины");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, StreamBalanceMode.GameFirst, StreamEncoderKind.Hardware) == ProcessPriorityClass.Normal, "С аппаратным кодировщиком эфир остался на повышенном классе");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, StreamBalanceMode.Balanced, StreamEncoderKind.Hardware) == ProcessPriorityClass.Normal, "В равном режиме аппаратный кодировщик не снял повышение");
        Expect(CapStreamPriority(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, StreamBalanceMode.Balanced, StreamEncoderKind.Unknown) == ProcessPriorityClass.AboveNormal, "Неизвестный кодировщик срезал класс по догадке");
        Expect(CapStreamPriority(ProcessPriorityClass.High, ProcessPriorityClass.Normal, StreamBalanceMode.StreamFirst, StreamEncoderKind.Hardware) == ProcessPriorityClass.High, "Режим «эфир важнее» отменён без ведома пользователя");
        Expect(CapStreamPriority(ProcessPriorityClass.Normal, ProcessPriorityClass.High, StreamBalanceMode.Balanced, StreamEncoderKind.Hardware) == ProcessPriorityClass.Normal, "Обычный класс понижен без основания");
        Expect(CapStreamPriority(ProcessPriorityClass.BelowNormal, ProcessPriorityClass.Normal, StreamBalanceMode.Balanced, StreamEncoderKind.Hardware) == ProcessPriorityClass.BelowNormal, "Пониженный класс изменён потолком");
        failures.AddRange(SelfCheckCoreSplit());
        failures.AddRange(SelfCheckJournal());
        failures.AddRange(StreamHealthService.SelfCheck());
        return failures;
    }

    /// <summary>
    /// Megabytes below 1024 are shown with no decimals, otherwise gigabytes with one decimal; a
    /// non-positive size gives a dash. Example: 1610612736 bytes is 1536 MB, shown as 1.5 GB.
    /// </summary>
    private static string FormatMemory(long bytes)
    {
        if (bytes <= 0)
        {
            return "—";
        }
        double megabytes = bytes / 1024.0 / 1024.0;
        if (!(megabytes >= 1024.0))
        {
            return $"{megabytes:0} {AlveRex.Core.Lang.T("МБ", "MB")}";
        }
        return $"{megabytes / 1024.0:0.0} {AlveRex.Core.Lang.T("ГБ", "GB")}";
    }


    /// <summary>
    /// Self-check fixture: core i gets mask 3 shifted left by 2*i, two adjacent bits, so core 1 is
    /// 0b1100.
    /// </summary>
    internal static PhysicalCore[] Many(int cores, byte efficiencyClass = 0)
    {
        return Enumerable.Range(0, cores).Select((int index) => new PhysicalCore(3uL << index * 2, efficiencyClass)).ToArray();
    }

    /// <summary>
    /// Result of PlanSplit: the game and encoder masks, plus the thread count reported for each
    /// side.
    /// </summary>
    public sealed record StreamCoreSplit(long GameMask, long ObsMask, int GameThreads, int ObsThreads);
    /// <summary>
    /// Baseline for CPU-share deltas: which process, its total CPU time at that moment, and when it
    /// was read.
    /// </summary>
    private struct CpuSample
    {
        public int ProcessId;

        public TimeSpan Cpu;

        public DateTime At;
    }

    /// <summary>
    /// Structure passed by reference to Get/SetProcessInformation for power throttling; its three
    /// uints are laid out in this order.
    /// </summary>
    private struct PowerThrottlingState
    {
        public uint Version;

        public uint ControlMask;

        public uint StateMask;
    }

    /// <summary>
    /// Single-uint structure passed for the memory-priority information class.
    /// </summary>
    private struct MemoryPriorityInformation
    {
        public uint MemoryPriority;
    }
}
