using System.Diagnostics;
using System.Runtime.InteropServices;
using AlveRex.Core;
using AlveRex.Optimization.Boost;

namespace AlveRex.Models;

/// <summary>
/// Process helpers shared by the boost runners: which processes may be touched, and the EcoQoS,
/// memory-priority and working-set calls. The Try* methods return false instead of throwing when
/// Windows refuses a process.
/// </summary>
public static class BoostProcessTools
{
    private const int ProcessMemoryPriorityClass = 0;
    private const int ProcessPowerThrottlingClass = 4;
    private const uint PowerThrottlingCurrentVersion = 1;
    private const uint ExecutionSpeed = 0x1;

    /// <summary>
    /// Layout of PROCESS_POWER_THROTTLING_STATE. Bit 0x1 (execution speed) set in both masks means
    /// the process runs under EcoQoS; clear in ControlMask means Windows decides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryPriorityInformation
    {
        public uint MemoryPriority;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessMemoryInformation(IntPtr process, int informationClass, ref MemoryPriorityInformation information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimumWorkingSetSize, nint maximumWorkingSetSize);

    /// <summary>
    /// System, security, driver, audio/input, anti-cheat, launcher and voice processes, plus this
    /// program. Streaming apps are listed apart in StreamingAppNames.
    /// </summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "lsaiso", "svchost", "fontdrvhost", "dwm", "Memory Compression", "Secure System",
        "WUDFHost", "spoolsv", "conhost", "RuntimeBroker", "dllhost", "WmiPrvSE", "taskhostw",
        "explorer", "sihost", "ctfmon", "TextInputHost", "TabTip", "audiodg", "StartMenuExperienceHost",
        "ShellExperienceHost", "SearchHost", "ApplicationFrameHost", "LogonUI",
        "MsMpEng", "NisSrv", "SecurityHealthService", "SecurityHealthSystray", "MpDefenderCoreService", "smartscreen",
        "avp", "avgui", "avastui", "kavfs", "egui", "ekrn", "bdagent", "vsserv", "mbamservice", "mbam",
        "nvcontainer", "NVDisplay.Container", "nvsphelper64", "amddvr", "RadeonSoftware",
        "atieclxx", "atiesrxx", "igfxEM", "igfxCUIService", "RtkAudUService64",
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BattlEye", "vgc", "vgtray", "FACEIT", "FACEITService",
        "Steam", "SteamService", "steamwebhelper", "GameOverlayUI", "EpicGamesLauncher", "EpicWebHelper",
        "EADesktop", "EABackgroundService", "Battle.net", "Agent", "RiotClientServices", "RiotClientUx",
        "RiotClientUxRender", "UbisoftConnect",
        "Discord", "DiscordCanary", "DiscordPTB", "TeamSpeak", "ts3client_win64", "Mumble",
        AppBrand.AssemblyName
    };

