/*
 * Five keep reasons. Closable is zero and so the default.
 */
namespace AlveRex.Services;

public enum GameFocusKeepReason
{
    Closable,
    Excluded,
    System,
    Vpn,
    Game
}
