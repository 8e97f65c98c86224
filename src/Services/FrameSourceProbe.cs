namespace AlveRex.Services;

/// <summary>
/// Whether the frame source can capture now: Name is the capture tool and its version, Message
/// says what stands in the way when it is not Ready.
/// </summary>
public sealed record FrameSourceProbe(FrameSourceStatus Status, string Name, string Message)
{
    public bool Ready => Status == FrameSourceStatus.Ready;
}
