using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AlveRex.Core;

/// <summary>
/// Full executable path of a running process, or an empty string when Windows refuses it (a
/// protected process, or one that has already exited). Limited query rights are enough, so this
/// also reads elevated processes, unlike Process.MainModule.
/// </summary>
public static class ProcessPath
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public static string Get(Process process)
    {
        int id;
        try { id = process.Id; }
        catch (InvalidOperationException) { return ""; }

        IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, id);
        if (handle == IntPtr.Zero) return "";
        try
        {
            var buffer = new StringBuilder(1024);
            int size = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : "";
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
