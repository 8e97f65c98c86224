namespace AlveRex.Services;

/// <summary>
/// The plan that was active before a switch and the plan switched to. CreatedByAlveRex marks a
/// plan this program made itself, which a restore deletes after switching back.
/// </summary>
public sealed record PowerPlanSnapshot(string PreviousGuid, string AppliedGuid, bool CreatedByAlveRex);
