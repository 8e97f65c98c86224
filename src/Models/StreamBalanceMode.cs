/*
 * Three balance modes. GameFirst is zero and thus the default.
 */
namespace AlveRex.Models;

public enum StreamBalanceMode
{
    GameFirst,
    Balanced,
    StreamFirst
}
