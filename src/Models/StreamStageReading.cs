using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Models;

/// <summary>One stage of the broadcast pipeline as shown in its row: the share of frames it lost, and its bar.</summary>
public sealed record StreamStageReading(StreamStage Stage, bool Measured, double LossPercent, string ValueText, string Note)
{
    // A measured stage without losses still draws this much of its bar, so its track is visible.
    private const double MinimumBarWidth = 4;

    public string Name => Stage switch
    {
        StreamStage.Game => Lang.T("Игра", "Game"),
        StreamStage.Render => Lang.T("Сцена", "Scene"),
        StreamStage.Encode => Lang.T("Кодировщик", "Encoder"),
        _ => Lang.T("Канал", "Channel"),
    };

    /// <summary>Over the stage's own threshold; losing exactly the threshold is still allowed.</summary>
    public bool Alarming => Measured && LossPercent > StreamPipelineRules.Threshold(Stage);

    /// <summary>Grows with the loss and fills the track at <see cref="StreamPipelineRules.FullBarPercent"/>.</summary>
    public double BarWidth => Measured
        ? Math.Max(MinimumBarWidth, Math.Min(LossPercent / StreamPipelineRules.FullBarPercent, 1) * StreamPipelineRules.BarTrackWidth)
        : 0;

    public string AccentHex => !Measured ? "#8B96B4" : Alarming ? "#FF6685" : "#35E6AE";
}
