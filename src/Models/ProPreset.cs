/*
 * Five presets from Base to Network, with Base as the default value.
 */
namespace AlveRex.Models;

public enum ProPreset
{
    Base,
    Optimal,
    Maximum,
    Extreme,
    Network
}
