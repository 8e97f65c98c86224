/*
 * Sets up a separate GameFocus entry point that restarts the current executable with the
 * --gamefocus-tool argument. A JSON marker file in the chosen folder records that setup is done,
 * and its presence turns the single button from installing into launching, both when the window
 * loads and when the button is clicked. Installing writes a .cmd launcher, then the marker, then a
 * desktop shortcut made through PowerShell and the WScript.Shell COM object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using AlveRex.Core;
using Microsoft.Win32;

namespace AlveRex;

public partial class GameFocusInstallerWindow
{
    public GameFocusInstallerWindow()
    {
        InitializeComponent();
        HeaderSubtitle = Lang.T("Установка отдельного ярлыка", "Installing a separate shortcut");
        InstallPathBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelbeVel", "GameFocus");
        // Runs once the window has loaded, so the marker check uses the default path set just
        // above.
        Loaded += (_, _) => { RefreshInstalledState(); App.Services.Localization.Apply(this); };
    }

    private void RefreshInstalledState()
    {
        var marker = Path.Combine(InstallPathBox.Text.Trim(), "gamefocus.install.json");
        if (!File.Exists(marker)) return;
        InstallButtonText.Text = Lang.T("Запустить GameFocus", "Start GameFocus");
        StatusText.Text = Lang.T("GameFocus установлен. Профили хранятся отдельно от основной программы.", "GameFocus is installed. Its profiles are stored separately from the main program.");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Lang.T("Папка GameFocus", "GameFocus folder"), InitialDirectory = InstallPathBox.Text };
        if (dialog.ShowDialog(this) == true) InstallPathBox.Text = dialog.FolderName;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var path = InstallPathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path)) return;
        var marker = Path.Combine(path, "gamefocus.install.json");
        // An existing marker means setup already happened, so the click launches the tool and
        // closes the window only if a process started.
        if (File.Exists(marker)) { if (LaunchTool()) Close(); return; }
        // Disabled across the awaits so a second click cannot start a parallel install; the
        // finally block turns it back on even after a failure.
        InstallButton.IsEnabled = false;
        try
        {
            Directory.CreateDirectory(path);
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? throw new InvalidOperationException("Не найден путь MelbeVel.");
            var launcher = Path.Combine(path, "GameFocus.cmd");
            // Written without a byte order mark; the empty "" after start is the window title, so
            // the quoted exe path is not read as the title.
            await File.WriteAllTextAsync(launcher, $"@echo off\r\nstart \"\" \"{exe}\" --gamefocus-tool\r\n", new System.Text.UTF8Encoding(false));
            var json = JsonSerializer.Serialize(new { version = AppBrand.Version, launcher });
            // The marker is written before the shortcut, so a failed shortcut step still leaves
            // the folder marked as installed.
            await File.WriteAllTextAsync(marker, json, new System.Text.UTF8Encoding(false));
            await CreateShortcutAsync(exe, path);
            InstallButtonText.Text = Lang.T("Запустить GameFocus", "Start GameFocus");
            StatusText.Text = Lang.T("Готово. Ярлык GameFocus создан на рабочем столе.", "Done. A GameFocus shortcut was created on the desktop.");
        }
        catch (Exception ex) { StatusText.Text = Lang.T("Не удалось установить: ", "Could not install: ") + ex.Message; }
        finally { InstallButton.IsEnabled = true; }
    }

    private static async Task CreateShortcutAsync(string exe, string workingDirectory)
    {
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelbeVel GameFocus.lnk");
        // Single quotes are doubled because that is how PowerShell single-quoted strings hold a
        // literal quote, so C:\it's becomes 'C:\it''s'; ",0" picks the exe's first icon.
        var command = $"$w=New-Object -ComObject WScript.Shell;$s=$w.CreateShortcut('{lnk.Replace("'", "''")}');$s.TargetPath='{exe.Replace("'", "''")}';$s.Arguments='--gamefocus-tool';$s.WorkingDirectory='{workingDirectory.Replace("'", "''")}';$s.IconLocation='{exe.Replace("'", "''")},0';$s.Description='MelbeVel GameFocus';$s.Save()";
        // Double quotes are backslash-escaped so the whole script reaches PowerShell as one
        // -Command argument, and no console window is shown.
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{command.Replace("\"", "\\\"")}\"") { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(startInfo);
        // Waiting keeps the success message from appearing before the shortcut step has finished.
        if (process is not null) await process.WaitForExitAsync();
    }

    private static bool LaunchTool()
    {
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exe)) return false;
        return Process.Start(new ProcessStartInfo(exe, "--gamefocus-tool") { UseShellExecute = true }) is not null;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
