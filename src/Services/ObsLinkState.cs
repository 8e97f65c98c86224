/*
 * Five link states. NotInstalled is zero and the default value.
 */
namespace AlveRex.Services;

public enum ObsLinkState
{
    NotInstalled,
    ServerOff,
    NeedsPassword,
    Unreachable,
    Connected
}
