using System.ComponentModel;
using System.Runtime.InteropServices;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Pointer acceleration ("Enhance pointer precision"): the two thresholds and the acceleration
/// level, read and written through SystemParametersInfo(SPI_GETMOUSE/SPI_SETMOUSE).
/// </summary>
public sealed class InputLatencyService
{
    private const uint SpiGetMouse = 0x0003, SpiSetMouse = 0x0004, UpdateIniFile = 0x01, SendChange = 0x02;
    private readonly LogService _log;

    public InputLatencyService(LogService log) => _log = log;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, int[] values, uint winIni);

    public MouseAccelerationSnapshot CaptureMouseAcceleration()
    {
        var values = new int[3];
        if (!SystemParametersInfo(SpiGetMouse, 0, values, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return new MouseAccelerationSnapshot(values[0], values[1], values[2]);
    }

    /// <summary>Windows' own "off" values: thresholds 0 and acceleration 0.</summary>
    public void DisableMouseAcceleration()
    {
        RestoreMouseAcceleration(new MouseAccelerationSnapshot(0, 0, 0));
        _log.Info("Ускорение указателя отключено");
    }

    public void RestoreMouseAcceleration(MouseAccelerationSnapshot snapshot)
    {
        int[] values = [snapshot.Threshold1, snapshot.Threshold2, snapshot.Acceleration];
        if (!SystemParametersInfo(SpiSetMouse, 0, values, UpdateIniFile | SendChange)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
