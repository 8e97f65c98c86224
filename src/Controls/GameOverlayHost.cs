using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AlveRex.Controls;

/// <summary>
/// Поверх окна игры: прозрачное окно, сквозь которое проходят клики (прицел, HUD), и расчёт места
/// для окна внутри клиентской области игры. Границы — в физических пикселях экрана.
/// </summary>
public static class GameOverlayHost
{
    /// <summary>Окно на переднем плане: его хэндл, процесс и клиентская область на экране.</summary>
    public sealed record Target(nint Handle, int ProcessId, Int32Rect Bounds);

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x8000000;
    private const uint SwpNoSize = 0x1, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;

    /// <summary>
    /// Окно-оверлей под содержимое: без рамки, поверх всех, вне панели задач, не берёт фокус и
    /// пропускает мышь в игру. Показывает его <see cref="Place"/>.
    /// </summary>
    public static Window Create(UIElement content)
    {
        var window = new Window
        {
            Content = content,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            IsHitTestVisible = false,
        };
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLongPtr(handle, GwlExStyle, GetWindowLongPtr(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate);
        };
        return window;
    }

    /// <summary>Окно на переднем плане, если это видимое окно чужого процесса; своё и свёрнутое — null.</summary>
    public static Target? Foreground()
    {
        var handle = GetForegroundWindow();
        if (handle == 0 || IsIconic(handle) || !IsWindowVisible(handle)) return null;
        GetWindowThreadProcessId(handle, out var processId);
        if (processId == 0 || processId == Environment.ProcessId) return null;
        var origin = new NativePoint();
        if (!GetClientRect(handle, out var client) || !ClientToScreen(handle, ref origin) || client.Right <= 0 || client.Bottom <= 0) return null;
        return new Target(handle, (int)processId, new Int32Rect(origin.X, origin.Y, client.Right, client.Bottom));
    }

    public static Int32Rect PrimaryScreen() => new(0, 0, GetSystemMetrics(0), GetSystemMetrics(1));

    /// <summary>
    /// Ставит окно внутри <paramref name="bounds"/>: anchor -1 — по центру со сдвигом x/y, 0–3 — в угол
    /// (левый верхний, правый верхний, левый нижний, правый нижний) с отступом x/y. Сдвиги в точках
    /// WPF. <paramref name="raise"/> заново поднимает окно наверх, когда на переднем плане сменилось окно.
    /// </summary>
    public static void Place(Window window, Int32Rect bounds, int anchor = -1, double x = 0, double y = 0, bool raise = true)
    {
        if (!window.IsVisible) window.Show();
        window.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(window);
        var (width, height) = (window.ActualWidth * dpi.DpiScaleX, window.ActualHeight * dpi.DpiScaleY);
        var (dx, dy) = (x * dpi.DpiScaleX, y * dpi.DpiScaleY);
        var left = anchor switch
        {
            0 or 2 => bounds.X + dx,
            1 or 3 => bounds.X + bounds.Width - width - dx,
            _ => bounds.X + (bounds.Width - width) / 2 + dx,
        };
        var top = anchor switch
        {
            0 or 1 => bounds.Y + dy,
            2 or 3 => bounds.Y + bounds.Height - height - dy,
            _ => bounds.Y + (bounds.Height - height) / 2 + dy,
        };
        var handle = new WindowInteropHelper(window).Handle;
        SetWindowPos(handle, -1, (int)Math.Round(left), (int)Math.Round(top), 0, 0, SwpNoSize | SwpNoActivate | (raise ? 0 : SwpNoZOrder));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetClientRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool ClientToScreen(nint window, ref NativePoint point);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
