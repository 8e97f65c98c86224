/*
 * Immutable records for startup entries and background processes, each flagged as a heavy
 * candidate or a known overlay.
 */
namespace AlveRex.Models;

public sealed record StartupItem(
    string Name,
    string Command,
    string Source,
    bool IsHeavyCandidate);

public sealed record BackgroundProcessItem(
    string Name,
    double MemoryMb,
    int ProcessId,
    bool IsKnownOverlay);
