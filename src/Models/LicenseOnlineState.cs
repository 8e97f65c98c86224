/*
 * Three online licence states. Active is zero, so the default reads Active.
 */
namespace AlveRex.Models;

public enum LicenseOnlineState
{
    Active,
    Invalid,
    Unavailable
}
