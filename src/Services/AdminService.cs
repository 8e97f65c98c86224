using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace AlveRex.Services;

/// <summary>
/// Administrator rights of this process, and the elevated restart that the views ask for when a
/// job needs them.
/// </summary>
public sealed class AdminService
{
    /// <summary>ERROR_CANCELLED: the user declined the UAC prompt.</summary>
    private const int UacCancelled = 1223;

    private readonly LogService _log;

    public AdminService(LogService log) => _log = log;

    public bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Starts this program again through the UAC prompt with the given arguments. True means the
    /// elevated copy started and the caller should shut this one down; false means the prompt was
    /// declined or the start failed, and this copy keeps running.
    /// </summary>
    public bool RelaunchElevated(string arguments)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(executable, $"{arguments} --wait-pid {Environment.ProcessId}")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            });
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == UacCancelled)
        {
            _log.Warning("Запуск от администратора отменён", arguments);
            return false;
        }
        catch (Exception ex)
        {
            _log.Error("Не удалось перезапустить от администратора", ex);
            return false;
        }
    }
}
