/*
 * Holds live state for a running internet test: the phase, its label, a completion percent, the
 * latest latency in milliseconds, and download and upload speeds.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed class InternetTestProgress : ObservableObject
{
    private InternetTestPhase _phase;
    /// <summary>
    /// This is the label shown before any phase has been set.
    /// </summary>
    private string _phaseText = "Готов к запуску";
    private double _percent;
    private double _currentMs;
    private double _downloadMbps;
    private double _uploadMbps;

    /// <summary>
    /// Every property writes through SetProperty from ObservableObject rather than assigning the
    /// backing field directly.
    /// </summary>
    public InternetTestPhase Phase { get => _phase; set => SetProperty(ref _phase, value); }
    public string PhaseText { get => _phaseText; set => SetProperty(ref _phaseText, value); }
    public double Percent { get => _percent; set => SetProperty(ref _percent, value); }
    public double CurrentMs { get => _currentMs; set => SetProperty(ref _currentMs, value); }
    public double DownloadMbps { get => _downloadMbps; set => SetProperty(ref _downloadMbps, value); }
    public double UploadMbps { get => _uploadMbps; set => SetProperty(ref _uploadMbps, value); }
}
