using System.Diagnostics;
using System.Runtime.InteropServices;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Measures how often the mouse reports: a hidden message-only window on its own thread receives
/// the raw mouse input and notes only the arrival time of each report (no coordinates, buttons or
/// keys). Reports count while the given window is in front (any window when it is 0).
/// </summary>
public static class MousePollingProbe
{
    /// <summary>Fewer intervals than this are not a measurement.</summary>
    private const int MinimumIntervals = 50;
    /// <summary>A longer gap means the mouse stopped, not a slow poll (125 Hz is 8 ms).</summary>
    private const double MaximumIntervalMs = 50;

    public static Task<MousePollingResult> MeasureAsync(nint window, TimeSpan duration)
    {
        var result = new TaskCompletionSource<MousePollingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { result.SetResult(FromArrivals(Collect(window, duration))); }
            catch { result.SetResult(MousePollingResult.NotMeasured); }
        }) { IsBackground = true, Name = "Mouse polling probe" };
        thread.Start();
        return result.Task;
    }

    /// <summary>The median gap between report arrivals (in ms) as the polling interval and rate.</summary>
    internal static MousePollingResult FromArrivals(IReadOnlyList<double> arrivalsMs)
    {
        var intervals = arrivalsMs.Zip(arrivalsMs.Skip(1), (earlier, later) => later - earlier)
            .Where(interval => interval > 0 && interval <= MaximumIntervalMs).Order().ToArray();
        if (intervals.Length < MinimumIntervals) return MousePollingResult.NotMeasured;
        int middle = intervals.Length / 2;
        double median = intervals.Length % 2 == 1 ? intervals[middle] : (intervals[middle - 1] + intervals[middle]) / 2;
        return new MousePollingResult(intervals.Length, median, (int)Math.Round(1000 / median), true);
    }

    private const uint WmInput = 0x00FF, WmTimer = 0x0113, InputSink = 0x100, Remove = 0x1;

    private delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice { public ushort UsagePage, Usage; public uint Flags; public nint Target; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size; public uint Style; public nint Procedure; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background; public string? MenuName; public string ClassName; public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public nint Window; public uint Id; public nint WParam, LParam; public uint Time; public int X, Y; public uint Private; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClass(string className, nint instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);
    [DllImport("user32.dll")] private static extern nuint SetTimer(nint window, nuint id, uint milliseconds, nint callback);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, nint window, uint min, uint max);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref Message message);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? module);

    private static List<double> Collect(nint window, TimeSpan duration)
    {
        var arrivals = new List<double>();
        var clock = Stopwatch.StartNew();
        WindowProcedure procedure = (handle, message, wParam, lParam) =>
        {
            if (message == WmInput && (window == 0 || GetForegroundWindow() == window)) arrivals.Add(clock.Elapsed.TotalMilliseconds);
            else if (message == WmTimer) PostQuitMessage(0);
            return DefWindowProc(handle, message, wParam, lParam);
        };
        var instance = GetModuleHandle(null);
        var className = "MousePollingProbe" + Environment.CurrentManagedThreadId;
        var windowClass = new WindowClass { Size = Marshal.SizeOf<WindowClass>(), Procedure = Marshal.GetFunctionPointerForDelegate(procedure), Instance = instance, ClassName = className };
        if (RegisterClassEx(ref windowClass) == 0) throw new InvalidOperationException("RegisterClassEx " + Marshal.GetLastWin32Error());
        // HWND_MESSAGE (-3): a window that only receives messages and is never shown.
        var sink = CreateWindowEx(0, className, "", 0, 0, 0, 0, 0, -3, 0, instance, 0);
        var mouse = new RawInputDevice { UsagePage = 1, Usage = 2, Flags = InputSink, Target = sink };
        try
        {
            if (sink == 0 || !RegisterRawInputDevices([mouse], 1, (uint)Marshal.SizeOf<RawInputDevice>()))
                throw new InvalidOperationException("RegisterRawInputDevices " + Marshal.GetLastWin32Error());
            SetTimer(sink, 1, (uint)Math.Max(1, duration.TotalMilliseconds), 0);
            while (GetMessage(out var message, 0, 0, 0) > 0) DispatchMessage(ref message);
        }
        finally
        {
            mouse = mouse with { Flags = Remove, Target = 0 };
            RegisterRawInputDevices([mouse], 1, (uint)Marshal.SizeOf<RawInputDevice>());
            if (sink != 0) DestroyWindow(sink);
            UnregisterClass(className, instance);
            GC.KeepAlive(procedure);
        }
        return arrivals;
    }
}
