/*
 * Seven prompt scenarios. Unknown is zero, so it is the default.
 */
namespace AlveRex.Models;

public enum PromptScenario
{
    Unknown,
    Game,
    Stream,
    Network,
    Cleanup,
    Proof,
    Restore
}
