/*
 * Four lobby-wait results. Lobby is zero and thus the default.
 */
namespace AlveRex.Models;

public enum LobbyWait
{
    Lobby,
    GameClosed,
    TimedOut,
    PhaseUnknown
}
