/*
 * Two input kinds, Keyboard and Mouse, with Keyboard as the default.
 */
namespace AlveRex.Models;

public enum MicroMacroInputKind
{
    Keyboard,
    Mouse
}
