using System.IO;
using System.Text.RegularExpressions;
using AlveRex.Core;
using Microsoft.Win32;

using Registry = Microsoft.Win32.Registry;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace AlveRex.Services;

public enum DeepCleanKind { Folder, File, Leftover, Program }

/// <summary>
/// Найденный элемент глубокой очистки.
/// </summary>
public sealed class DeepCleanItem : ObservableObject
{
    private bool _selected;

    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string Location { get; init; } = "";
    public long Bytes { get; init; }
    public DateTimeOffset LastUsedUtc { get; init; }
    public DeepCleanKind Kind { get; init; }
    /// <summary>Группа для сводки.</summary>
    public string Group { get; init; } = "";
    /// <summary>Короткое пояснение к элементу.</summary>
    public string Note { get; init; } = "";
    /// <summary>Команда стандартного удаления программы.</summary>
    public string UninstallCommand { get; init; } = "";

    public bool Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// A zero or negative size shows a dash instead of "0 B".
    /// </summary>
    public string SizeText => Bytes <= 0 ? "—" : DeepCleanService.FormatBytes(Bytes);

    /// <summary>Возраст в виде «3 г. назад»; если дата не известна — «дата неизвестна».</summary>
    public string AgeText
    {
        get
        {
            // Dates within one year of MinValue mean the date was never set, e.g. a default
            // LastUsedUtc.
            if (LastUsedUtc <= DateTimeOffset.MinValue.AddYears(1)) return Lang.T("дата неизвестна", "date unknown");

            var days = (int)(DateTimeOffset.UtcNow - LastUsedUtc).TotalDays;
            // A future timestamp, for example from clock skew, is shown as 0 days.
            if (days < 0) days = 0;

            // Years are whole 365-day blocks: 800 days gives "2 yr ago"; 400 days gives "over a
            // year ago".
            if (days >= 365 * 2) return Lang.T($"{days / 365} г. назад", $"{days / 365} yr ago");
            if (days >= 365) return Lang.T("больше года назад", "over a year ago");
            // From 60 days, months are 30-day blocks, so 75 days gives "2 mo ago"; below 60 the
            // age is shown in days.
            if (days >= 60) return Lang.T($"{days / 30} мес. назад", $"{days / 30} mo ago");
            return Lang.T($"{days} дн. назад", $"{days} d ago");
        }
    }

    public string KindText => Kind switch
    {
        DeepCleanKind.Leftover => Lang.T("папка", "folder"),
        DeepCleanKind.Program => Lang.T("программа", "program"),
        _ => Lang.T("файл", "file")
    };

    /// <summary>
    /// A program can only be uninstalled through its own uninstall command and is never deleted as
    /// files.
    /// </summary>
    public bool CanUninstall => Kind == DeepCleanKind.Program && !string.IsNullOrWhiteSpace(UninstallCommand);
    public bool CanDelete => Kind != DeepCleanKind.Program;
}

/// <summary>
/// Параметры поиска: пороги возраста и размера и виды элементов, которые включаются в результат.
/// </summary>
public sealed record DeepCleanScanOptions(
    int MinimumAgeDays = 180,
    long MinimumBytes = 20L * 1024 * 1024,
    long MinimumLeftoverBytes = 5L * 1024 * 1024,
    bool IncludeFiles = true,
    bool IncludeLeftovers = true,
    bool IncludePrograms = true);

public sealed class DeepCleanReport
{
    public string Drive { get; set; } = "";
    public long DriveFreeBytes { get; set; }
    public long DriveTotalBytes { get; set; }
    public long TotalBytes { get; set; }
    public int InspectedFiles { get; set; }
    public bool Completed { get; set; }
    public string Error { get; set; } = "";
    public IReadOnlyList<DeepCleanItem> Items { get; set; } = [];
    /// <summary>Работает ли учёт времени последнего доступа к файлам.</summary>
    public bool LastAccessLive { get; set; }
    public string LastAccessNote { get; set; } = "";
}

public sealed class DeepCleanRemoveResult
{
    public int Removed { get; set; }
    public int Failed { get; set; }
    public long FreedBytes { get; set; }
    public long PlannedBytes { get; set; }
    public string Message { get; set; } = "";
    public IReadOnlyList<string> Problems { get; set; } = [];
}
