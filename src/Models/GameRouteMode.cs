/*
 * Four route modes. Auto is zero, so unset values mean Auto.
 */
namespace AlveRex.Models;

public enum GameRouteMode
{
    Auto,
    Direct,
    RelayTest,
    Relay
}
