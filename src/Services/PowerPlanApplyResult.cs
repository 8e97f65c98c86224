namespace AlveRex.Services;

/// <summary>
/// Outcome of a gaming plan switch. Snapshot is the restore target; it is only worth keeping when
/// ChangedSystem is set.
/// </summary>
public sealed record PowerPlanApplyResult(bool Success, bool ChangedSystem, string Message, PowerPlanSnapshot Snapshot);
