using AlveRex.Core;
using AlveRex.Services;
using Microsoft.Win32;

namespace AlveRex.Platform;

/// <summary>
/// Start with Windows through the current user's Run key: a value named after the program that
/// holds the quoted path of the running executable. Needs no administrator rights.
/// </summary>
public sealed class WindowsAutoStartService(LogService log)
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = AppBrand.AssemblyName;

    private static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>On only when the Run value starts this very executable; a stale path from another install is off.</summary>
    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Не удалось прочитать автозапуск Windows", "Could not read Windows autostart"), ex.Message);
            return false;
        }
    }

    /// <summary>Writes or removes the Run value; false when Windows refused the change.</summary>
    public bool Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (enabled) key.SetValue(ValueName, Command, RegistryValueKind.String);
            else key.DeleteValue(ValueName, false);
            log.Info(enabled ? Lang.T("Автозапуск с Windows включён", "Start with Windows is on") : Lang.T("Автозапуск с Windows выключен", "Start with Windows is off"), enabled ? Command : null);
            return true;
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("Не удалось изменить автозапуск Windows", "Could not change Windows autostart"), ex.Message);
            return false;
        }
    }
}
