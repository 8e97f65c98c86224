/*
 * Seven test phases from Idle to Failed, with Idle as the default.
 */
namespace AlveRex.Models;

public enum InternetTestPhase
{
    Idle,
    Preparing,
    Unloaded,
    Download,
    Upload,
    Finished,
    Failed
}
