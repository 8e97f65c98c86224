/*
 * Temporarily tunes Windows for a running game and undoes the changes afterwards. ApplyAsync can
 * switch on a per-user game-mode registry value, write a per-executable GPU preference and ask
 * PowerPlanService for a gaming plan. It then walks the running processes to lower the priority
 * class, move selected background apps onto the lowest efficiency class of CPU sets, turn on
 * execution-speed power throttling and lower memory priority. Each change that succeeds is
 * recorded with its prior value in a SessionSystemBoostSnapshot, which the caller keeps and later
 * passes to RestoreAsync. If ApplyAsync throws, it restores whatever it had already captured and
 * then rethrows.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class SessionSystemBoostService
{
    /// <summary>
    /// Per-user registry key and value that ApplyAsync sets to 1 only when the current value could
    /// be captured; RestoreAsync writes the captured JSON back.
    /// </summary>
    private const string GameModePath = @"Software\Microsoft\GameBar";
    private const string GameModeValue = "AutoGameModeEnabled";
    /// <summary>
    /// Per-user key whose value names are game executable paths; each value holds
    /// semicolon-separated settings that MergeHighPerformancePreference rewrites.
    /// </summary>
    private const string GpuPreferencesPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Names are matched against Process.ProcessName, which has no extension, ignoring case; this
    /// set is used only for lowering the priority class.
    /// </summary>
    private static readonly HashSet<string> BackgroundProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "steamwebhelper", "EpicWebHelper",
        "CCXProcess", "AdobeIPCBroker", "AdobeCollabSync", "Widgets", "WidgetService",
        "YourPhone", "PhoneExperienceHost"
    };

    /// <summary>
    /// Holds the same twelve names as BackgroundProcessNames; it selects processes for both power
    /// throttling and memory priority, because ApplyBackgroundMemoryPriority reuses
    /// IsEcoQosCandidate.
    /// </summary>
    private static readonly HashSet<string> EcoQosProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "steamwebhelper", "EpicWebHelper",
        "CCXProcess", "AdobeIPCBroker", "AdobeCollabSync", "Widgets", "WidgetService",
        "YourPhone", "PhoneExperienceHost"
    };

    /// <summary>
    /// Browser processes that join the EcoQoS, memory and CPU-set candidates only when the include
    /// flag is true (Max or Extreme focus), and then only if they have no main window.
    /// </summary>
    private static readonly HashSet<string> MaxModeBackgroundHelpers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "vivaldi", "opera", "opera_gx"
    };

    /// <summary>
    /// The background list without steamwebhelper and EpicWebHelper; only these names, plus
    /// windowless browsers when the flag is set, are moved onto efficient CPU sets.
    /// </summary>
    private static readonly HashSet<string> CpuSetBackgroundProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "CCXProcess", "AdobeIPCBroker",
        "AdobeCollabSync", "Widgets", "WidgetService", "YourPhone", "PhoneExperienceHost"
    };
    /// <summary>
    /// Values passed straight to the native process-information and CPU-set calls below; the two
    /// flag bytes are tested in QueryAvailableCpuSets.
    /// </summary>
    private const uint ProcessPowerThrottlingCurrentVersion = 1;
    private const uint ProcessPowerThrottlingExecutionSpeed = 0x1;
    private const int ProcessPowerThrottlingInformationClass = 4;
    private const int ProcessMemoryPriorityInformationClass = 0;
    private const int CpuSetInformationType = 0;
    private const byte CpuSetAllocatedFlag = 0x02;
    private const byte CpuSetAllocatedToTargetFlag = 0x04;

    /// <summary>
    /// Sequential layout keeps the three uint fields in native order; the marshalled size is passed
    /// as the buffer length, so the fields must not be reordered or extended.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessPowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    /// <summary>
    /// Single-uint structure for the memory-priority information class, used for both reading and
    /// restoring the level.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryPriorityInformation
    {
        public uint MemoryPriority;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(
        IntPtr hProcess,
        int processInformationClass,
        out ProcessPowerThrottlingState processInformation,
        uint processInformationSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(
        IntPtr hProcess,
        int processInformationClass,
        ref ProcessPowerThrottlingState processInformation,
        uint processInformationSize);

    /// <summary>
    /// Binds the same native GetProcessInformation export a second time with the memory structure,
    /// because each P/Invoke signature fixes one out-parameter type.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetProcessInformation", SetLastError = true)]
    private static extern bool GetProcessMemoryInformation(
        IntPtr hProcess,
        int processInformationClass,
        out MemoryPriorityInformation processInformation,
        uint processInformationSize);

    /// <summary>
    /// Binds SetProcessInformation for the memory structure, mirroring the alias above.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessMemoryInformation(
        IntPtr hProcess,
        int processInformationClass,
        ref MemoryPriorityInformation processInformation,
        uint processInformationSize);

    /// <summary>
    /// Called first with a null buffer to learn the size, then again with an allocated buffer; see
    /// QueryAvailableCpuSets.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(
        IntPtr information,
        uint bufferLength,
        out uint returnedLength,
        IntPtr process,
        uint flags);

    /// <summary>
    /// Used in two calls by CaptureProcessDefaultCpuSets: a zero-count probe reports the needed id
    /// count, then the real call fills the buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessDefaultCpuSets(
        IntPtr process,
        IntPtr cpuSetIds,
        uint cpuSetIdCount,
        out uint requiredIdCount);

    /// <summary>
    /// A null pointer with a count of zero clears the process's default CPU sets, which is how
    /// SetProcessCpuSets handles an empty list.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(
        IntPtr process,
        IntPtr cpuSetIds,
        uint cpuSetIdCount);

    /// <summary>
    /// Only the id and the efficiency class are kept from each native record: the ids are what
    /// SetProcessDefaultCpuSets takes, and the class decides which ids are chosen.
    /// </summary>
    private sealed record CpuSetDescriptor(uint Id, byte EfficiencyClass);

    /// <summary>
    /// Used only by RestoreAsync to log failed registry and power-plan rollbacks; registry and
    /// powerPlan make the actual system changes.
    /// </summary>
    private readonly LogService log;
    private readonly RegistryService registry;
    private readonly PowerPlanService powerPlan;

    public SessionSystemBoostService(
        LogService log,
        RegistryService registry,
        PowerPlanService powerPlan)
    {
        this.log = log;
        this.registry = registry;
        this.powerPlan = powerPlan;
    }

    /// <summary>
    /// Steps run in a fixed order. The background steps run only when enableBackgroundPriority is
    /// true, so steerSafeBackgroundToEfficientCpuSets and enableBackgroundMemoryPriority have no
    /// effect without it. focusMode decides whether windowless browsers are included and which
    /// memory level is used; policy supplies the priority class and the power-plan input.
    /// </summary>
    public async Task<SessionSystemBoostSnapshot> ApplyAsync(
        string gameExecutable,
        bool enableSystemBoost,
        bool enableBackgroundPriority,
        bool enableBackgroundMemoryPriority,
        bool steerSafeBackgroundToEfficientCpuSets,
        GameFocusMode focusMode,
        ProfilePolicy policy,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the catch block can build a partial snapshot from whatever
        // had been captured when the failure happened.
        JsonObject? gameModeSnapshot = null;
        JsonObject? gpuSnapshot = null;
        PowerPlanSnapshot? powerSnapshot = null;
        var backgroundSnapshots = new List<BackgroundPrioritySnapshot>();
        var backgroundPowerQos = new List<BackgroundPowerQosSnapshot>();
        var backgroundMemoryPriorities = new List<ProcessMemoryPrioritySnapshot>();
        var backgroundCpuSets = new List<BackgroundCpuSetSnapshot>();
        // Human-readable labels of the changes that took effect; they feed only StatusText.
        var applied = new List<string>();

        try
        {
            if (enableSystemBoost)
            {
                // The value is captured before it is written so that it can be restored. When
                // "captured" is missing or false, nothing is written or labelled, but the snapshot
                // object is still returned and later handed to RestoreAsync.
                gameModeSnapshot = registry.CaptureCurrentUserValue(GameModePath, GameModeValue);
                if (gameModeSnapshot["captured"]?.GetValue<bool>() == true)
                {
                    registry.SetCurrentUserDword(GameModePath, GameModeValue, 1);
                    applied.Add("игровой режим");
                }

                // The value name is the game's executable path, so the preference applies to that
                // one program.
                gpuSnapshot = registry.CaptureCurrentUserValue(GpuPreferencesPath, gameExecutable);
                if (gpuSnapshot["captured"]?.GetValue<bool>() == true)
                {
                    // Other settings in the existing value are kept; only the GpuPreference entry
                    // is replaced.
                    var current = registry.ReadCurrentUserString(GpuPreferencesPath, gameExecutable);
                    registry.SetCurrentUserString(
                        GpuPreferencesPath,
                        gameExecutable,
                        MergeHighPerformancePreference(current));
                    applied.Add("профиль графики");
                }

                // The Extreme flag is passed to the power plan service. Its snapshot is stored
                // only when it reports a system change, so RestoreAsync has nothing to undo
                // otherwise.
                var power = await powerPlan.ApplyGamingPlanAsync(
                    policy,
                    focusMode == GameFocusMode.Extreme,
                    cancellationToken);
                if (power.ChangedSystem)
                {
                    powerSnapshot = power.Snapshot;
                    applied.Add("питание");
                }
            }

            if (enableBackgroundPriority)
            {
                // Priority lowering always runs first inside this block; the list holds only
                // processes whose class was actually changed.
                backgroundSnapshots.AddRange(LowerBackgroundPriorities(gameExecutable, policy.BackgroundPriority));
                if (backgroundSnapshots.Count > 0)
                    applied.Add($"фон в приоритете: {backgroundSnapshots.Count}");

                if (steerSafeBackgroundToEfficientCpuSets)
                {
                    // Windowless browsers are included for Max or Extreme; below Windows build
                    // 22000 the helper returns nothing.
                    backgroundCpuSets.AddRange(ApplyEfficientCpuSetsToSafeBackgroundApps(
                        gameExecutable,
                        focusMode is GameFocusMode.Max or GameFocusMode.Extreme));
                    if (backgroundCpuSets.Count > 0)
                        applied.Add($"Source 2: фон на эффективных ядрах: {backgroundCpuSets.Count}");
                }

                // Power throttling applies whenever background priority is enabled; it has no
                // separate switch.
                backgroundPowerQos.AddRange(ApplyEcoQosToSafeBackgroundApps(
                    gameExecutable, focusMode is GameFocusMode.Max or GameFocusMode.Extreme));
                if (backgroundPowerQos.Count > 0)
                    applied.Add($"снижено влияние фона: {backgroundPowerQos.Count}");

                if (enableBackgroundMemoryPriority)
                {
                    // Lower numbers give the background apps a lower memory priority: Extreme
                    // gives 1, Max gives 2, and any other mode gives 3.
                    var targetPriority = focusMode switch
                    {
                        GameFocusMode.Extreme => 1u,
                        GameFocusMode.Max => 2u,
                        _ => 3u
                    };
                    backgroundMemoryPriorities.AddRange(ApplyBackgroundMemoryPriority(
                        gameExecutable,
                        targetPriority,
                        focusMode is GameFocusMode.Max or GameFocusMode.Extreme));
                    if (backgroundMemoryPriorities.Count > 0)
                        applied.Add($"память фона настроена: {backgroundMemoryPriorities.Count}");
                }
            }

            // For example, the labels "игровой режим" and "питание" give "Активно · игровой режим
            // · питание"; an empty list gives the already-optimal text.
            var status = applied.Count == 0
                ? "Система уже оптимальна"
                : "Активно · " + string.Join(" · ", applied);
            return new SessionSystemBoostSnapshot
            {
                PowerPlan = powerSnapshot,
                GameModeRegistry = gameModeSnapshot,
                GpuPreferenceRegistry = gpuSnapshot,
                GpuPreferenceExecutable = gameExecutable,
                BackgroundPriorities = backgroundSnapshots,
                BackgroundPowerQos = backgroundPowerQos,
                BackgroundMemoryPriorities = backgroundMemoryPriorities,
                BackgroundCpuSets = backgroundCpuSets,
                StatusText = status
            };
        }
        catch
        {
            // Only steps that finished appear here. The background helpers catch per-process
            // failures themselves, so a throw reaching this block comes from the registry,
            // power-plan or cancellation paths.
            var partial = new SessionSystemBoostSnapshot
            {
                PowerPlan = powerSnapshot,
                GameModeRegistry = gameModeSnapshot,
                GpuPreferenceRegistry = gpuSnapshot,
                GpuPreferenceExecutable = gameExecutable,
                BackgroundPriorities = backgroundSnapshots,
                BackgroundPowerQos = backgroundPowerQos,
                BackgroundMemoryPriorities = backgroundMemoryPriorities,
                BackgroundCpuSets = backgroundCpuSets,
                StatusText = "Частично применено"
            };
            // Rollback errors are swallowed so that the bare throw passes the original exception,
            // not a restore failure, to the caller.
            try { await RestoreAsync(partial); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Undoes the changes roughly in reverse order of ApplyAsync: CPU sets, memory priority, power
    /// throttling and priority class first, then the GPU and game-mode registry values, then the
    /// power plan. Each per-process restore ignores its own failure, so one exited or protected
    /// process does not stop the rest. Cancellation is checked only between background items.
    /// </summary>
    public async Task RestoreAsync(
        SessionSystemBoostSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        // A null snapshot is treated as nothing to restore.
        if (snapshot is null) return;

        foreach (var item in snapshot.BackgroundCpuSets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RestoreBackgroundCpuSets(item);
        }

        foreach (var item in snapshot.BackgroundMemoryPriorities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RestoreBackgroundMemoryPriority(item);
        }

        foreach (var item in snapshot.BackgroundPowerQos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RestoreBackgroundPowerQos(item);
        }

        foreach (var item in snapshot.BackgroundPriorities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // GetProcessById throws when the process has exited, and the empty catch turns
                // that into a skip.
                using var process = Process.GetProcessById(item.ProcessId);
                // Comparing the path keeps a reused process id that now belongs to another
                // executable from receiving the old priority class.
                if (!string.Equals(
                    ProcessPath.Get(process),
                    item.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                process.PriorityClass = item.Priority;
            }
            catch { }
        }

        // The registry restores are independent: a failure is logged and the following steps still
        // run.
        if (snapshot.GpuPreferenceRegistry is not null)
        {
            try { registry.RestoreCurrentUserValue(snapshot.GpuPreferenceRegistry); }
            catch (Exception ex) { log.Warning("Не удалось вернуть профиль GPU игровой сессии", ex.Message); }
        }

        if (snapshot.GameModeRegistry is not null)
        {
            try { registry.RestoreCurrentUserValue(snapshot.GameModeRegistry); }
            catch (Exception ex) { log.Warning("Не удалось вернуть состояние Game Mode", ex.Message); }
        }

        // The power plan is restored only when both the previous and the applied plan identifiers
        // are present; a failed result is logged, not thrown.
        if (snapshot.PowerPlan is not null
            && !string.IsNullOrWhiteSpace(snapshot.PowerPlan.PreviousGuid)
            && !string.IsNullOrWhiteSpace(snapshot.PowerPlan.AppliedGuid))
        {
            var restored = await powerPlan.RestoreAsync(snapshot.PowerPlan, cancellationToken);
            if (!restored.Success)
                log.Warning("Не удалось вернуть схему питания игровой сессии", restored.Message);
        }
    }

    /// <summary>
    /// Splits the current value on semicolons, drops empty entries and any entry starting with
    /// GpuPreference=, then appends GpuPreference=2 and a trailing semicolon. For example,
    /// "Foo=1;GpuPreference=1;" becomes "Foo=1;GpuPreference=2;", and null becomes
    /// "GpuPreference=2;".
    /// </summary>
    private static string MergeHighPerformancePreference(string? current)
    {
        var parts = (current ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !part.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
            .ToList();
        parts.Add("GpuPreference=2");
        return string.Join(';', parts) + ";";
    }

    /// <summary>
    /// Returns an empty list below Windows build 22000. For each candidate that is not the game and
    /// has no default CPU sets yet, it finds the lowest efficiency class among the sets available
    /// to that process and assigns only those ids. The recorded original is always an empty array,
    /// because processes that already had default sets are skipped, so restoring clears the
    /// assignment.
    /// </summary>
    private static IReadOnlyList<BackgroundCpuSetSnapshot> ApplyEfficientCpuSetsToSafeBackgroundApps(
        string gameExecutable,
        bool includeInvisibleBrowserHelpers)
    {
        var results = new List<BackgroundCpuSetSnapshot>();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            return results;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!IsCpuSetBackgroundCandidate(process, includeInvisibleBrowserHelpers)) continue;
                    var path = ProcessPath.Get(process);
                    if (string.IsNullOrWhiteSpace(path)
                        || string.Equals(path, gameExecutable, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var originalSetIds = CaptureProcessDefaultCpuSets(process);
                    // Processes that already have default CPU sets are left untouched, so an
                    // existing assignment is never overwritten.
                    if (originalSetIds.Length != 0) continue;

                    var available = QueryAvailableCpuSets(process);
                    var classes = available
                        .Select(item => item.EfficiencyClass)
                        .Distinct()
                        .OrderBy(value => value)
                        .ToArray();
                    // With only one efficiency class there is no lower class to move to; for
                    // example, every core reports the same class.
                    if (classes.Length < 2) continue;

                    // The classes are sorted ascending, so index 0 is the lowest efficiency class
                    // value.
                    var efficientClass = classes[0];
                    var targetSetIds = available
                        .Where(item => item.EfficiencyClass == efficientClass)
                        .Select(item => item.Id)
                        .Distinct()
                        .ToArray();
                    // Example: 16 available sets, 8 of them in the lowest class, give 8 targets
                    // and the process is moved. Fewer than two targets, or targets covering every
                    // available set, skip the process.
                    if (targetSetIds.Length < 2 || targetSetIds.Length >= available.Count) continue;
                    // A failed native call leaves no snapshot entry, so RestoreAsync never touches
                    // that process.
                    if (!SetProcessCpuSets(process, targetSetIds)) continue;

                    results.Add(new BackgroundCpuSetSnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        CpuSetIds = originalSetIds
                    });
                }
                catch { }
            }
        }

        return results;
    }

    /// <summary>
    /// Listed names always qualify. Browser names qualify only when the flag is set and
    /// MainWindowHandle is zero; an exception while reading the handle counts as not a candidate.
    /// </summary>
    private static bool IsCpuSetBackgroundCandidate(
        Process process, bool includeInvisibleBrowserHelpers)
    {
        if (CpuSetBackgroundProcessNames.Contains(process.ProcessName)) return true;
        if (!includeInvisibleBrowserHelpers || !MaxModeBackgroundHelpers.Contains(process.ProcessName)) return false;
        try { return process.MainWindowHandle == IntPtr.Zero; }
        catch { return false; }
    }

    /// <summary>
    /// Writes back the recorded id list after checking the path. Coming from
    /// ApplyEfficientCpuSetsToSafeBackgroundApps that list is empty, so this clears the default
    /// sets.
    /// </summary>
    private static void RestoreBackgroundCpuSets(BackgroundCpuSetSnapshot item)
    {
        try
        {
            using var process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(
                ProcessPath.Get(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return;
            SetProcessCpuSets(process, item.CpuSetIds);
        }
        catch { }
    }

    /// <summary>
    /// Returns the process's default CPU set ids, or an empty array when it has none. The first
    /// call passes no buffer and may fail with error 122 while still reporting the needed count;
    /// any other error throws, and the callers' catch blocks turn that into a skip.
    /// </summary>
    private static uint[] CaptureProcessDefaultCpuSets(Process process)
    {
        uint required;
        if (!GetProcessDefaultCpuSets(process.Handle, IntPtr.Zero, 0, out required))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != 122)
                throw new InvalidOperationException(
                    $"GetProcessDefaultCpuSets failed: {error}");
        }
        if (required == 0) return [];

        // The int cast and the multiplication are checked, so a huge count throws instead of
        // allocating a wrapped size; finally always frees the buffer.
        var buffer = Marshal.AllocHGlobal(checked((int)required * sizeof(uint)));
        try
        {
            uint returned;
            // A second failure, or a returned count larger than the buffer, throws rather than
            // reading past the allocation.
            if (!GetProcessDefaultCpuSets(process.Handle, buffer, required, out returned) || returned > required)
                throw new InvalidOperationException(
                    $"GetProcessDefaultCpuSets failed: {Marshal.GetLastWin32Error()}");
            var values = new uint[returned];
            for (var index = 0; index < values.Length; index++)
                values[index] = unchecked((uint)Marshal.ReadInt32(buffer, index * 4));
            return values;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Reads the system CPU set records as seen from the given process. It keeps the id and
    /// efficiency class of each record of type CpuSetInformationType, except sets flagged as
    /// allocated but not to this process. The result of the first call is ignored; only the
    /// reported length matters, and a length of zero means no records.
    /// </summary>
    private static IReadOnlyList<CpuSetDescriptor> QueryAvailableCpuSets(Process process)
    {
        uint length;
        GetSystemCpuSetInformation(IntPtr.Zero, 0, out length, process.Handle, 0);
        if (length == 0) return Array.Empty<CpuSetDescriptor>();

        var buffer = Marshal.AllocHGlobal(checked((int)length));
        try
        {
            uint returned;
            if (!GetSystemCpuSetInformation(buffer, length, out returned, process.Handle, 0) || returned == 0)
                return Array.Empty<CpuSetDescriptor>();

            var results = new List<CpuSetDescriptor>();
            uint offset = 0;
            // Records vary in size and each begins with its own size. Parsing stops at the first
            // record smaller than 20 bytes or one that runs past the returned length, so a bad
            // size cannot move the offset out of the buffer.
            while (offset + 20 <= returned)
            {
                var record = IntPtr.Add(buffer, checked((int)offset));
                var size = unchecked((uint)Marshal.ReadInt32(record, 0));
                if (size < 20 || offset + size > returned) break;
                // Fields are read at fixed offsets within a record: type at 4, id at 8, efficiency
                // class byte at 18, flags byte at 19.
                if (Marshal.ReadInt32(record, 4) == CpuSetInformationType)
                {
                    var id = unchecked((uint)Marshal.ReadInt32(record, 8));
                    var efficiencyClass = Marshal.ReadByte(record, 18);
                    var flags = Marshal.ReadByte(record, 19);
                    // A set is excluded only when CpuSetAllocatedFlag is set and
                    // CpuSetAllocatedToTargetFlag is clear; sets allocated to this very process
                    // stay usable.
                    var allocatedElsewhere = (flags & CpuSetAllocatedFlag) != 0
                                    && (flags & CpuSetAllocatedToTargetFlag) == 0;
                    if (!allocatedElsewhere) results.Add(new CpuSetDescriptor(id, efficiencyClass));
                }
                // Advancing by each record's own size instead of a fixed stride handles records of
                // different lengths.
                offset += size;
            }
            return results;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Writes the ids into unmanaged memory as 4-byte values and passes them to
    /// SetProcessDefaultCpuSets; an empty list takes the null-pointer path, which clears the
    /// default. It returns the native success flag instead of throwing when the call fails.
    /// </summary>
    private static bool SetProcessCpuSets(Process process, IReadOnlyList<uint> cpuSetIds)
    {
        if (cpuSetIds.Count == 0)
            return SetProcessDefaultCpuSets(process.Handle, IntPtr.Zero, 0);

        var buffer = Marshal.AllocHGlobal(checked(cpuSetIds.Count * sizeof(uint)));
        try
        {
            for (var index = 0; index < cpuSetIds.Count; index++)
                Marshal.WriteInt32(buffer, index * 4, unchecked((int)cpuSetIds[index]));
            return SetProcessDefaultCpuSets(process.Handle, buffer, checked((uint)cpuSetIds.Count));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Does nothing below build 16299. For each candidate other than the game, it reads the current
    /// throttling state, then requests execution-speed throttling, and records the previous
    /// Version, ControlMask and StateMask only when both calls succeed.
    /// </summary>
    private static IReadOnlyList<BackgroundPowerQosSnapshot> ApplyEcoQosToSafeBackgroundApps(
        string gameExecutable,
        bool includeInvisibleBrowserHelpers)
    {
        var results = new List<BackgroundPowerQosSnapshot>();
        if (Environment.OSVersion.Version.Build < 16299) return results;

        var size = (uint)Marshal.SizeOf<ProcessPowerThrottlingState>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // ApplyBackgroundMemoryPriority uses the same candidate test, so both steps
                    // act on the same processes.
                    if (!IsEcoQosCandidate(process, includeInvisibleBrowserHelpers)) continue;
                    var path = ProcessPath.Get(process);
                    if (string.IsNullOrWhiteSpace(path)
                        || string.Equals(path, gameExecutable, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // If the current state cannot be read, nothing is changed, so each recorded
                    // entry holds a real prior value.
                    if (!GetProcessInformation(process.Handle, ProcessPowerThrottlingInformationClass,
                            out var previous, size)) continue;

                    // Setting the ExecutionSpeed bit in both masks turns that throttling on:
                    // ControlMask names the bit being controlled and StateMask gives its value.
                    var requested = new ProcessPowerThrottlingState
                    {
                        Version = ProcessPowerThrottlingCurrentVersion,
                        ControlMask = ProcessPowerThrottlingExecutionSpeed,
                        StateMask = ProcessPowerThrottlingExecutionSpeed
                    };
                    if (!SetProcessInformation(process.Handle, ProcessPowerThrottlingInformationClass,
                            ref requested, size))
                        continue;

                    results.Add(new BackgroundPowerQosSnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        Version = previous.Version,
                        ControlMask = previous.ControlMask,
                        StateMask = previous.StateMask
                    });
                }
                catch { }
            }
        }

        return results;
    }

    /// <summary>
    /// Same rule as IsCpuSetBackgroundCandidate, but the name list here also contains
    /// steamwebhelper and EpicWebHelper.
    /// </summary>
    private static bool IsEcoQosCandidate(Process process, bool includeInvisibleBrowserHelpers)
    {
        if (EcoQosProcessNames.Contains(process.ProcessName)) return true;
        if (!includeInvisibleBrowserHelpers || !MaxModeBackgroundHelpers.Contains(process.ProcessName)) return false;
        try { return process.MainWindowHandle == IntPtr.Zero; }
        catch { return false; }
    }

    /// <summary>
    /// Rebuilds the state from the recorded masks, keeping only the execution-speed bit. Example:
    /// recorded masks of 0 and 0 write 0/0, leaving that bit uncontrolled; recorded 1 and 1 turn
    /// throttling back on. Version is set from the constant, not from the recorded value.
    /// </summary>
    private static void RestoreBackgroundPowerQos(BackgroundPowerQosSnapshot item)
    {
        try
        {
            using var process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(
                ProcessPath.Get(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return;
            var state = new ProcessPowerThrottlingState
            {
                Version = ProcessPowerThrottlingCurrentVersion,
                ControlMask = item.ControlMask & ProcessPowerThrottlingExecutionSpeed,
                StateMask = item.StateMask & ProcessPowerThrottlingExecutionSpeed
            };
            var size = (uint)Marshal.SizeOf<ProcessPowerThrottlingState>();
            SetProcessInformation(process.Handle, ProcessPowerThrottlingInformationClass, ref state, size);
        }
        catch { }
    }

    // Lower MemoryPriority lets the memory manager trim a background process's pages before
    // those of higher-priority processes. The prior value (a single 0-7 level, not a bitmask)
    // is captured once and restored on session rollback.
    private static IReadOnlyList<ProcessMemoryPrioritySnapshot> ApplyBackgroundMemoryPriority(
        string gameExecutable, uint targetPriority, bool includeInvisibleBrowserHelpers)
    {
        var results = new List<ProcessMemoryPrioritySnapshot>();
        var size = (uint)Marshal.SizeOf<MemoryPriorityInformation>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Uses the EcoQoS candidate rule, so memory priority targets the same names
                    // and windowless browsers.
                    if (!IsEcoQosCandidate(process, includeInvisibleBrowserHelpers)) continue;
                    var path = ProcessPath.Get(process);
                    if (string.IsNullOrWhiteSpace(path)
                        || string.Equals(path, gameExecutable, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The prior level is read before writing, and the process is skipped if it
                    // cannot be read, so rollback always has a value to restore.
                    if (!GetProcessMemoryInformation(process.Handle, ProcessMemoryPriorityInformationClass,
                            out var previous, size)) continue;
                    var requested = new MemoryPriorityInformation { MemoryPriority = targetPriority };
                    if (!SetProcessMemoryInformation(process.Handle, ProcessMemoryPriorityInformationClass,
                            ref requested, size)) continue;

                    // Added only after the write succeeds; Priority holds the old level, not
                    // targetPriority.
                    results.Add(new ProcessMemoryPrioritySnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        Priority = previous.MemoryPriority
                    });
                }
                catch { }
            }
        }
        return results;
    }

    /// <summary>
    /// Writes the recorded level back after the same id-and-path check the other restores use; any
    /// failure is ignored.
    /// </summary>
    private static void RestoreBackgroundMemoryPriority(ProcessMemoryPrioritySnapshot item)
    {
        try
        {
            using var process = Process.GetProcessById(item.ProcessId);
            if (!string.Equals(
                ProcessPath.Get(process), item.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return;
            var requested = new MemoryPriorityInformation { MemoryPriority = item.Priority };
            var size = (uint)Marshal.SizeOf<MemoryPriorityInformation>();
            SetProcessMemoryInformation(process.Handle, ProcessMemoryPriorityInformationClass,
                ref requested, size);
        }
        catch { }
    }

    /// <summary>
    /// Sets each listed process other than the game to targetPriority and records its previous
    /// class. Example: with a target of BelowNormal, a process at Normal is changed and Normal is
    /// recorded, while one already at BelowNormal or Idle is skipped. Browsers are not considered
    /// here.
    /// </summary>
    private static IReadOnlyList<BackgroundPrioritySnapshot> LowerBackgroundPriorities(
        string gameExecutable, ProcessPriorityClass targetPriority)
    {
        var results = new List<BackgroundPrioritySnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!BackgroundProcessNames.Contains(process.ProcessName)) continue;
                    var path = ProcessPath.Get(process);
                    if (string.IsNullOrWhiteSpace(path)
                        || string.Equals(path, gameExecutable, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Reading or setting PriorityClass can throw for protected or exited
                    // processes; the empty catch skips such a process without recording it.
                    var current = process.PriorityClass;
                    // Idle фонового процесса не трогаем: он уже даёт ему минимальный
                    // приоритет CPU, а понижать некуда — это лишь рискованное изменение без выгоды.
                    var alreadyWithinTarget = current == targetPriority
                        || (targetPriority == ProcessPriorityClass.BelowNormal
                            && current == ProcessPriorityClass.Idle);
                    if (alreadyWithinTarget) continue;

                    process.PriorityClass = targetPriority;
                    results.Add(new BackgroundPrioritySnapshot
                    {
                        ProcessId = process.Id,
                        ExecutablePath = path,
                        Priority = current
                    });
                }
                catch { }
            }
        }

        return results;
    }
}
