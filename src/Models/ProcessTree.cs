using System.Runtime.InteropServices;

namespace AlveRex.Models;

/// <summary>
/// Parent/child relations of running processes, read from one Toolhelp snapshot.
/// </summary>
public static class ProcessTree
{
    private const uint Th32CsSnapProcess = 0x00000002;
    private static readonly IntPtr InvalidHandleValue = new(-1);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Field order must match PROCESSENTRY32W; 260 is MAX_PATH.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int BasePriority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Executable;
    }

    /// <summary>
    /// Process id → parent process id for every running process. Empty when the snapshot fails.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ReadParentProcessIds()
    {
        var parents = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Th32CsSnapProcess, 0);
        if (snapshot == InvalidHandleValue || snapshot == IntPtr.Zero) return parents;
        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snapshot, ref entry)) return parents;
            do
            {
                parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
                entry.Size = (uint)Marshal.SizeOf<ProcessEntry32>();
            }
            while (Process32Next(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }
        return parents;
    }

    /// <summary>
    /// Every process below the root, nearest generation first, without the root itself. Windows
    /// keeps a parent id after the parent exits and may reuse it, so the map can hold loops; each
    /// process is listed once and the walk always ends.
    /// </summary>
    public static IReadOnlyList<int> Descendants(int rootProcessId, IReadOnlyDictionary<int, int> parents)
    {
        var children = parents
            .Where(pair => pair.Key != pair.Value)
            .ToLookup(pair => pair.Value, pair => pair.Key);
        var seen = new HashSet<int> { rootProcessId };
        var result = new List<int>();
        var queue = new Queue<int>();
        queue.Enqueue(rootProcessId);
        while (queue.Count > 0)
        {
            foreach (var child in children[queue.Dequeue()])
            {
                if (!seen.Add(child)) continue;
                result.Add(child);
                queue.Enqueue(child);
            }
        }
        return result;
    }
}
