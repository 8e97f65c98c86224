/*
 * Four frame cap kinds. None is zero and the default.
 */
namespace AlveRex.Services;

public enum FrameCapKind
{
    None,
    Refresh,
    GameLimit,
    VSync
}
