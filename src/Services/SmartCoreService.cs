using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Services;

/// <summary>
/// Smart Core: builds the Boost plan for this PC from the scan (BoostRegistry evaluated against a
/// BoostContext, with what Proof Engine taught about each action), runs its runners through the
/// Stability Guard journal (the session layer, the persistent layer, single trials for the
/// automatic proof cycle), adapts the background live during a session through
/// LiveAdaptiveController, and puts back what a crash left at the next start.
/// </summary>
public sealed class SmartCoreService
{
    /// <summary>
    /// Persistent actions all share this fixed session id, so their journal entries are kept apart
    /// from any "session-" or "trial-" id and outlive a session stop.
    /// </summary>
    private const string PersistentSessionId = "persistent";
    private readonly LogService _log;
    private readonly StabilityGuardService _guard;
    private readonly BoostLearningService _learning;
    private readonly RegistryService _registry;
    private readonly PowerPlanService _powerPlan;
    private readonly AdminService _admin;
    private readonly StutterHunterService _hunter;
    /// <summary>
    /// Two separate instances of the same runner type, so the stutter culprit and the network
    /// culprit each keep their own target and can be reset independently.
    /// </summary>
    private readonly StutterRescueRunner _rescue = new(), _shape = new();
    private readonly MemoryPressureTrimRunner _trim = new();
    private readonly Dictionary<string, IBoostRunner> _runners;
    private BoostContext? _context;
    private BoostPlan? _plan;

    public SmartCoreService(LogService log, StabilityGuardService guard, BoostLearningService learning, RegistryService registry,
        PowerPlanService powerPlan, AdminService admin, StutterHunterService hunter)
    {
        (_log, _guard, _learning, _registry, _powerPlan, _admin, _hunter) = (log, guard, learning, registry, powerPlan, admin, hunter);
        // The network guard's culprit is held the same way as a stutter culprit (EcoQoS and
        // BelowNormal), under its own journal id.
        _runners = new(StringComparer.OrdinalIgnoreCase)
        {
            [BoostIds.StutterRescue] = _rescue,
            [BoostIds.NetworkGuardShape] = _shape,
            [BoostIds.MemoryPressureTrim] = _trim,
            [BoostIds.ForegroundQuantum] = new ForegroundQuantumRunner(),
            [BoostIds.MaintenanceHold] = new MaintenanceHoldRunner(),
            [BoostIds.PowerSessionPlan] = new AdaptivePowerRunner(),
            [BoostIds.ExtremeDefenderExclusion] = new ExtremeDefenderExclusionRunner(),
            [BoostIds.ExtremeUpdateHold] = new ExtremeUpdateHoldRunner(),
            [BoostIds.ExtremeServiceHold] = new ExtremeServiceHoldRunner(),
            [VoicePriorityRunner.Id] = new VoicePriorityRunner()
        };
    }

    public LiveAdaptiveController LiveAdaptive { get; } = new();
    public LivePcSample? LiveSample { get; private set; }
    /// <summary>
    /// Set from outside and only read at the next BuildContext, so a new value affects only the
    /// next plan.
    /// </summary>
    public double LastBufferbloatMs { get; set; }
    public RoutePathScan? LastRoutePath { get; set; }

    /// <summary>The actions the latest verdict was about; the anonymous telemetry names them.</summary>
    public IReadOnlyList<string> LastEvaluatedActions { get; private set; } = [];

    public bool SessionActive { get; private set; }
    /// <summary>
    /// Empty means no session; StopSessionAsync uses that as its "nothing to undo" test.
    /// </summary>
    public string ActiveSessionId { get; private set; } = "";

    /// <summary>Persistent journal entries this process may restore (its own, or a dead owner's).</summary>
    public IEnumerable<BoostSnapshot> PersistentSnapshots => _guard.Pending
        .Where(entry => entry.Scope.Equals(nameof(BoostScope.Persistent), StringComparison.OrdinalIgnoreCase) && _guard.CanRestoreSnapshot(entry));

