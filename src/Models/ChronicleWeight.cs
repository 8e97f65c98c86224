/*
 * Three weights. Direct is zero, so an unset weight reads Direct.
 */
namespace AlveRex.Models;

public enum ChronicleWeight
{
    Direct,
    Likely,
    Possible
}