    private static readonly HashSet<string> StreamingNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "obs64", "obs32", "obs", "obs-studio", "Streamlabs OBS", "streamlabs-obs", "Streamlabs Desktop",
        "XSplit.Core", "XSplitBroadcaster", "XSplitGameSource", "Twitch Studio",
        "TikTok LIVE Studio", "TikTokLiveStudio", "TikTok LIVE Studio Launcher",
        "vMix64", "vMix32", "vMix", "Restream Studio", "PRISMLiveStudio", "Lightstream Studio"
    };

    /// <summary>
    /// Browsers: never SafeBackground, because a helper process may belong to a window in use.
    /// </summary>
    private static readonly HashSet<string> BrowserNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "msedgewebview2", "firefox", "brave", "vivaldi", "opera", "opera_gx"
    };

    /// <summary>
    /// Cloud sync, companion apps, widgets, RGB panels and updaters that can be slowed for a
    /// session without harm. Any other process name containing "update" counts as an updater.
    /// </summary>
    private static readonly HashSet<string> SafeBackgroundNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "YandexDisk", "YandexDisk2", "CCXProcess",
        "AdobeIPCBroker", "AdobeCollabSync", "CreativeCloud", "AdobeARM", "Widgets", "WidgetService",
        "YourPhone", "PhoneExperienceHost", "MSPCManager", "LightingService", "SignalRgb", "OpenRGB"
    };

    private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// EcoQoS, and reading the throttling state back, came with Windows 11 (build 22000).
    /// </summary>
    public static bool EcoQosSupported { get; } = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    /// <summary>
    /// Process names (without .exe) of streaming and recording apps, compared ignoring case.
    /// </summary>
    public static IReadOnlySet<string> StreamingAppNames => StreamingNames;

    public static bool IsProtectedName(string processName) => ProtectedNames.Contains(processName);

    /// <summary>
    /// Decides whether a process may be throttled. Only SafeBackground may be; a process whose
    /// path Windows will not give is treated as Protected. The whitelist holds process names, with
    /// or without ".exe".
    /// </summary>
    public static BoostProcessClass Classify(Process process, string gameExecutable, IEnumerable<string>? whitelist = null)
    {
        string name;
        try
        {
            if (process.Id == Environment.ProcessId) return BoostProcessClass.Protected;
            name = process.ProcessName;
        }
        catch (InvalidOperationException)
        {
            return BoostProcessClass.Protected;
        }

        if (IsProtectedName(name) || StreamingNames.Contains(name)) return BoostProcessClass.Protected;
        var path = TryGetPath(process);
        if (path is null || IsInside(path, WindowsDirectory)) return BoostProcessClass.Protected;
        if (IsGamePath(path, gameExecutable)) return BoostProcessClass.GameRelated;
        if (whitelist is not null && whitelist.Any(item =>
                string.Equals(item, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item, name + ".exe", StringComparison.OrdinalIgnoreCase)))
            return BoostProcessClass.UserWhitelist;
        if (BrowserNames.Contains(name)) return BoostProcessClass.BrowserHelper;
        if (SafeBackgroundNames.Contains(name) || name.Contains("update", StringComparison.OrdinalIgnoreCase))
            return BoostProcessClass.SafeBackground;
        return BoostProcessClass.Unknown;
    }

    /// <summary>
    /// The game itself and anything started from its folder or below.
    /// </summary>
    internal static bool IsGamePath(string path, string gameExecutable)
    {
        if (string.IsNullOrWhiteSpace(gameExecutable)) return false;
        if (string.Equals(path, gameExecutable, StringComparison.OrdinalIgnoreCase)) return true;
        var folder = Path.GetDirectoryName(gameExecutable);
        return !string.IsNullOrEmpty(folder) && IsInside(path, folder);
    }

    private static bool IsInside(string path, string folder) =>
        folder.Length > 0 && path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full executable path, or null when Windows does not give it.
    /// </summary>
    public static string? TryGetPath(Process process)
    {
        try
        {
            var path = ProcessPath.Get(process);
            return path.Length == 0 ? null : path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True while the process runs and, when its path is readable, still has the given path, so a
    /// reused process id does not count.
    /// </summary>
    public static bool IsAlive(int processId, string path)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited) return false;
            var current = TryGetPath(process);
            return current is null || string.Equals(current, path, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool TryReadQos(Process process, out PowerThrottlingState state)
    {
        state = new PowerThrottlingState { Version = PowerThrottlingCurrentVersion };
        try
        {
            return GetProcessInformation(process.Handle, ProcessPowerThrottlingClass, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes both masks as given; the version is always the current one.
    /// </summary>
    public static bool TryWriteQos(Process process, PowerThrottlingState state)
    {
        state.Version = PowerThrottlingCurrentVersion;
        try
        {
            return SetProcessInformation(process.Handle, ProcessPowerThrottlingClass, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Puts the execution-speed bit back as recorded in stateMask: set means the process stays
    /// under EcoQoS, clear hands the decision back to Windows. Other throttling bits keep their
    /// current value.
    /// </summary>
    public static bool TryRestoreQos(Process process, uint stateMask)
    {
        if (!TryReadQos(process, out var state)) state = default;
        var bit = stateMask & ExecutionSpeed;
        state.ControlMask = (state.ControlMask & ~ExecutionSpeed) | bit;
        state.StateMask = (state.StateMask & ~ExecutionSpeed) | bit;
        return TryWriteQos(process, state);
    }

    /// <summary>
    /// Memory priority is a level from 0 (lowest) to 5 (normal).
    /// </summary>
    public static bool TrySetMemoryPriority(Process process, uint priority)
    {
        var information = new MemoryPriorityInformation { MemoryPriority = priority };
        try
        {
            return SetProcessMemoryInformation(process.Handle, ProcessMemoryPriorityClass, ref information, (uint)Marshal.SizeOf<MemoryPriorityInformation>());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Empties the working set; the pages move to the standby list and come back on demand.
    /// </summary>
    public static bool TryTrimWorkingSet(Process process)
    {
        try
        {
            return SetProcessWorkingSetSize(process.Handle, -1, -1);
        }
        catch
        {
            return false;
        }
    }
}
