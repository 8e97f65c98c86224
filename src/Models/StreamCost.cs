/*
 * Three stream costs. Heavy is zero and the default value.
 */
namespace AlveRex.Models;

public enum StreamCost
{
    Heavy,
    Noticeable,
    Note
}
