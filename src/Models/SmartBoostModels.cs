/*
 * Data models for a per-PC boost plan, the results of applying it, each action's measured history,
 * and the tool's own resource overhead. A BoostPlanItem joins an action with its eligibility check
 * and proof history; BoostPlan filters those items into included, skipped and per-scope views and
 * builds headline text from the counts. Apply and verify steps report through BoostApplyOutcome
 * and BoostVerifyResult, and per-action BoostActionResult values roll up into a BoostRunSummary.
 * BoostKnowledge turns good, bad and neutral tallies into a block decision and a proof status.
 * Every user-facing string goes through Core.Lang.T with the Russian text first and the English
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveRex.Models;

/// <summary>
/// One candidate action in a plan. Its descriptive text is read straight from Action, and its
/// category, risk, scope, verification and status labels are formatted by BoostText.
/// </summary>
public sealed class BoostPlanItem
{
    public required BoostAction Action { get; init; }
    public required BoostEligibility Eligibility { get; init; }
    public BoostProofStatus Status { get; init; }
    public int MeasuredRuns { get; init; }
    public int GoodRuns { get; init; }
    public int BadRuns { get; init; }
    public bool BlockedByHistory { get; init; }
    public bool Source2Cautious { get; init; }
    public bool Retrying { get; init; }
    public string Id => Action.Id;
    public string Title => Action.Title;
    public string Description => Action.Description;
    public string Conditions => Action.Conditions;
    public string Contraindications => Action.Contraindications;
    public string ExpectedEffect => Action.ExpectedEffect;
    public string RollbackText => Action.RollbackText;
    public string CategoryText => BoostText.Category(Action.Category);
    public string RiskText => BoostText.Risk(Action.Risk);
    public string ScopeText => BoostText.Scope(Action.Scope);
    public string VerificationText => BoostText.Verification(Action.Verification);
    public string StatusText => BoostText.Status(Status);
    public string StatusAccentHex => BoostText.StatusAccent(Status);
    /// <summary>
    /// A history block overrides eligibility, so an eligible action that is BlockedByHistory is
    /// still left out of the plan.
    /// </summary>
    public bool Included => Eligibility.Eligible && !BlockedByHistory;
    public string RestartText => Action.RequiresRestart
        ? Core.Lang.T("нужен перезапуск Windows", "needs a Windows restart")
        : Core.Lang.T("перезапуск не нужен", "no restart needed");
    public string HistoryText => MeasuredRuns == 0
        ? Core.Lang.T("замеров нет", "no runs")
        : Core.Lang.T($"замеров {MeasuredRuns} · лучше {GoodRuns} · хуже {BadRuns}",
                      $"{MeasuredRuns} runs · {GoodRuns} better · {BadRuns} worse");
    /// <summary>
    /// Retrying is checked first, so the retry message wins even when the item is also blocked.
    /// Otherwise an unblocked item shows its eligibility reason, and a blocked one shows the Source
    /// 2 wording only when Source2Cautious is set.
    /// </summary>
    public string ReasonText => Retrying
        ? Core.Lang.T("Повторная проверка: действие возвращено в план одно, чтобы Proof Engine измерил именно его.",
                      "Second look: the action is back in the plan on its own, so Proof Engine measures it and nothing else.")
        : !BlockedByHistory
            ? Eligibility.Reason
            : !Source2Cautious
                ? Core.Lang.T("Исключено: на этом ПК действие дважды ухудшило результат.",
                              "Excluded: this action made things worse twice on this PC.")
                : Core.Lang.T("Source 2: исключено после подтверждённого ухудшения; следующий автоплан будет щадящим.",
                              "Source 2: excluded after a confirmed regression; the next automatic plan stays conservative.");
    public string MetaText => $"{CategoryText} · {ScopeText} · {RiskText} · {VerificationText}";
}

public sealed class BoostPlan
{
    /// <summary>
    /// Defaults to an empty list, so every derived view and count is empty or zero when no items
    /// are set.
    /// </summary>
    public IReadOnlyList<BoostPlanItem> Items { get; init; } = [];
    /// <summary>
    /// Each read filters Items again and allocates a new array. Included and Skipped split Items
    /// into two sets with no overlap.
    /// </summary>
    public IReadOnlyList<BoostPlanItem> Included =>
        Items.Where(item => item.Included).ToArray();

    public IReadOnlyList<BoostPlanItem> Skipped =>
        Items.Where(item => !item.Included).ToArray();

    /// <summary>
    /// Advice, SessionActions and PersistentActions are all subsets of Included, chosen by the
    /// action's scope.
    /// </summary>
    public IReadOnlyList<BoostPlanItem> Advice =>
        Items.Where(item => item.Included && item.Action.Scope == BoostScope.Advice).ToArray();

    public IReadOnlyList<BoostPlanItem> SessionActions =>
        Items.Where(item => item.Included && item.Action.Scope == BoostScope.Session).ToArray();

    public IReadOnlyList<BoostPlanItem> PersistentActions =>
        Items.Where(item => item.Included && item.Action.Scope == BoostScope.Persistent).ToArray();

    /// <summary>
    /// Headroom findings are recognised only by an ordinal, case-sensitive Id prefix, not by scope.
    /// </summary>
    public IReadOnlyList<BoostPlanItem> HeadroomFindings =>
        Items.Where(item => item.Included && item.Id.StartsWith("boost.headroom.", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Advice items are not counted. With 3 included items, one of them advice, this gives 2; a
    /// plan holding only advice gives 0, and HeadlineText then reports no safe changes.
    /// </summary>
    public int IncludedCount => Included.Count(item => item.Action.Scope != BoostScope.Advice);
    /// <summary>
    /// Unlike IncludedCount, this counts skipped items of every scope, advice included.
    /// </summary>
    public int SkippedCount => Skipped.Count;
    /// <summary>
    /// Counts proven items across all included scopes, advice included, so it can be larger than
    /// IncludedCount.
    /// </summary>
    public int ProvenCount => Included.Count(item => item.Status == BoostProofStatus.ProvenGood);
    public BottleneckReport Bottleneck { get; init; } = BottleneckReport.Unknown;

    /// <summary>
    /// Set when the object is constructed unless an initializer supplies a value.
    /// </summary>
    public DateTimeOffset BuiltUtc { get; init; } = DateTimeOffset.UtcNow;
    public string GameName { get; init; } = "";
    public string HardwareSignature { get; init; } = "";
    public string HeadlineText => IncludedCount == 0
        ? Core.Lang.T("Smart Core не нашёл безопасных изменений для этого ПК",
                      "Smart Core found no safe changes for this PC")
        : Core.Lang.T($"Smart Core подобрал {IncludedCount} изменений для этого ПК",
                      $"Smart Core selected {IncludedCount} changes for this PC");
    public string SkippedText => SkippedCount == 0
        ? Core.Lang.T("Все проверенные действия подошли", "Every checked action fits")
        : Core.Lang.T($"{SkippedCount} изменений не применены как неподходящие",
                      $"{SkippedCount} changes were not applied as unsuitable");
    public string ProvenText => ProvenCount == 0
        ? Core.Lang.T("Ни одно ещё не проверено Proof Engine", "None of them is Proof Engine verified yet")
        : Core.Lang.T($"{ProvenCount} ранее проверены Proof Engine и подтверждены",
                      $"{ProvenCount} were previously verified by Proof Engine");

    /// <summary>
    /// One shared instance with default values.
    /// </summary>
    public static BoostPlan Empty { get; } = new();
}

/// <summary>
/// Nothing builds an outcome with ChangedSystem set to false and a new, empty JsonObject as the
/// snapshot.
/// </summary>
public sealed record BoostApplyOutcome(bool ChangedSystem, string Message, JsonObject Snapshot)
{
    public static BoostApplyOutcome Nothing(string message) => new(false, message, new JsonObject());
}

public sealed record BoostVerifyResult(bool Verified, string Message)
{
    public static BoostVerifyResult Ok(string message = "") => new(true, message);
    public static BoostVerifyResult Fail(string message) => new(false, message);
}

public sealed class BoostActionResult
{
    public required string ActionId { get; init; }
    public required string Title { get; init; }
    public bool Applied { get; init; }
    public bool RolledBack { get; init; }
    public bool Skipped { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Flags are checked in a fixed order: RolledBack, then Applied, then Skipped. A result with
    /// none of the three set reads as failed.
    /// </summary>
    public string StateText => RolledBack ? Core.Lang.T("откачено", "rolled back")
        : Applied ? Core.Lang.T("применено", "applied")
        : Skipped ? Core.Lang.T("пропущено", "skipped")
        : Core.Lang.T("не удалось", "failed");
}

public sealed class BoostRunSummary
{
    public IReadOnlyList<BoostActionResult> Results { get; init; } = [];
    /// <summary>
    /// An applied action that was later rolled back counts only under RolledBack. Failed counts
    /// results with none of the three flags set.
    /// </summary>
    public int Applied => Results.Count(item => item.Applied && !item.RolledBack);
    public int RolledBack => Results.Count(item => item.RolledBack);
    public int Failed => Results.Count(item => !item.Applied && !item.Skipped && !item.RolledBack);
    public int Skipped => Results.Count(item => item.Skipped);
    /// <summary>
    /// Failed is not part of this text, even though the summary computes it.
    /// </summary>
    public string SummaryText => Core.Lang.T($"Применено {Applied} · пропущено {Skipped} · откачено {RolledBack}",
                                             $"{Applied} applied · {Skipped} skipped · {RolledBack} rolled back");
}

/// <summary>
/// One completed measurement of an action. Its properties have public setters. Each metric has a
/// nullable before and after value, so either side can be missing; the background process counts
/// are plain ints and default to 0.
/// </summary>
public sealed class BoostHistoryRecord
{
    public string ActionId { get; set; } = "";
    public BottleneckKind Bottleneck { get; set; }
    public string GameKey { get; set; } = "";
    public string GameName { get; set; } = "";
    public string HardwareSignature { get; set; } = "";
    public DateTimeOffset CompletedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string AppVersion { get; set; } = "";
    public string GpuDriver { get; set; } = "";
    public ProofVerdict Verdict { get; set; }
    public bool RolledBack { get; set; }
    public double? BeforeAverageFps { get; set; }
    public double? AfterAverageFps { get; set; }
    public double? BeforeOnePercentLow { get; set; }
    public double? AfterOnePercentLow { get; set; }
    public double? BeforePointOnePercentLow { get; set; }
    public double? AfterPointOnePercentLow { get; set; }
    public double? BeforeFrametimeMs { get; set; }
    public double? AfterFrametimeMs { get; set; }
    public double? BeforeFrametimeVariance { get; set; }
    public double? AfterFrametimeVariance { get; set; }
    public double? BeforeSpikesPerMinute { get; set; }
    public double? AfterSpikesPerMinute { get; set; }
    public double? BeforeCpuLoad { get; set; }
    public double? AfterCpuLoad { get; set; }
    public double? BeforeGpuLoad { get; set; }
    public double? AfterGpuLoad { get; set; }
    public double? BeforeRamGb { get; set; }
    public double? AfterRamGb { get; set; }
    public double? BeforeVramMb { get; set; }
    public double? AfterVramMb { get; set; }
    public double? BeforePingMs { get; set; }
    public double? AfterPingMs { get; set; }
    public int BeforeBackgroundProcesses { get; set; }
    public int AfterBackgroundProcesses { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Tallied verdicts for one action on this PC, which BoostPlanItem fields such as GoodRuns and
/// BlockedByHistory can be filled from.
/// </summary>
public sealed class BoostKnowledge
{
    public string ActionId { get; init; } = "";
    public int Good { get; init; }
    public int Bad { get; init; }
    public int Neutral { get; init; }
    public int Total => Good + Bad + Neutral;
    /// <summary>
    /// A bad run outweighs a good one: 3 good and 1 bad give 6 − 3 = 3.
    /// </summary>
    public int Priority => Good * 2 - Bad * 3;
    public DateTimeOffset? LastGoodUtc { get; init; }
    public DateTimeOffset? LastBadUtc { get; init; }
    /// <summary>
    /// True when there was a good run after the last bad one, or a good run and no bad run at all.
    /// </summary>
    public bool ImprovedSinceRegression =>
        LastGoodUtc.HasValue && (!LastBadUtc.HasValue || LastGoodUtc.Value > LastBadUtc.Value);
    public string LastBadAppVersion { get; init; } = "";
    public string LastBadDriver { get; init; } = "";

    /// <summary>
    /// Two or more bad runs block the action unless a good run came after the latest bad one. For
    /// example, Bad = 2 with LastGoodUtc later than LastBadUtc is not blocked.
    /// </summary>
    public bool Blocked => Bad >= 2 && !ImprovedSinceRegression;

    /// <summary>
    /// Conditions are checked in order: blocked gives ProvenBad, then Good ≥ 2 with no bad runs
    /// gives ProvenGood, then no runs gives Unknown, then neutral-only runs give Neutral, and
    /// anything else is Testing. For example, Good = 3 and Bad = 1 gives Testing, and Neutral = 2
    /// alone gives Neutral.
    /// </summary>
    public BoostProofStatus Status => Blocked
        ? BoostProofStatus.ProvenBad
        : Good >= 2 && Bad == 0
            ? BoostProofStatus.ProvenGood
            : Total == 0
                ? BoostProofStatus.Unknown
                : Good <= 0 && Bad <= 0
                    ? BoostProofStatus.Neutral
                    : BoostProofStatus.Testing;

    /// <summary>
    /// All counts are zero and there are no timestamps, so Status is Unknown and Blocked is false.
    /// </summary>
    public static BoostKnowledge None(string actionId) => new() { ActionId = actionId };
}

public sealed class BoostOverheadSample
{
    public double CpuPercent { get; init; }
    public double WorkingSetMb { get; init; }
    public double PrivateMemoryMb { get; init; }
    public int ThreadCount { get; init; }
    public bool MonitoringActive { get; init; }
    public DateTimeOffset MeasuredUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// CPU is shown to two decimals and the working set in whole MB. PrivateMemoryMb and
    /// MonitoringActive are left out of the text.
    /// </summary>
    public string Text => Core.Lang.T($"CPU {CpuPercent:0.00}% · память {WorkingSetMb:0} МБ · потоков {ThreadCount}",
                                       $"CPU {CpuPercent:0.00}% · memory {WorkingSetMb:0} MB · {ThreadCount} threads");
    /// <summary>
    /// A shared sample with zero readings; its MeasuredUtc is set once, when the instance is
    /// created.
    /// </summary>
    public static BoostOverheadSample Empty { get; } = new();
}
