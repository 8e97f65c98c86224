using System.ComponentModel;
using System.Runtime.InteropServices;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The decorative Windows animations (window, menu, list and tooltip), read and written through
/// SystemParametersInfo so the change takes effect at once and is kept in the user profile.
/// </summary>
public sealed class WindowsPerformanceService
{
    private const uint SpiGetMenuAnimation = 0x1002, SpiGetComboBoxAnimation = 0x1004, SpiGetToolTipAnimation = 0x1016, SpiGetClientAreaAnimation = 0x1042;
    private const uint UpdateIniFile = 0x01, SendChange = 0x02;
    private readonly LogService _log;

    public WindowsPerformanceService(LogService log) => _log = log;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, nint value, uint winIni);

    public WindowsAnimationSnapshot CaptureAnimations()
        => new(Get(SpiGetClientAreaAnimation), Get(SpiGetMenuAnimation), Get(SpiGetComboBoxAnimation), Get(SpiGetToolTipAnimation));

    public void DisableAnimations()
    {
        RestoreAnimations(new WindowsAnimationSnapshot(false, false, false, false));
        _log.Info("Декоративные анимации Windows отключены");
    }

    public void RestoreAnimations(WindowsAnimationSnapshot snapshot)
    {
        // Each SET code is the GET code plus one; the new value travels in pvParam.
        Set(SpiGetClientAreaAnimation + 1, snapshot.ClientAreaAnimation);
        Set(SpiGetMenuAnimation + 1, snapshot.MenuAnimation);
        Set(SpiGetComboBoxAnimation + 1, snapshot.ComboBoxAnimation);
        Set(SpiGetToolTipAnimation + 1, snapshot.ToolTipAnimation);
    }

    private static bool Get(uint action)
    {
        var value = 0;
        if (!SystemParametersInfo(action, 0, ref value, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return value != 0;
    }

    private static void Set(uint action, bool enabled)
    {
        if (!SystemParametersInfo(action, 0, enabled ? 1 : 0, UpdateIniFile | SendChange)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
