/*
 * Immutable outcome of one Verified Profile experiment: its runs, verdict, summary, and restore
 * and save flags.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record VerifiedProfileEvidence(
    string ExperimentId,
    string ActionId,
    string SceneRecipe,
    DateTimeOffset CreatedUtc,
    VerifiedProfilePreflight Identity,
    IReadOnlyList<ProofRun> Runs,
    ProofVerdict Verdict,
    string Summary,
    bool Restored,
    bool Saved);
