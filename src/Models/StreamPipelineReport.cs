using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// The verdict on the broadcast pipeline: the stage named as the cause (null when none is), what
/// to do about it, where the readings came from, and every stage's reading.
/// </summary>
public sealed record StreamPipelineReport(
    bool Available,
    StreamPipelineSource Source,
    StreamStage? Weakest,
    string Headline,
    string Detail,
    string Fix,
    string SourceText,
    IReadOnlyList<StreamStageReading> Stages)
{
    /// <summary>An extra line under the report, such as how to link OBS.</summary>
    public string Hint { get; init; } = "";

    public bool HasFix => !string.IsNullOrWhiteSpace(Fix);

    public static StreamPipelineReport Unknown => new(false, StreamPipelineSource.None, null,
        Lang.T("Эфир пока не разобран", "The broadcast has not been analysed yet"), "", "", "", []);
}
