/*
 * Declares verdict and failure enums, whose default values are Open and None.
 */
namespace AlveRex.Models;

public enum AccessVerdict
{
    Open,

    Partial,

    Blocked,

    NoNetwork
}

public enum AccessFailure
{
    None,
    Reset,
    Timeout,
    NameNotResolved,
    NoNetwork,
    Unknown
}