    /// <summary>
    /// Everything the recipes decide on, read once. The bottleneck comes from the latest usable
    /// Proof run when there is one, otherwise from the specs; probes that only exist on Windows
    /// (CPU topology, power status, process classes, elevation) read as absent elsewhere.
    /// </summary>
    public BoostContext BuildContext(HardwareProfile hardware, AppSettings settings, SystemMetricsSnapshot metrics, GameProcessCandidate? game,
        bool streamActive, ProofRun? latest, StorageInsight? storage, bool extremeArmed, bool frameThreadSaturated, bool proUnlocked)
    {
        storage ??= new StorageInsight();
        var windows = OperatingSystem.IsWindows();
        // An unusable or missing Proof run leaves the GPU load and VRAM fields null rather than
        // carrying stale numbers.
        var run = latest?.Usable == true ? latest.Metrics : null;
        var headroom = HeadroomProbe.Current;
        var pagefile = PagefileProbe.Read();
        // A route scan counts only if it finished and found hops; otherwise the local segment is
        // treated as unmeasured.
        var route = LastRoutePath is { Completed: true, HasHops: true } scan ? scan : null;
        return new BoostContext
        {
            Hardware = hardware,
            Settings = settings,
            Metrics = metrics,
            Game = game,
            StreamActive = streamActive,
            ExtremeArmed = extremeArmed,
            ProUnlocked = proUnlocked,
            IsAdministrator = windows && _admin.IsAdministrator,
            IsLaptop = hardware.HasBattery,
            OnBattery = windows && hardware.HasBattery && GetSystemPowerStatus(out var power) && power.AcLineStatus == 0,
            PhysicalCores = hardware.CpuCores,
            LogicalCores = hardware.CpuThreads,
            HybridCpu = windows && CpuTopologyProbe.ReadPhysicalCores().Select(core => core.EfficiencyClass).Distinct().Count() > 1,
            CacheLayout = windows ? CpuTopologyProbe.ReadLayout() : CpuCacheLayout.Unknown,
            RamTotalGb = metrics.TotalRamGb > 0 ? metrics.TotalRamGb : hardware.RamGb,
            RamUsedGb = metrics.UsedRamGb,
            PagefileAutomatic = pagefile.Unmanaged,
            PagefileSizeGb = pagefile.SizeMb,
            GpuLoadPercent = run?.GpuLoadPercent,
            VramUsedMb = run?.VramUsedMb,
            VramTotalMb = run?.VramTotalMb ?? (hardware.GpuVramGb > 0 ? hardware.GpuVramGb * 1024 : null),
            PingMs = metrics.PingMs,
            JitterMs = metrics.JitterMs,
            PacketLossPercent = metrics.PingMs is null ? null : metrics.PacketLossPercent,
            LocalSegmentMeasured = route is not null,
            LocalNetworkClean = route is null || route.FirstProblemHop <= 0 || route.ProblemZone != RouteZone.Home,
            FirstProblemHop = route?.FirstProblemHop ?? 0,
            ProblemZoneText = route?.ProblemZone switch
            {
                RouteZone.Home => Lang.T("домашняя сеть", "home network"),
                RouteZone.Provider => Lang.T("провайдер", "provider"),
                RouteZone.External => Lang.T("за провайдером", "beyond the provider"),
                _ => ""
            },
            BufferbloatMs = LastBufferbloatMs,
            WirelessLink = NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && adapter.GetIPProperties().GatewayAddresses.Count > 0),
            BackgroundProcessCount = metrics.BackgroundProcessCount,
            LimitableBackground = windows ? SafeBackground(game?.ExecutablePath ?? "", settings.StutterRescueWhitelist) : [],
            Storage = storage,
            Headroom = headroom,
            Bottleneck = BottleneckAnalyzer.Analyze(hardware, metrics, latest, storage, streamActive, headroom, frameThreadSaturated)
        };
    }

    /// <summary>
    /// Every recipe evaluated against the context. An action that regressed twice on this PC for
    /// this game stays out unless the GPU driver or the program changed since; then it comes back
    /// alone (one retry at a time) to be measured again.
    /// </summary>
    public BoostPlan BuildPlan(BoostContext context)
    {
        var signature = HardwareSignature(context.Hardware);
        var gameKey = GameKey(context.Game);
        // Only these two game ids get the cautious flag, and only for actions their history
        // blocked.
        var source2 = context.Game?.GameId is "cs2" or "dota2";
        var retrying = false;
        var items = new List<BoostPlanItem>();
        foreach (var action in BoostRegistry.Build())
        {
            var eligibility = action.Evaluate(context);
            var knowledge = _learning.Knowledge(action.Id, signature, gameKey);
            // At most one blocked action is retried per plan: the first eligible one whose last
            // regression was under another GPU driver or another program version. Every other
            // blocked action stays out.
            var retry = knowledge.Blocked && !retrying && eligibility.Eligible
                && (knowledge.LastBadDriver != context.Hardware.GpuDriverVersion || knowledge.LastBadAppVersion != AppBrand.Version);
            retrying |= retry;
            items.Add(new BoostPlanItem
            {
                Action = action,
                Eligibility = eligibility,
                Status = retry ? BoostProofStatus.Testing : knowledge.Status,
                MeasuredRuns = knowledge.Total,
                GoodRuns = knowledge.Good,
                BadRuns = knowledge.Bad,
                BlockedByHistory = knowledge.Blocked && !retry,
                Source2Cautious = source2 && knowledge.Blocked,
                Retrying = retry
            });
        }
        var plan = new BoostPlan { Items = items, Bottleneck = context.Bottleneck, GameName = context.Game?.DisplayName ?? "", HardwareSignature = signature };
        (_context, _plan) = (context, plan);
        return plan;
    }

    /// <summary>While a stream is live the encoder keeps its pages.</summary>
    public BoostSessionPolicy BuildSessionPolicy() => new() { ProtectEncoder = _context?.StreamActive == true };

    /// <summary>Runs the plan's session actions that have a runner; the live ones wait for evidence.</summary>
    public async Task<BoostRunSummary> StartSessionAsync(CancellationToken cancellationToken = default)
    {
        // A second start first rolls back the running session, so its entries are undone under the
        // old id before a new one is issued.
        if (SessionActive) await StopSessionAsync(cancellationToken);
        ActiveSessionId = "session-" + Guid.NewGuid().ToString("N");
        SessionActive = true;
        LiveAdaptive.Reset();
        var results = new List<BoostActionResult>();
        foreach (var item in _plan?.SessionActions ?? [])
        {
            // These two need a live target and are applied from PollSessionAsync and
            // ApplyNetworkShapeAsync, never at session start.
            if (item.Id is BoostIds.StutterRescue or BoostIds.NetworkGuardShape || !_runners.TryGetValue(item.Id, out var runner)) continue;
            results.Add(await _guard.RunAsync(item.Action, runner, RunContext(), ActiveSessionId, cancellationToken));
        }
        return new BoostRunSummary { Results = results };
    }

    /// <summary>Undoes the session's journal newest first; an entry left behind is an error.</summary>
    public async Task StopSessionAsync(CancellationToken cancellationToken = default)
    {
        if (ActiveSessionId.Length == 0) return;
        // Copied before the fields are cleared so the leftover check below still looks at this
        // session.
        var session = ActiveSessionId;
        var restored = await _guard.RollbackSessionAsync(_runners, RunContext(), session, cancellationToken);
        // Local state is cleared even when the rollback was partial; the journal keeps the
        // leftovers and the exception below reports them.
        _rescue.Reset(); _shape.Reset(); LiveAdaptive.Reset();
        LiveSample = null; SessionActive = false; ActiveSessionId = "";
        if (_guard.HasSession(session))
            throw new InvalidOperationException(Lang.T("Часть изменений сессии Smart Core не возвращена — журнал сохранён для восстановления.", "Some Smart Core session changes were not restored — the journal is kept for recovery."));
        if (restored > 0) _log.Info(Lang.T("Сессия Smart Core завершена", "Smart Core session finished"), Lang.T($"возвращено изменений: {restored}", $"{restored} changes restored"));
    }

    /// <summary>
    /// One live step: the controller decides on the hunter's sample and its decision is carried
    /// out through the journal. A fresh stutter under memory pressure also gets one working-set
    /// pass (at most every five minutes).
    /// </summary>
    public async Task PollSessionAsync(bool stutterIsFresh, bool? matchActive, CancellationToken cancellationToken, bool streamActive,
        bool proofRunning, bool frameThreadSaturated, bool adaptEnabled)
    {
        if (!SessionActive) return;
        LiveSample = _hunter.Active ? _hunter.ReadLiveSample(frameThreadSaturated, streamActive, LiveAdaptive.Holding) : null;
        if (LiveSample is not { } sample)
        {
            // Without a live sample nothing watches the held process any more, so it is given
            // back.
            if (LiveAdaptive.Holding) await RestoreRescueAsync(StutterHunterService.MonotonicSeconds);
            return;
        }
        var decision = LiveAdaptive.Step(sample, adaptEnabled, matchActive, streamActive, proofRunning);
        if (decision is { Action: LiveAdaptiveAction.Apply, Target: { } target })
        {
            _rescue.SetTarget(target);
            var result = await _guard.RunAsync(Action(BoostIds.StutterRescue), _rescue, RunContext(), ActiveSessionId, cancellationToken);
            if (result.Applied) LiveAdaptive.Applied(sample, target, StutterHunterService.MonotonicSeconds);
            else
            {
                // A failed apply drops the target so a later apply cannot act on it, and the
                // controller is told the process was rejected.
                _rescue.Reset();
                LiveAdaptive.Rejected(target.ProcessName, sample.AtSeconds);
            }
        }
        else if (decision.Action == LiveAdaptiveAction.Restore) await RestoreRescueAsync(sample.AtSeconds);

        // The trim needs a fresh stutter, no Proof run in progress, the runner's own cooldown and
        // a known RAM total.
        if (stutterIsFresh && !proofRunning && _trim.CanRunAgain && sample.AvailableRamGb is { } free && _context is { RamTotalGb: > 0 } context)
        {
            // Only the fields the trim needs are copied; used RAM comes from the live sample, for
            // example 16 GB total with 3.5 GB free gives 12.5 GB. If free exceeds the total it is
            // clamped to 0.
            var now = new BoostContext
            {
                Hardware = context.Hardware, Settings = context.Settings, Metrics = context.Metrics, Bottleneck = context.Bottleneck,
                Game = context.Game, RamTotalGb = context.RamTotalGb, RamUsedGb = Math.Max(0, context.RamTotalGb - free)
            };
            await _guard.RunAsync(Action(BoostIds.MemoryPressureTrim), _trim, RunContext(now), ActiveSessionId, cancellationToken);
        }
    }

    /// <summary>Gives back a held background process before something else measures or takes over.</summary>
    public async Task SuspendLiveAdaptiveAsync()
    {
        if (LiveAdaptive.Holding && !await RestoreRescueAsync(StutterHunterService.MonotonicSeconds))
            throw new InvalidOperationException(Lang.T("Фоновый процесс не удалось вернуть — журнал сохранён.", "The background process could not be restored — the journal is kept."));
    }

    /// <summary>Holds back the network guard's culprit for the session; one at a time.</summary>
    public async Task<bool> ApplyNetworkShapeAsync(NetworkShapeTarget target, CancellationToken cancellationToken = default)
    {
        // Only one network hold per session: a second call while an entry exists returns false
        // without touching the current target.
        if (!SessionActive || _guard.Pending.Any(entry => entry.ActionId == BoostIds.NetworkGuardShape && entry.SessionId == ActiveSessionId)) return false;
        _shape.SetTarget(new StutterRescueTarget(target.ProcessName, target.ProcessId, StutterCause.Network, target.Occurrences, target.Confidence, target.Evidence));
        var result = await _guard.RunAsync(Action(BoostIds.NetworkGuardShape), _shape, RunContext(), ActiveSessionId, cancellationToken);
        if (!result.Applied) _shape.Reset();
        return result.Applied;
    }

    /// <summary>Applies the plan's persistent actions that are not in the journal yet.</summary>
    public async Task<BoostRunSummary> ApplyPersistentAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<BoostActionResult>();
        var pending = _guard.Pending;
        foreach (var item in _plan?.PersistentActions ?? [])
        {
            // An action already in the journal under any session is skipped, case-insensitively,
            // so it is never applied twice on top of itself.
            if (!_runners.TryGetValue(item.Id, out var runner) || pending.Any(entry => entry.ActionId.Equals(item.Id, StringComparison.OrdinalIgnoreCase))) continue;
            results.Add(await _guard.RunAsync(item.Action, runner, RunContext(), PersistentSessionId, cancellationToken));
        }
        return new BoostRunSummary { Results = results };
    }

    public async Task<bool> RevertPersistentEntryAsync(BoostSnapshot entry, CancellationToken cancellationToken = default)
        => _runners.TryGetValue(entry.ActionId, out var runner)
           && await _guard.RollbackAsync(entry.ActionId, runner, RunContext(), entry.SessionId, cancellationToken, entry.AppliedUtc);

    /// <summary>
    /// Judges the Smart Core actions applied between the Before and After runs. Each one's verdict
    /// goes into the history; on a regression the persistent ones among them are rolled back.
    /// </summary>
    public async Task<SmartCoreVerdict> EvaluateAsync(ProofComparison comparison, CancellationToken cancellationToken = default)
    {
        // With no Baseline the window starts at MaxValue and with no After it ends at MinValue, so
        // either gap selects no entries.
        var from = comparison.Baseline?.CompletedUtc ?? DateTime.MaxValue;
        var to = comparison.After?.StartedUtc ?? DateTime.MinValue;
        var entries = _guard.Pending.Where(entry => entry.AppliedUtc.UtcDateTime >= from && entry.AppliedUtc.UtcDateTime <= to).ToList();
        LastEvaluatedActions = entries.Select(entry => entry.ActionId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An inconclusive comparison still names the actions but writes no history and rolls
        // nothing back.
        if (comparison.Inconclusive) return Verdict(comparison, 0);
        var rolledBack = 0;
        if (comparison.Verdict == ProofVerdict.Regressed)
            foreach (var entry in entries.Where(entry => entry.Scope.Equals(nameof(BoostScope.Persistent), StringComparison.OrdinalIgnoreCase)))
                if (await RevertPersistentEntryAsync(entry, cancellationToken)) rolledBack++;
        // The rolled-back flag is shared: if any persistent entry was reverted, every evaluated
        // action is recorded with it.
        foreach (var id in LastEvaluatedActions) Remember(id, comparison, rolledBack > 0);
        return Verdict(comparison, rolledBack);
    }

    /// <summary>
    /// A fingerprint of what Smart Core holds on the system: every journal entry but the excluded
    /// ones. Null when the journal cannot be read, so no trial starts from an unknown state.
    /// </summary>
    public string? CaptureStateKey(IReadOnlyList<string>? excludedEntryIds = null)
    {
        try
        {
            // Lines are sorted ordinally so the key depends on what is held, not on journal order;
            // an empty journal still yields a key.
            var lines = _guard.Pending.Where(entry => excludedEntryIds?.Contains(EntryId(entry)) != true)
                .Select(entry => $"{entry.ActionId}|{entry.Scope}|{entry.Payload.ToJsonString()}").Order(StringComparer.Ordinal);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
        }
        catch (Exception ex)
        {
            _log.Warning(Lang.T("Состояние Smart Core не прочитано", "The Smart Core state could not be read"), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The next action worth a measured trial: in the plan, not applied yet, with a runner that
    /// journals its original first and accepts the system now. Retries go first, then the least
    /// measured.
    /// </summary>
    public async Task<string?> SelectIncrementalCandidateAsync(CancellationToken cancellationToken = default)
    {
        // No trial starts while the guard still has an unresolved recovery or before a plan
        // exists.
        if (_plan is null || _guard.HasUnresolvedRecovery) return null;
        var pending = _guard.Pending;
        // Advice items have nothing to apply. Retrying items come first (true sorts before false
        // when descending), then those with the fewest measured runs.
        foreach (var item in _plan.Included.Where(item => item.Action.Scope != BoostScope.Advice).OrderByDescending(item => item.Retrying).ThenBy(item => item.MeasuredRuns))
        {
            if (item.Id is BoostIds.StutterRescue or BoostIds.NetworkGuardShape || !_runners.TryGetValue(item.Id, out var runner) || runner is not IBoostPreparedRunner
                || pending.Any(entry => entry.ActionId.Equals(item.Id, StringComparison.OrdinalIgnoreCase))) continue;
            // The runner checks the system as it is now; the first one that accepts wins.
            if ((await runner.ValidateAsync(RunContext(), cancellationToken)).Eligible) return item.Id;
        }
        return null;
    }

    /// <summary>
    /// Applies one action as a trial on top of the baseline the key describes; null when the
    /// state moved since or the action is not in the plan.
    /// </summary>
    public async Task<SmartCoreTrial?> ApplyIncrementalTrialAsync(string actionId, string baselineStateKey, CancellationToken cancellationToken = default)
    {
        // A null key (unreadable journal) never equals a baseline key, so an unknown state also
        // returns null.
        if (CaptureStateKey() != baselineStateKey) return null;
        if (_plan?.Included.FirstOrDefault(item => item.Id.Equals(actionId, StringComparison.OrdinalIgnoreCase)) is not { } item
            || !_runners.TryGetValue(item.Id, out var runner)) return null;
        // A fresh trial id lets the new entry be found by action and session alone.
        var session = "trial-" + Guid.NewGuid().ToString("N");
        var result = await _guard.RunAsync(item.Action, runner, RunContext(), session, cancellationToken, verificationPending: true);
        var entry = _guard.Pending.FirstOrDefault(candidate => candidate.ActionId.Equals(item.Id, StringComparison.OrdinalIgnoreCase) && candidate.SessionId == session);
        return new SmartCoreTrial
        {
            ActionId = item.Id,
            BaselineStateKey = baselineStateKey,
            EntryIds = entry is null ? [] : [EntryId(entry)],
            Changed = result.Applied && entry is not null
        };
    }

    public Task<SmartCoreVerdict> EvaluateIncrementalTrialAsync(SmartCoreTrial? trial, ProofComparison comparison, CancellationToken cancellationToken = default)
    {
        // The work is synchronous; cancellation is honoured only here.
        cancellationToken.ThrowIfCancellationRequested();
        LastEvaluatedActions = trial is { Changed: true } ? [trial.ActionId] : [];
        // The trial is recorded but not rolled back; undoing it is left to
        // AbandonIncrementalTrialAsync.
        if (trial is { Changed: true } && !comparison.Inconclusive) Remember(trial.ActionId, comparison, false);
        return Task.FromResult(Verdict(comparison, 0));
    }

    /// <summary>Rolls the trial's own entries back to the exact apply; true when none is left.</summary>
    public async Task<bool> AbandonIncrementalTrialAsync(SmartCoreTrial trial, CancellationToken cancellationToken = default)
    {
        var restored = true;
        foreach (var id in trial.EntryIds)
        {
            // An entry already gone from the journal counts as restored.
            if (_guard.Pending.FirstOrDefault(entry => EntryId(entry) == id) is not { } entry) continue;
            // A missing runner makes the result false, leaving the entry in the journal.
            restored &= _runners.TryGetValue(entry.ActionId, out var runner)
                && await _guard.RollbackAsync(entry.ActionId, runner, RunContext(), entry.SessionId, cancellationToken, entry.AppliedUtc);
        }
        return restored;
    }

    /// <summary>Rolls back what a previous run left on trial or in a session when it died.</summary>
    public Task<int> RecoverAsync(HardwareProfile hardware, AppSettings settings)
        => _guard.RecoverAsync(_runners, RunContext(Minimal(hardware, settings)));

    private async Task<bool> RestoreRescueAsync(double now)
    {
        // With no rescue entry for this session there is nothing to roll back and the controller
        // is simply told it was restored. The rollback is given no cancellation token.
        if (_guard.Pending.Any(entry => entry.ActionId == BoostIds.StutterRescue && entry.SessionId == ActiveSessionId)
            && !await _guard.RollbackAsync(BoostIds.StutterRescue, _rescue, RunContext(), ActiveSessionId)) return false;
        _rescue.Reset();
        LiveAdaptive.Restored(now);
        return true;
    }

    private void Remember(string actionId, ProofComparison comparison, bool rolledBack)
    {
        var hardware = _context?.Hardware ?? new HardwareProfile();
        // A missing run is recorded with empty metrics rather than being skipped.
        ProofMetrics before = comparison.Baseline?.Metrics ?? ProofMetrics.Empty, after = comparison.After?.Metrics ?? ProofMetrics.Empty;
        _learning.Record(new BoostHistoryRecord
        {
            ActionId = actionId, Bottleneck = _context?.Bottleneck.Primary ?? BottleneckKind.Unknown,
            GameKey = GameKey(_context?.Game), GameName = comparison.After?.GameName ?? "", HardwareSignature = HardwareSignature(hardware),
            AppVersion = AppBrand.Version, GpuDriver = hardware.GpuDriverVersion, Verdict = comparison.Verdict, RolledBack = rolledBack,
            BeforeAverageFps = before.AverageFps, AfterAverageFps = after.AverageFps,
            BeforeOnePercentLow = before.OnePercentLowFps, AfterOnePercentLow = after.OnePercentLowFps,
            BeforePointOnePercentLow = before.PointOnePercentLowFps, AfterPointOnePercentLow = after.PointOnePercentLowFps,
            BeforeFrametimeMs = before.AverageFrametimeMs, AfterFrametimeMs = after.AverageFrametimeMs,
            BeforeFrametimeVariance = before.FrametimeVarianceMs2, AfterFrametimeVariance = after.FrametimeVarianceMs2,
            BeforeSpikesPerMinute = before.SpikesPerMinute, AfterSpikesPerMinute = after.SpikesPerMinute,
            BeforeCpuLoad = before.CpuLoadPercent, AfterCpuLoad = after.CpuLoadPercent, BeforeGpuLoad = before.GpuLoadPercent, AfterGpuLoad = after.GpuLoadPercent,
            BeforeRamGb = before.RamUsedGb, AfterRamGb = after.RamUsedGb, BeforeVramMb = before.VramUsedMb, AfterVramMb = after.VramUsedMb,
            BeforePingMs = before.PingMs, AfterPingMs = after.PingMs,
            BeforeBackgroundProcesses = before.BackgroundProcessCount, AfterBackgroundProcesses = after.BackgroundProcessCount
        });
    }

    private SmartCoreVerdict Verdict(ProofComparison comparison, int rolledBack)
    {
        // An action no longer in the plan shows its id in place of a title.
        var details = LastEvaluatedActions.Select(id => _plan?.Items.FirstOrDefault(item => item.Id == id)?.Title ?? id).ToArray();
        // Inconclusive maps to Unknown, which takes the "no verdict" branch below.
        var verdict = comparison.Inconclusive ? ProofVerdict.Unknown : comparison.Verdict;
        var (title, summary) = verdict switch
        {
            ProofVerdict.Improved => (Lang.T("Smart Core: прирост подтверждён", "Smart Core: gain confirmed"),
                Lang.T($"Proof Engine подтвердил улучшение. Проверенных действий: {details.Length}; они записаны в историю этого ПК.", $"Proof Engine confirmed an improvement. {details.Length} actions were checked and recorded for this PC.")),
            ProofVerdict.Regressed => (Lang.T("Smart Core: ухудшение", "Smart Core: regression"),
                Lang.T($"Proof Engine зафиксировал ухудшение. Откачено постоянных изменений: {rolledBack}. После второго ухудшения действие уйдёт из плана.", $"Proof Engine found a regression. {rolledBack} persistent changes were rolled back. After a second regression the action leaves the plan.")),
            ProofVerdict.Mixed => (Lang.T("Smart Core: результат смешанный", "Smart Core: mixed result"),
                Lang.T("Часть показателей лучше, часть хуже — действия остаются под наблюдением.", "Some metrics improved and some got worse — the actions stay under observation.")),
            ProofVerdict.Unchanged => (Lang.T("Smart Core: без измеримой разницы", "Smart Core: no measurable difference"),
                Lang.T("Разница в пределах шума замера.", "The difference is within the measurement noise.")),
            _ => (Lang.T("Smart Core: вердикта нет", "Smart Core: no verdict"),
                Lang.T("Замеры «До» и «После» не сравнимы — повторите их в одной сцене.", "The Before and After runs do not compare — repeat them in the same scene."))
        };
        return new SmartCoreVerdict(verdict, title, summary, rolledBack, details);
    }

    private BoostAction Action(string id)
        => _plan?.Items.FirstOrDefault(item => item.Id == id)?.Action ?? BoostRegistry.Build().First(action => action.Id == id);

    private BoostRunContext RunContext(BoostContext? context = null)
        => new(context ?? _context ?? Minimal(new HardwareProfile(), new AppSettings()), BuildSessionPolicy(), _log, _registry, _powerPlan, _admin);

    private BoostContext Minimal(HardwareProfile hardware, AppSettings settings) => new()
    {
        Hardware = hardware, Settings = settings, Metrics = new SystemMetricsSnapshot(), Bottleneck = BottleneckReport.Unknown,
        IsAdministrator = OperatingSystem.IsWindows() && _admin.IsAdministrator
    };

    /// <summary>
    /// The same action in two sessions, or applied twice in one, gives two distinct ids through the
    /// session and the apply ticks.
    /// </summary>
    private static string EntryId(BoostSnapshot entry) => $"{entry.ActionId}|{entry.SessionId}|{entry.AppliedUtc.UtcTicks}";

    /// <summary>
    /// RAM is written with no decimals, so 15.9 GB and 16 GB give the same signature.
    /// </summary>
    private static string HardwareSignature(HardwareProfile hardware) => $"{hardware.CpuName.Trim()}|{hardware.GpuName.Trim()}|{hardware.RamGb:0}";

    private static string GameKey(GameProcessCandidate? game)
        => game is null ? "" : game.GameId.Length > 0 ? game.GameId : game.ProcessName;

    private static IReadOnlyList<string> SafeBackground(string gameExecutable, IEnumerable<string> whitelist)
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each process handle is disposed right after classification. The sorted set drops
        // case-insensitive duplicates, so several instances of one executable give one name.
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process)
                if (BoostProcessTools.Classify(process, gameExecutable, whitelist) == BoostProcessClass.SafeBackground) names.Add(process.ProcessName);
        return names.ToArray();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        /// <summary>
        /// AcLineStatus 0 is offline. Only that value counts as on battery, so an unknown status
        /// reads as on AC.
        /// </summary>
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
