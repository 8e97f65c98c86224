/*
 * Holds the detected hardware values as observable properties, plus display text derived from them
 * for UI bindings. Each raw setter goes through SetProperty. When SetProperty reports a change,
 * the setter also raises change for the derived properties that read that value, such as
 * GpuDetails, RamDetails, RamHeadline, DisplayMode and the display accessors. Those derived
 * properties compute on every read and store nothing. Unset values keep sentinels, either zero
 * numbers or placeholder strings, which the derived getters test to show "awaiting analysis" or
 * "not detected" text. SelectDisplay copies one DisplayInfo into the three screen fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// Detected hardware of the machine, with the scores and summaries the UI binds to.
/// </summary>
public sealed class HardwareProfile : ObservableObject
{
    /// <summary>
    /// Fields start at zero or at placeholder text, and the derived properties treat a zero number
    /// as not yet detected. GpuDetails compares against some of these exact literals and RamDetails
    /// prints one of them, so changing a default changes what those properties show.
    /// </summary>
    private string _cpuName = Lang.T("Не определён", "Not detected");
    private int _cpuCores;
    private int _cpuThreads;
    private double _cpuMaxClockGhz;
    /// <summary>
    /// GpuDetails compares GpuName to this exact literal to decide that no scan has filled the GPU
    /// fields yet.
    /// </summary>
    private string _gpuName = "Не определена";
    private int _gpuAdapterCount;
    private string _gpuAdapterNames = "";
    private double _gpuVramGb;
    /// <summary>
    /// GpuDetails also checks this exact literal to leave out the driver part.
    /// </summary>
    private string _gpuDriverVersion = "не определено";
    private string _gpuDriverDate = "не определено";
    private double _ramGb;
    private int _ramModuleCount;
    private int _ramSpeedMhz;
    /// <summary>
    /// RamDetails prints RamType as stored, so this text appears unchanged until a scan sets it.
    /// </summary>
    private string _ramType = "не определено";
    private string _osName = "Windows";
    private string _osBuild = "";
    private int _screenWidth;
    private int _screenHeight;
    private int _refreshRate;
    /// <summary>
    /// The Displays setter replaces null with an empty array, so DisplayCount and the LINQ lookups
    /// always get a list.
    /// </summary>
    private IReadOnlyList<DisplayInfo> _displays = Array.Empty<DisplayInfo>();
    private string _storageName = Lang.T("Не определён", "Not detected");
    private string _storageType = "не определено";
    private double _freeSpaceGb;
    private bool _fortniteConfigFound;
    private string _fortniteConfigPath = "";
    private bool _fortniteExecutableFound;
    private string _fortniteExecutablePath = "";
    private bool _hasBattery;
    private long _cleanupCandidateBytes;
    private int _cleanupCandidateFileCount;
    private string _cleanupBreakdown = "";
    private int _readinessScore;
    private int _cpuScore;
    private int _gpuScore;
    private int _memoryScore;
    /// <summary>
    /// Null in _bottleneck and _summary means unset; their getters then return placeholder text
    /// instead.
    /// </summary>
    private string _bottleneck;
    private string _summary;
    private DateTimeOffset? _lastScan;

    public string CpuName
    {
        get => _cpuName;
        set => SetProperty(ref _cpuName, value, nameof(CpuName));
    }

    public int CpuCores
    {
        get => _cpuCores;
        set
        {
            if (SetProperty(ref _cpuCores, value, nameof(CpuCores)))
                OnPropertyChanged(nameof(CpuDetails));
        }
    }

    public int CpuThreads
    {
        get => _cpuThreads;
        set
        {
            if (SetProperty(ref _cpuThreads, value, nameof(CpuThreads)))
                OnPropertyChanged(nameof(CpuDetails));
        }
    }

    public double CpuMaxClockGhz
    {
        get => _cpuMaxClockGhz;
        set
        {
            if (SetProperty(ref _cpuMaxClockGhz, value, nameof(CpuMaxClockGhz)))
                OnPropertyChanged(nameof(CpuDetails));
        }
    }

    public string GpuName
    {
        get => _gpuName;
        set
        {
            // GpuName, adapter count, VRAM and driver version feed GpuDetails; GpuAdapterNames and
            // GpuDriverDate do not, so those two raise only their own change.
            if (SetProperty(ref _gpuName, value, nameof(GpuName)))
                OnPropertyChanged(nameof(GpuDetails));
        }
    }

    public int GpuAdapterCount
    {
        get => _gpuAdapterCount;
        set
        {
            if (SetProperty(ref _gpuAdapterCount, value, nameof(GpuAdapterCount)))
                OnPropertyChanged(nameof(GpuDetails));
        }
    }

    public string GpuAdapterNames
    {
        get => _gpuAdapterNames;
        set => SetProperty(ref _gpuAdapterNames, value, nameof(GpuAdapterNames));
    }

    public double GpuVramGb
    {
        get => _gpuVramGb;
        set
        {
            if (SetProperty(ref _gpuVramGb, value, nameof(GpuVramGb)))
                OnPropertyChanged(nameof(GpuDetails));
        }
    }

    public string GpuDriverVersion
    {
        get => _gpuDriverVersion;
        set
        {
            if (SetProperty(ref _gpuDriverVersion, value, nameof(GpuDriverVersion)))
                OnPropertyChanged(nameof(GpuDetails));
        }
    }

    public string GpuDriverDate
    {
        get => _gpuDriverDate;
        set => SetProperty(ref _gpuDriverDate, value, nameof(GpuDriverDate));
    }

    public double RamGb
    {
        get => _ramGb;
        set
        {
            // Returns early when SetProperty reports no change; otherwise both derived RAM texts
            // are refreshed.
            if (!SetProperty(ref _ramGb, value, nameof(RamGb)))
                return;
            OnPropertyChanged(nameof(RamDetails));
            OnPropertyChanged(nameof(RamHeadline));
        }
    }

    public string RamHeadline
    {
        get
        {
            // The negated comparison sends NaN as well as zero or negative sizes to the dash. For
            // example, 15.94 shows as "15.9 GB" and 16 as "16 GB".
            if (!(RamGb > 0d))
                return "—";
            return Lang.T($"{RamGb:0.#} ГБ", $"{RamGb:0.#} GB");
        }
    }

    public int RamModuleCount
    {
        get => _ramModuleCount;
        set
        {
            if (SetProperty(ref _ramModuleCount, value, nameof(RamModuleCount)))
                OnPropertyChanged(nameof(RamDetails));
        }
    }

    public int RamSpeedMhz
    {
        get => _ramSpeedMhz;
        set
        {
            if (SetProperty(ref _ramSpeedMhz, value, nameof(RamSpeedMhz)))
                OnPropertyChanged(nameof(RamDetails));
        }
    }

    public string RamType
    {
        get => _ramType;
        set
        {
            if (SetProperty(ref _ramType, value, nameof(RamType)))
                OnPropertyChanged(nameof(RamDetails));
        }
    }

    public string OsName
    {
        get => _osName;
        set => SetProperty(ref _osName, value, nameof(OsName));
    }

    public string OsBuild
    {
        get => _osBuild;
        set => SetProperty(ref _osBuild, value, nameof(OsBuild));
    }

    public int ScreenWidth
    {
        get => _screenWidth;
        set
        {
            // Width, height and refresh rate all feed DisplayMode, so each setter raises it.
            if (SetProperty(ref _screenWidth, value, nameof(ScreenWidth)))
                OnPropertyChanged(nameof(DisplayMode));
        }
    }

    public int ScreenHeight
    {
        get => _screenHeight;
        set
        {
            if (SetProperty(ref _screenHeight, value, nameof(ScreenHeight)))
                OnPropertyChanged(nameof(DisplayMode));
        }
    }

    public int RefreshRate
    {
        get => _refreshRate;
        set
        {
            if (SetProperty(ref _refreshRate, value, nameof(RefreshRate)))
                OnPropertyChanged(nameof(DisplayMode));
        }
    }

    public IReadOnlyList<DisplayInfo> Displays
    {
        get => _displays;
        set
        {
            // Null becomes an empty array before the comparison. Assigning null over a filled list
            // therefore raises the change plus the four display-derived properties.
            if (SetProperty(ref _displays, value ?? Array.Empty<DisplayInfo>(), nameof(Displays)))
            {
                OnPropertyChanged(nameof(DisplayCount));
                OnPropertyChanged(nameof(HasMultipleDisplays));
                OnPropertyChanged(nameof(PrimaryDisplay));
                OnPropertyChanged(nameof(SecondaryDisplay));
            }
        }
    }

    public int DisplayCount => Displays.Count;

    public bool HasMultipleDisplays => DisplayCount > 1;

    /// <summary>
    /// Prefers the entry flagged IsPrimary, otherwise the first entry; the result is null when the
    /// list is empty.
    /// </summary>
    public DisplayInfo PrimaryDisplay =>
        Displays.FirstOrDefault(display => display.IsPrimary) ?? Displays.FirstOrDefault();

    public DisplayInfo SecondaryDisplay
    {
        get
        {
            var primary = PrimaryDisplay;
            // Compares by reference. With one display or an empty list this is null; with three it
            // is the first entry that is not the primary.
            return Displays.FirstOrDefault(display => !ReferenceEquals(display, primary));
        }
    }

    public string StorageName
    {
        get => _storageName;
        set => SetProperty(ref _storageName, value, nameof(StorageName));
    }

    public string StorageType
    {
        get => _storageType;
        set => SetProperty(ref _storageType, value, nameof(StorageType));
    }

    public double FreeSpaceGb
    {
        get => _freeSpaceGb;
        set => SetProperty(ref _freeSpaceGb, value, nameof(FreeSpaceGb));
    }

    public bool FortniteConfigFound
    {
        get => _fortniteConfigFound;
        set => SetProperty(ref _fortniteConfigFound, value, nameof(FortniteConfigFound));
    }

    public string FortniteConfigPath
    {
        get => _fortniteConfigPath;
        set => SetProperty(ref _fortniteConfigPath, value, nameof(FortniteConfigPath));
    }

    public bool FortniteExecutableFound
    {
        get => _fortniteExecutableFound;
        set => SetProperty(ref _fortniteExecutableFound, value, nameof(FortniteExecutableFound));
    }

    public string FortniteExecutablePath
    {
        get => _fortniteExecutablePath;
        set => SetProperty(ref _fortniteExecutablePath, value, nameof(FortniteExecutablePath));
    }

    public bool HasBattery
    {
        get => _hasBattery;
        set => SetProperty(ref _hasBattery, value, nameof(HasBattery));
    }

    /// <summary>
    /// Runs a case-insensitive substring test of the stored type text against four markers, one of
    /// them Russian. The default placeholder matches none of them, so an unscanned profile reports
    /// false.
    /// </summary>
    public bool IsSolidStateSystemDrive =>
        StorageType.Contains("SSD", StringComparison.OrdinalIgnoreCase)
        || StorageType.Contains("NVMe", StringComparison.OrdinalIgnoreCase)
        || StorageType.Contains("твердот", StringComparison.OrdinalIgnoreCase)
        || StorageType.Contains("Solid", StringComparison.OrdinalIgnoreCase);

    public long CleanupCandidateBytes
    {
        get => _cleanupCandidateBytes;
        set => SetProperty(ref _cleanupCandidateBytes, value, nameof(CleanupCandidateBytes));
    }

    public int CleanupCandidateFileCount
    {
        get => _cleanupCandidateFileCount;
        set => SetProperty(ref _cleanupCandidateFileCount, value, nameof(CleanupCandidateFileCount));
    }

    public string CleanupBreakdown
    {
        get => _cleanupBreakdown;
        set => SetProperty(ref _cleanupBreakdown, value, nameof(CleanupBreakdown));
    }

    public int ReadinessScore
    {
        get => _readinessScore;
        set => SetProperty(ref _readinessScore, value, nameof(ReadinessScore));
    }

    public int CpuScore
    {
        get => _cpuScore;
        set => SetProperty(ref _cpuScore, value, nameof(CpuScore));
    }

    public int GpuScore
    {
        get => _gpuScore;
        set => SetProperty(ref _gpuScore, value, nameof(GpuScore));
    }

    public int MemoryScore
    {
        get => _memoryScore;
        set => SetProperty(ref _memoryScore, value, nameof(MemoryScore));
    }

    public string Bottleneck
    {
        // Returns a prompt while the field is null, so assigning null brings the prompt back.
        get => _bottleneck ?? Lang.T("Запустите анализ", "Run the scan");
        set => SetProperty(ref _bottleneck, value, nameof(Bottleneck));
    }

    public string Summary
    {
        // Follows the same rule as Bottleneck: a null field yields the placeholder sentence.
        get => _summary ?? Lang.T("Характеристики будут определены автоматически", "The specifications are detected automatically");
        set => SetProperty(ref _summary, value, nameof(Summary));
    }

    public DateTimeOffset? LastScan
    {
        get => _lastScan;
        set => SetProperty(ref _lastScan, value, nameof(LastScan));
    }

    public string DisplayMode
    {
        get
        {
            // A missing width or height takes precedence over the refresh rate. For example, 1920,
            // 1080 and 144 give "1920 × 1080 · 144 Hz", and a zero rate drops the rate part.
            if (ScreenWidth <= 0 || ScreenHeight <= 0)
                return Lang.T("Не определён", "Not detected");
            if (RefreshRate <= 0)
                return $"{ScreenWidth} × {ScreenHeight}";
            return Lang.T($"{ScreenWidth} × {ScreenHeight} · {RefreshRate} Гц", $"{ScreenWidth} × {ScreenHeight} · {RefreshRate} Hz");
        }
    }

    /// <summary>
    /// Takes over resolution and refresh rate of the chosen display.
    /// </summary>
    public void SelectDisplay(DisplayInfo display)
    {
        // A null display leaves the current screen values untouched.
        if (display == null)
            return;
        // Each setter raises DisplayMode separately, so one call can notify up to three times.
        ScreenWidth = display.Width;
        ScreenHeight = display.Height;
        RefreshRate = display.RefreshRate;
    }

    /// <summary>
    /// The CPU setters raise change for CpuDetails, so bindings to it update when those values
    /// change.
    /// </summary>
    public string CpuDetails
    {
        get
        {
            // When both counts are zero, no scan has run. When only one count is known, the getter
            // falls through to the "topology not detected" wording instead.
            if (CpuCores <= 0 && CpuThreads <= 0)
                return Lang.T("Ожидает анализа", "Awaiting analysis");
            var topology = CpuCores > 0 && CpuThreads > 0
                ? Lang.T($"{CpuCores} ядер / {CpuThreads} потоков", $"{CpuCores} cores / {CpuThreads} threads")
                : Lang.T("Топология не определена", "Topology not detected");
            // The clock is formatted to one decimal. For example, 8 cores, 16 threads and 4.7 give
            // "8 cores / 16 threads · up to 4.7 GHz", while a zero or NaN clock returns the
            // topology alone.
            if (!(CpuMaxClockGhz > 0d))
                return topology;
            return Lang.T($"{topology} · до {CpuMaxClockGhz:0.0} ГГц", $"{topology} · up to {CpuMaxClockGhz:0.0} GHz");
        }
    }

    public string GpuDetails
    {
        get
        {
            if (GpuName == "Не определена")
                return Lang.T("Ожидает анализа", "Awaiting analysis");
            // With 8 GB, two adapters and driver 31.0, the English result is "8 GB VRAM · 2 GPU ·
            // driver 31.0". A single adapter adds no count.
            var vram = GpuVramGb > 0d
                ? Lang.T($"{GpuVramGb:0.#} ГБ VRAM", $"{GpuVramGb:0.#} GB VRAM")
                : Lang.T("VRAM не определена", "VRAM not detected");
            var adapters = GpuAdapterCount > 1 ? $" · {GpuAdapterCount} GPU" : "";
            // The placeholder driver text drops the driver part and returns only VRAM and
            // adapters.
            if (GpuDriverVersion == "не определено")
                return vram + adapters;
            return Lang.T(vram + adapters + " · драйвер " + GpuDriverVersion, vram + adapters + " · driver " + GpuDriverVersion);
        }
    }

    public string RamDetails
    {
        get
        {
            // A RAM size of zero or below means no scan has filled the memory fields.
            if (RamGb <= 0d)
                return Lang.T("Ожидает анализа", "Awaiting analysis");
            var modules = RamModuleCount > 0
                ? Lang.T($"{RamModuleCount} мод.", $"{RamModuleCount} sticks")
                : Lang.T("модули не определены", "modules not detected");
            var speed = RamSpeedMhz > 0
                ? Lang.T($"{RamSpeedMhz} МГц", $"{RamSpeedMhz} MHz")
                : Lang.T("частота не определена", "speed not detected");
            // For example, DDR4, 2 modules and 3200 give "DDR4 · 2 sticks · 3200 MHz" in English.
            // RamType is inserted untranslated.
            return $"{RamType} · {modules} · {speed}";
        }
    }
}
