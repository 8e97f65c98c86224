/*
 * Immutable restore outcome, with elevation need, message, and counts of restored and failed
 * items.
 */
namespace AlveRex.Services;

public sealed record InitialStateRestoreResult(
    bool Success,
    bool RequiresElevation,
    string Message,
    int RestoredItems,
    int FailedItems);
