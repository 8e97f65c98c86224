/*
 * Four stream stages, Game through Transmit, with Game as the default.
 */
namespace AlveRex.Models;

public enum StreamStage
{
    Game,
    Render,
    Encode,
    Transmit
}
