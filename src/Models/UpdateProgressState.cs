/*
 * Holds the observable progress of an update download for the UI: percent, bytes received and
 * total, status text, the downloading and ready flags, and the path of the downloaded file.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed class UpdateProgressState : ObservableObject
{
    private double _percent;
    private long _receivedBytes;
    private long _totalBytes;
    private string? _statusText;
    private bool _isDownloading;
    private bool _isReady;
    private string _downloadedFile = "";

    public double Percent { get => _percent; set => SetProperty(ref _percent, value); }
    /// <summary>
    /// SizeText is computed, so both byte setters raise its change notice, and only when
    /// SetProperty reports that the value changed.
    /// </summary>
    public long ReceivedBytes { get => _receivedBytes; set { if (SetProperty(ref _receivedBytes, value)) OnPropertyChanged(nameof(SizeText)); } }
    public long TotalBytes { get => _totalBytes; set { if (SetProperty(ref _totalBytes, value)) OnPropertyChanged(nameof(SizeText)); } }
    /// <summary>
    /// Until a status is set, the field is null and the localized "Preparing" text is shown.
    /// </summary>
    public string StatusText { get => _statusText ?? Lang.T("Подготовка", "Preparing"); set => SetProperty(ref _statusText, value); }
    public bool IsDownloading { get => _isDownloading; set => SetProperty(ref _isDownloading, value); }
    public bool IsReady { get => _isReady; set => SetProperty(ref _isReady, value); }
    public string DownloadedFile { get => _downloadedFile; set => SetProperty(ref _downloadedFile, value); }

    /// <summary>
    /// A total of 0 means the size is not known, so only the received amount is shown.
    /// </summary>
    public string SizeText => TotalBytes > 0 ? $"{FormatBytes(ReceivedBytes)} / {FormatBytes(TotalBytes)}" : FormatBytes(ReceivedBytes);

    /// <summary>
    /// Values of 1 MiB and above are shown in MB with one decimal, for example 1,572,864 bytes
    /// gives 1.5 MB. Smaller values are shown in whole KB, for example 512,000 bytes gives 500 KB.
    /// </summary>
    private static string FormatBytes(long value)
        => value >= 1024 * 1024
            ? Lang.T($"{value / 1024d / 1024d:0.0} МБ", $"{value / 1024d / 1024d:0.0} MB")
            : Lang.T($"{value / 1024d:0} КБ", $"{value / 1024d:0} KB");
}
