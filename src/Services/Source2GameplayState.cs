/*
 * Six gameplay states. Unknown is zero and the default value.
 */
namespace AlveRex.Services;

public enum Source2GameplayState
{
    Unknown,
    Menu,
    Lobby,
    Loading,
    Warmup,
    InMatch
}
