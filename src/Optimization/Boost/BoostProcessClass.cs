/*
 * Six process classes. Protected is zero, so an unset class reads Protected.
 */
namespace AlveRex.Optimization.Boost;

public enum BoostProcessClass
{
    Protected,
    GameRelated,
    UserWhitelist,
    SafeBackground,
    BrowserHelper,
    Unknown
}
