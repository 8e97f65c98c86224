/*
 * Builds a snapshot of the graphics setup. The vendor comes from keywords in the card name. The
 * game executable path is the value name looked up under the per-user DirectX preferences key. The
 * vendor console is the first of a fixed list of install paths that exists on disk. Analyze also
 * writes the executable path and found flag back onto the HardwareProfile it receives.
 * OpenControlPanel then acts on that snapshot, either launching the console or opening Windows'
 * advanced graphics settings.
 */
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Identifies the graphics card's vendor, the driver console to open for it and the
/// closest vendor-supported latency feature, and reads whether Windows is told to run
/// the game on the high-performance graphics card.
/// </summary>
public sealed class GpuOptimizationService(
    LogService log,
    RegistryService registry,
    FortniteInstallService fortniteInstall)
{
    /// <summary>
    /// Read under the current user hive; each value in this key is named by a full executable path.
    /// </summary>
    public const string UserGpuPreferencesPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Analyze tests for "GpuPreference=2" without the semicolon, case-insensitively, so a stored
    /// value that continues past it still counts as high performance.
    /// </summary>
    public const string HighPerformancePreference = "GpuPreference=2;";

    /// <summary>
    /// Reads the per-application graphics preference Windows keeps for the game executable.
    /// </summary>
    public GpuOptimizationSnapshot Analyze(HardwareProfile hardware)
    {
        // A null or unrecognised name yields GpuVendorKind.Unknown, which selects the generic
        // label, recommendation and an empty console list.
        var vendor = DetectVendor(hardware.GpuName);
        // Null becomes an empty string, so the found checks below and the snapshot never carry
        // null.
        var executablePath = fortniteInstall.FindExecutable() ?? "";
        var controlPanel = ResolveControlPanel(vendor);
        string? assignment = null;

        // A missing game install is a reason not to query, not an error to report — the
        // recommendation covers that case on its own.
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            try
            {
                // If the value is absent or the read throws, assignment stays null and
                // HighPerformancePreferenceEnabled ends up false rather than failing the analysis.
                assignment = registry.ReadCurrentUserString(UserGpuPreferencesPath, executablePath);
            }
            catch (Exception ex)
            {
                log.Warning("Не удалось прочитать графический профиль игры", ex.Message);
            }
        }

        // Mutates the caller's profile as a side effect, so any holder of that HardwareProfile
        // sees the path after Analyze runs.
        hardware.FortniteExecutablePath = executablePath;
        hardware.FortniteExecutableFound = !string.IsNullOrWhiteSpace(executablePath);

        // Built after the profile update and carries the same executable path and found flag.
        return new GpuOptimizationSnapshot
        {
            Vendor = vendor,
            VendorText = vendor switch
            {
                GpuVendorKind.Nvidia => "NVIDIA",
                GpuVendorKind.Amd => "AMD Radeon",
                GpuVendorKind.Intel => "Intel Graphics",
                _ => "Видеокарта"
            },
            ControlPanelLabel = controlPanel.Name,
            ControlPanelPath = controlPanel.Path ?? "",
            ControlPanelAvailable = controlPanel.Exists,
            Recommendation = BuildRecommendation(vendor),
            LatencyFeature = vendor switch
            {
                GpuVendorKind.Nvidia => "NVIDIA Reflex",
                GpuVendorKind.Amd => "Radeon Anti-Lag",
                GpuVendorKind.Intel => "Профиль Performance",
                _ => "Игровой профиль"
            },
            FortniteExecutablePath = executablePath,
            FortniteExecutableFound = !string.IsNullOrWhiteSpace(executablePath),
            HighPerformancePreferenceEnabled = assignment?.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase) == true
        };
    }

    public bool OpenControlPanel(GpuOptimizationSnapshot snapshot)
    {
        // Only a throwing Process.Start leads to false; both launch branches report true once the
        // process call returns.
        try
        {
            // Without the vendor console, Windows' own graphics settings are the fallback.
            if (snapshot.ControlPanelAvailable && File.Exists(snapshot.ControlPanelPath))
            {
                // File.Exists is checked again because the snapshot may be older than the install;
                // a console removed since Analyze falls through to the settings page.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(snapshot.ControlPanelPath) { UseShellExecute = true });
                return true;
            }

            // The ms-settings URI is a protocol link, not a file, so it opens only through the
            // shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:display-advancedgraphics") { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            log.Warning("Не удалось открыть настройки видеокарты", ex.Message);
            return false;
        }
    }

    public string? GetFortniteExecutable() => fortniteInstall.FindExecutable();

    /// <summary>
    /// The first matching list wins, so a name containing keywords from several vendors is classed
    /// as the earliest. For example, "NVIDIA GeForce RTX 3060" stops at Nvidia. "RX " keeps its
    /// trailing space, so "RTX 3060" does not match it.
    /// </summary>
    public static GpuVendorKind DetectVendor(string gpuName)
    {
        // Upper-casing with the invariant culture makes every keyword test case-insensitive,
        // independent of the system locale.
        var normalized = gpuName?.ToUpperInvariant() ?? "";
        if (normalized.Contains("NVIDIA") || normalized.Contains("GEFORCE") || normalized.Contains("RTX") || normalized.Contains("GTX"))
        {
            return GpuVendorKind.Nvidia;
        }

        if (normalized.Contains("AMD") || normalized.Contains("RADEON") || normalized.Contains("RX "))
        {
            return GpuVendorKind.Amd;
        }

        if (normalized.Contains("INTEL") || normalized.Contains("ARC") || normalized.Contains("IRIS") || normalized.Contains("UHD"))
        {
            return GpuVendorKind.Intel;
        }

        return GpuVendorKind.Unknown;
    }

    private static string BuildRecommendation(GpuVendorKind vendor) =>
        vendor switch
        {
            GpuVendorKind.Nvidia => "Для поддерживаемых игр включите NVIDIA Reflex. Для остальных используйте профиль низкой задержки в драйвере.",
            GpuVendorKind.Amd => "Для поддерживаемых игр включите Radeon Anti-Lag и проверьте профиль производительности в AMD Software.",
            GpuVendorKind.Intel => "Выберите профиль Performance в Intel Graphics Software и проверьте назначение высокопроизводительного GPU Windows.",
            _ => "Проверьте профиль выбранной игры в панели драйвера и назначение высокопроизводительного GPU Windows."
        };

    /// <summary>
    /// Exists is true exactly when Path is non-null. Unknown vendors have no candidates, giving a
    /// null path, which Analyze turns into an empty string.
    /// </summary>
    private static (string? Path, string Name, bool Exists) ResolveControlPanel(GpuVendorKind vendor)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string name;
        string[] candidates;
        switch (vendor)
        {
            case GpuVendorKind.Nvidia:
                name = "NVIDIA Control Panel";
                candidates =
                [
                    Path.Combine(programFiles, "NVIDIA Corporation", "Control Panel Client", "nvcplui.exe"),
                    Path.Combine(programFilesX86, "NVIDIA Corporation", "Control Panel Client", "nvcplui.exe")
                ];
                break;
            case GpuVendorKind.Amd:
                name = "AMD Software";
                candidates =
                [
                    Path.Combine(programFiles, "AMD", "CNext", "CNext", "RadeonSoftware.exe"),
                    Path.Combine(programFiles, "AMD", "CNext", "CNext", "AMDSoftware.exe")
                ];
                break;
            case GpuVendorKind.Intel:
                name = "Intel Graphics";
                candidates =
                [
                    Path.Combine(programFiles, "Intel", "Intel Graphics Software", "IGCC.exe"),
                    Path.Combine(programFiles, "WindowsApps", "AppUp.IntelGraphicsExperience_8j3eq9eme6ctt", "IGCC.exe")
                ];
                break;
            default:
                name = "Настройки GPU";
                candidates = [];
                break;
        }

        // Candidates are tried in listed order, so for NVIDIA the 64-bit Program Files copy is
        // preferred over the x86 one.
        var existing = candidates.FirstOrDefault(File.Exists);
        return (existing, name, existing is not null);
    }
}
