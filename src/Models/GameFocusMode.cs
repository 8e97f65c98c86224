/*
 * Four focus modes. Off is zero and therefore the default value.
 */
namespace AlveRex.Models;

public enum GameFocusMode
{
    Off,

    Balanced,

    Max,

    Extreme
}
