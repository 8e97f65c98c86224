using System;
using System.Diagnostics;
using System.IO;
using AlveRex.Core;

namespace AlveRex.Services;

/// <summary>
/// Тихие запуски системных утилит и ссылок. Все — штатные средства ОС:
/// обычный запуск (без Администратора там, где права не нужны),
/// ничего постоянно не остаётся. <c>ms-settings:</c> — официальные
/// ссылки на страницы «Настроек» Windows.
/// </summary>
public sealed class ShellService
{
    /// <summary>
    /// Failures are written here instead of thrown, so no open call ever reaches the caller with an
    /// exception.
    /// </summary>
    private readonly LogService _log;

    public ShellService(LogService log) => _log = log;

    /// <summary>
    /// UseShellExecute lets the shell resolve folders, executables and ms-settings: links by their
    /// registered handler.
    /// </summary>
    public void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { _log.Error("Не удалось открыть: " + target, ex); }
    }

    /// <summary>Открыть папку конфига Fortnite (если она уже есть).</summary>
    public void OpenFortniteConfigFolder()
    {
        // Without the check a missing folder would still launch the shell; when the folder is
        // absent nothing opens and nothing is logged.
        var dir = Path.GetDirectoryName(AppPaths.FortniteConfig);
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            Open(dir);
    }

    public void OpenGameModeSettings() => Open("ms-settings:gaming-gamemode");

    public void OpenGraphicsSettings() => Open("ms-settings:display-advancedgraphics");

    public void OpenStartupSettings() => Open("ms-settings:startupapps");

    public void OpenNvidiaControlPanel()
    {
        // Any failure to start the panel, such as a machine without it, silently falls back to the
        // Windows graphics settings page instead of logging.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                // Если панель NVIDIA не запускается, открываем
                // настройки графики Windows.
                FileName = "nvcplui.exe",
                UseShellExecute = true,
            });
        }
        catch { Open("ms-settings:display-advancedgraphics"); }
    }
}
