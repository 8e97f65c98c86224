/*
 * Four prompt control ids. StreamBalance is zero and the default.
 */
namespace AlveRex.Models;

public enum PromptControlId
{
    StreamBalance,
    HoldBackground,
    VoicePriority,
    LiveAdaptive
}
