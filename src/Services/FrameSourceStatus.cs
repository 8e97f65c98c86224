/*
 * Four source statuses. Ready is zero, so an unset status reads Ready.
 */
namespace AlveRex.Services;

public enum FrameSourceStatus
{
    Ready,
    NotInstalled,
    Tampered,
    NeedsElevation
}
