/*
 * Runs a request-card scenario and undoes it, and lends the automatic proof cycle to a Premium A/B
 * experiment. Applying a scenario checks the prepared plan and the live state, then re-finds the
 * chosen game (and OBS if the plan needs it). It optionally raises voice priority through
 * StabilityGuard, then starts either a stream boost or a plain game session. The ids of everything
 * it starts go into the prompt session fields, so restore and polling only stop sessions this
 * scenario owns. Apply, stop and poll are serialized by one gate. The nested adapter leases the
 * proof cycle, applies one incremental Smart Core trial, captures A/B phases and puts the earlier
 * proof and watcher state back when released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Optimization.Boost;
using AlveRex.Platform;
using Microsoft.Win32;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    private const string VoicePriorityActionId = VoicePriorityRunner.Id;

    private static readonly HashSet<string> FreeOptimizationIds = new(StringComparer.OrdinalIgnoreCase) { "windows-game-mode", "windows-animations", "disable-background-capture", "game-compatibility-profile" };
    private static readonly TimeSpan MatchPatience = TimeSpan.FromMinutes(12);
    private static readonly TimeSpan UnknownPhasePatience = TimeSpan.FromSeconds(45);

    private Task _startupRecoveryTask = Task.CompletedTask;
    public LogService Log { get; } = new();
    public AppState State { get; } = new();
    public ProfileAdvisorService ProfileAdvisor { get; } = new();
    public EternalScoreService EternalScore { get; } = new();
    public PromptOptimizationState PromptOptimization { get; } = new();

    /// <summary>
    /// Single-permit gate shared by apply, stop and poll. Apply and poll try it with a zero timeout
    /// and simply return when it is taken. Stop waits for it, so a stop queues behind a running
    /// apply.
    /// </summary>
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    private readonly VoicePriorityRunner _promptVoice = new();
    /// <summary>
    /// Each id is empty when nothing is owned. Restore compares these against the live session ids,
    /// so a session started later by someone else is never stopped by mistake.
    /// </summary>
    private string _promptSessionId = "";
    private string _promptGameSessionId = "";
    private string _promptStreamSessionId = "";
    private string _promptCoreSessionId = "";

    public async Task ApplyPromptOptimizationAsync(CancellationToken token = default)
    {
        if (!await _promptGate.WaitAsync(0, token)) return;
        var view = PromptOptimization; var ownsBusy = false;
        // Any exception, including the validation throws before anything changed, lands in the
        // catch. The catch runs RestorePromptCoreAsync and shows the message, adding a retry hint
        // when restore was incomplete.
        try
        {
            if (view.Active) return;
            if (!PromptOptimizationAllowed(State.IsPremiumUnlocked)) throw new InvalidOperationException(Lang.T("Карточка по запросу доступна в PRO.", "The request card is a PRO feature."));
            var plan = view.Plan;
            // The plan must be the very instance held in _preparedPrompt, so a plan object built
            // elsewhere is refused even if its contents match.
            if (plan is null || !ReferenceEquals(plan, _preparedPrompt) || !plan.CanApply || !PromptOptimizationPlanner.ValidControls(plan)) throw new InvalidOperationException(Lang.T("Сначала соберите карточку запроса.", "Build the request card first."));
            // The request text is compared after trimming. Editing the query after building the
            // card forces a rebuild.
            if (view.Query.Trim() != plan.Request) throw new InvalidOperationException(Lang.T("Запрос изменился — соберите карточку заново.", "The request changed — rebuild its card."));
            if (State.IsBusy || State.GameSession.Active || SmartCore.SessionActive || StreamBoost.Active || Proof.IsRunning || _automaticProofCycleActive) throw new InvalidOperationException(Lang.T("Завершите текущую сессию или замер перед запуском нового сценария.", "Finish the current session or measurement before starting a new scenario."));
            if (plan.Toggle(PromptControlId.LiveAdaptive) && !State.IsPremiumUnlocked) throw new InvalidOperationException(Lang.T("Адаптация во время игры требует PRO. Соберите карточку заново.", "Live adaptation requires PRO. Rebuild the card."));
            var selected = view.SelectedGame ?? throw new InvalidOperationException(Lang.T("Выберите запущенную игру в карточке.", "Choose a running game in the card."));
            view.IsBusy = true;
            // Running games are discovered again, and the selection only counts if the same
            // process id and executable path (case-insensitive) are still present. A game
            // restarted under a new PID, or one that no longer matches the requested game id,
            // fails here.
            var games = await GameDiscovery.FindRunningCandidatesAsync(token);
            var freshGame = games.FirstOrDefault(game => game.ProcessId == selected.ProcessId && string.Equals(game.ExecutablePath, selected.ExecutablePath, StringComparison.OrdinalIgnoreCase) && (plan.RequestedGameId is null || game.GameId.Equals(plan.RequestedGameId, StringComparison.OrdinalIgnoreCase)));
            if (freshGame is null) throw new InvalidOperationException(Lang.T("Выбранная игра закрылась или изменилась. Обновите карточку.", "The selected game exited or changed. Refresh the card."));
            StreamProcessCandidate? obs = null;
            if (plan.NeedsObs)
            {
                var chosenObs = view.SelectedObs ?? throw new InvalidOperationException(Lang.T("Выберите OBS в карточке.", "Choose OBS in the card."));
                var candidates = await StreamBoost.FindObsAsync(token);
                obs = candidates.FirstOrDefault(item => item.ProcessId == chosenObs.ProcessId && string.Equals(item.ExecutablePath, chosenObs.ExecutablePath, StringComparison.OrdinalIgnoreCase));
                if (obs is null) throw new InvalidOperationException(Lang.T("OBS закрылся. Обновите карточку.", "OBS exited. Refresh the card."));
            }
            // The busy checks repeat because the awaits above give another operation time to start
            // in between.
            if (State.IsBusy || State.GameSession.Active || SmartCore.SessionActive || StreamBoost.Active || Proof.IsRunning || _automaticProofCycleActive) throw new InvalidOperationException(Lang.T("Другая операция уже началась. Дождитесь её завершения.", "Another operation started. Wait for it to finish."));
            // ownsBusy records that this call set IsBusy, so the finally clears it only in that
            // case and never clears a flag owned by another operation.
            State.IsBusy = true; ownsBusy = true;
            // The session runs on the settings returned by CopyForSession, not on State.Settings
            // directly. Focus mode is pinned to Balanced.
            var settings = State.Settings.CopyForSession();
            settings.GameFocusMode = GameFocusMode.Balanced;
            settings.EnableStutterAutoRescue = plan.Toggle(PromptControlId.LiveAdaptive) && State.IsPremiumUnlocked;
            // Turning on auto-rescue also forces the stutter hunter on. Otherwise the hunter keeps
            // its existing setting.
            settings.EnableStutterHunter = settings.EnableStutterAutoRescue || settings.EnableStutterHunter;
            _promptContext = new BoostRunContext(new BoostContext { Hardware = State.Hardware, Settings = settings, Metrics = State.CurrentMetrics, Bottleneck = State.Bottleneck, Game = freshGame, StreamActive = plan.NeedsObs, IsAdministrator = Admin.IsAdministrator }, new BoostSessionPolicy(), Log, Registry, PowerPlan, Admin);
            // The id is "prompt-" plus a 32-hex-digit GUID. It is the StabilityGuard session key
            // that restore later checks with HasSession.
            _promptSessionId = "prompt-" + Guid.NewGuid().ToString("N");
            State.SelectedGameProcess = freshGame;
            if (plan.Toggle(PromptControlId.VoicePriority))
            {
                // A still-pending voice priority action blocks the scenario, so a second change is
                // not stacked on an unrestored one.
                if (StabilityGuard.Pending.Any(item => item.ActionId == VoicePriorityActionId)) throw new InvalidOperationException(Lang.T("Сначала восстановите предыдущий приоритет Discord.", "Restore the previous Discord priority first."));
                var result = await StabilityGuard.RunAsync(VoicePriorityRunner.Action, _promptVoice, _promptContext, _promptSessionId, token, false);
                // A skipped voice step is accepted. Only a result that is neither applied nor
                // skipped aborts the scenario.
                if (!result.Applied && !result.Skipped) throw new InvalidOperationException(result.Message);
            }
            if (plan.NeedsObs)
            {
                State.SelectedObsProcess = obs!;
                // The stream session id is recorded in a finally even when startup fails or
                // throws, so restore can stop a partly started boost. Enum.Parse throws if the
                // card's balance choice names no StreamBalanceMode, which also ends in restore.
                try
                {
                    var result = await StartStreamBoostAsync(token, Enum.Parse<StreamBalanceMode>(plan.Choice(PromptControlId.StreamBalance)), plan.Toggle(PromptControlId.HoldBackground));
                    if (!result.Success) throw new InvalidOperationException(result.Message);
                }
                finally { _promptStreamSessionId = StreamBoost.SessionId; }
            }
            else
            {
                // The game and Smart Core session ids are captured in the finally for the same
                // reason: a failed start may still have left a session running.
                try { var result = await StartGameSessionCoreAsync(token, settings); if (!result.Success) throw new InvalidOperationException(result.Message); }
                finally { _promptGameSessionId = GameSession.SessionId; _promptCoreSessionId = SmartCore.ActiveSessionId; }
            }
            view.Active = true;
            view.Status = Lang.T("Сценарий включён. Настройки действуют до остановки или выхода из игры; результат проверьте в Proof Engine.", "Scenario started. Settings last until stop or game exit; verify performance with Proof Engine.");
        }
        catch (Exception ex) { var restored = await RestorePromptCoreAsync(); view.Status = ex.Message + (restored ? "" : Lang.T(" Не всё восстановлено — повторите откат.", " Restore is incomplete — retry it.")); }
        finally { if (ownsBusy) State.IsBusy = false; view.IsBusy = false; _promptGate.Release(); }
    }

    /// <summary>
    /// Waits for the gate without a timeout or token, so a stop always runs once any current apply
    /// or poll finishes.
    /// </summary>
    public async Task StopPromptOptimizationAsync()
    {
        await _promptGate.WaitAsync();
        try
        {
            PromptOptimization.IsBusy = true;
            var restored = await RestorePromptCoreAsync();
            PromptOptimization.Status = restored ? Lang.T("Сценарий остановлен. Его временные настройки возвращены.", "Scenario stopped. Its temporary settings were restored.") : Lang.T("Не всё удалось восстановить. Журнал сохранён — повторите откат.", "Restore is incomplete. The journal is retained — retry restore.");
        }
        finally { PromptOptimization.IsBusy = false; _promptGate.Release(); }
    }

    /// <summary>
    /// Undoes the scenario in the order stream, game session, voice priority. Each step has its own
    /// try, so one failure does not skip the rest. The previous IsBusy value is saved and put back
    /// at the end. _promptRestoreRequested stays true until a full success, which makes later polls
    /// retry.
    /// </summary>
    private async Task<bool> RestorePromptCoreAsync()
    {
        var wasBusy = State.IsBusy; State.IsBusy = true; _promptRestoreRequested = true; var ok = true;
        try { if (_promptStreamSessionId.Length > 0 && StreamBoost.SessionId == _promptStreamSessionId) await StopStreamBoostAsync(CancellationToken.None); _promptStreamSessionId = ""; } catch (Exception ex) { Log.Warning("Prompt session stream restore", ex.Message); ok = false; }
        // The game session is stopped when its id matches the owned one. If no game session exists
        // but the Smart Core session this scenario recorded is still active, it is stopped too.
        // Both ids are cleared only after the stop returns without throwing.
        try { if ((_promptGameSessionId.Length > 0 && GameSession.SessionId == _promptGameSessionId) || (GameSession.SessionId.Length == 0 && _promptCoreSessionId.Length > 0 && SmartCore.ActiveSessionId == _promptCoreSessionId)) await StopGameSessionAsync(CancellationToken.None); _promptGameSessionId = ""; _promptCoreSessionId = ""; } catch (Exception ex) { Log.Warning("Prompt game session restore", ex.Message); ok = false; }
        // The rollback result is folded in with &=, so a rollback reporting false marks the whole
        // restore incomplete without throwing.
        try { if (_promptContext is not null && _promptSessionId.Length > 0 && StabilityGuard.HasSession(_promptSessionId)) ok &= await StabilityGuard.RollbackAsync(VoicePriorityActionId, _promptVoice, _promptContext, _promptSessionId, CancellationToken.None); } catch (Exception ex) { Log.Warning("Prompt voice restore", ex.Message); ok = false; }
        // An incomplete restore leaves Active true, which keeps PollPromptOptimizationAsync
        // calling restore again.
        PromptOptimization.Active = !ok;
        // The context and voice session id are kept after a partial failure, because the voice
        // rollback on retry needs them.
        if (ok) { _promptSessionId = ""; _promptContext = null; _promptRestoreRequested = false; }
        State.IsBusy = wasBusy; return ok;
    }

    /// <summary>
    /// Does nothing while the scenario is inactive or the gate is taken, so a slow restore is never
    /// overlapped by another poll.
    /// </summary>
    public async Task PollPromptOptimizationAsync()
    {
        if (!PromptOptimization.Active || !await _promptGate.WaitAsync(0)) return;
        try
        {
            var streamSessionOwned = _promptStreamSessionId.Length > 0 && StreamBoost.SessionId == _promptStreamSessionId;
            var gameSessionOwned = _promptGameSessionId.Length > 0 && GameSession.SessionId == _promptGameSessionId;
            // Owning neither session means something outside this scenario ended it, which is
            // treated as an abort.
            var externalAbort = !streamSessionOwned && !gameSessionOwned;
            if (streamSessionOwned)
            {
                RefreshStreamMetrics();
                // For a stream session, the abort is decided only by whether both the game and OBS
                // are still alive. While both run, the stream detail text becomes the card status.
                externalAbort = !State.StreamMetrics.GameAlive || !State.StreamMetrics.ObsAlive;
                if (!externalAbort) PromptOptimization.Status = State.StreamMetrics.DetailText;
            }
            // Restore runs on a pending retry, on an external abort, or when the owned game
            // session has ended.
            if (_promptRestoreRequested || externalAbort || (gameSessionOwned && !State.GameSession.Active)) { var restored = await RestorePromptCoreAsync(); PromptOptimization.Status = restored ? Lang.T("Сессия завершена. Настройки карточки возвращены.", "Session ended. The card's settings were restored.") : Lang.T("Восстановление ожидает повторной попытки.", "Restoration will be retried."); }
        }
        finally { _promptGate.Release(); }
    }

    public VerifiedProfileService CreateVerifiedProfileService() => new(new VerifiedProfileAdapter(this), null);

    public sealed record FullRestoreResult(bool Success, bool RequiresElevation, bool RestartRecommended, int RestoredItems, int FailedItems, int SourcesUsed, string Message);

    // Premium A/B proof uses exactly one existing incremental Smart Core action.
    private sealed partial class VerifiedProfileAdapter(AppServices owner) : IVerifiedProfileAdapter
    {
        /// <summary>
        /// Snapshot taken at acquire. ReleaseAsync restarts the stutter hunter and network guard
        /// only if they were running then.
        /// </summary>
        private bool _owned, _hunterWasActive, _networkWasActive;
        private string _legacy = "";
        private SmartCoreTrial? _trial;
        private ProofRun? _before, _after;
        private CancellationTokenSource? _leaseCancellation;
        /// <summary>
        /// Returns false without side effects when already leased, when another proof cycle or busy
        /// operation is running, or without Premium. Otherwise it claims the proof cycle and
        /// suspends live adaptation and both watchers. If that setup throws, it releases the lease
        /// and rethrows.
        /// </summary>
        public async Task<bool> AcquireAsync(CancellationToken token)
        {
            if (_owned || owner._automaticProofCycleActive || owner.Proof.IsRunning || owner.State.IsBusy || !Premium()) return false;
            _owned = true; owner._automaticProofCycleActive = true; owner._automaticProofCanAdapt = false;
            // The lease token is linked to the caller's token, and it is published as the
            // automatic proof CTS.
            _leaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            owner._automaticProofCts = _leaseCancellation;
            _hunterWasActive = owner.StutterHunter.Active; _networkWasActive = owner.NetworkGuard.Active;
            _before = owner.State.ProofBaseline; _after = owner.State.ProofAfter; _legacy = owner.LegacyOptimizationStateKey();
            try { await owner.SmartCore.SuspendLiveAdaptiveAsync(); owner.StopStutterHunt(false); owner.StopNetworkGuard(false); await owner.RefreshSmartCoreAsync(token, null); return true; }
            catch { await ReleaseAsync(); throw; }
        }
        /// <summary>
        /// Premium needs three things at once: the unlocked state flag, a local license that loads,
        /// and a current tier equal to Premium.
        /// </summary>
        private bool Premium() => owner.State.IsPremiumUnlocked && owner.License.TryLoadLocalLicense(out _) && owner.License.CurrentTier == AccessTier.Premium;
        public Task<VerifiedProfilePreflight> PreflightAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var premium = Premium();
            var game = owner.State.SelectedGameProcess;
            // A missing state key becomes an empty string, which makes ready false. While a trial
            // is active, the key is captured over the trial's entry ids.
            var state = owner.SmartCore.CaptureStateKey(_trial?.EntryIds) ?? "";
            var scene = game is null ? "" : owner.DescribeRunScene(game);
            var driver = owner.State.Hardware.GpuDriverVersion;
            // While a trial is active, unresolved StabilityGuard recovery is tolerated, since the
            // trial itself may be what is pending.
            bool ready = _owned && premium
                && game?.GameId == "cs2" && owner.State.GameSession.Active && !owner.State.StreamBoost.Active && !owner._extremeArmed && !owner._startupRecoveryFailed && owner._startupRecoveryFinished
                && (_trial is not null || !owner.StabilityGuard.HasUnresolvedRecovery)
                && !owner.State.IsBusy && owner.Proof.ProbeSource().Ready && owner.AutopilotGameplayGate(game).Ready
                && state.Length > 0 && scene.Length > 0
                && owner.LegacyOptimizationStateKey() == _legacy
                && !string.IsNullOrWhiteSpace(driver) && driver != "не определено";
            // One fixed reason text lists every requirement, whichever check failed.
            var reason = ready ? "" : Lang.T("Нужны Premium, активная обычная сессия CS2 в подтвержденной сцене, доступный Proof и завершенное восстановление. Stream/Extreme несовместимы с серией.", "Requires Premium, an ordinary active CS2 session in a verified scene, available Proof and completed recovery. Stream/Extreme cannot run with this series.");
            return Task.FromResult(new VerifiedProfilePreflight(premium, ready, reason, game?.GameId ?? "", game?.DisplayName ?? "", state, scene, driver, game?.ProcessId ?? 0, 0));
        }
        public Task<string> SelectCandidateAsync(CancellationToken token) => owner.SmartCore.SelectIncrementalCandidateAsync(token);
        /// <summary>
        /// Applies nothing and returns null if the preflight fails or the state key no longer
        /// equals the caller's baseline key.
        /// </summary>
        public async Task<SmartCoreTrial?> ApplyAsync(string actionId, string baselineKey, CancellationToken token)
        {
            var preflight = await PreflightAsync(token);
            if (!preflight.Ready || preflight.StateKey != baselineKey) return null;
            _trial = await owner.SmartCore.ApplyIncrementalTrialAsync(actionId, baselineKey, token);
            return _trial;
        }
        public async Task<bool> RestoreAsync(SmartCoreTrial trial)
        {
            var restored = await owner.SmartCore.AbandonIncrementalTrialAsync(trial, CancellationToken.None);
            // _trial is cleared only when the abandoned trial is the one this adapter applied and
            // the abandon succeeded.
            if (restored && ReferenceEquals(_trial, trial)) _trial = null;
            return restored;
        }
        public async Task<ProofRun> CaptureAsync(string phaseName, string experimentId, string actionId, string baselineKey, CancellationToken token)
        {
            // Only four phase names are accepted. Names starting with A run as Baseline and those
            // starting with B as After, so "B2" maps to ProofPhase.After.
            if (phaseName is not ("A1" or "B1" or "B2" or "A2")) throw new ArgumentException("Unknown experiment phase.");
            var initial = await PreflightAsync(token);
            if (!initial.Ready || initial.StateKey != baselineKey) throw new InvalidOperationException(initial.Reason);
            var context = new ProofOptimizationContext { ExperimentId = experimentId, BaselineStateKey = baselineKey, ChangedActionIds = [actionId], StateVerified = true };
            // The proof context names the single changed action and marks the state verified. It
            // stays in place until ReleaseAsync clears it.
            owner._automaticProofContext = context; owner._automaticProofContextProvider = () => context;
            // Cancelling either the caller's token or the lease token stops the capture.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _leaseCancellation?.Token ?? CancellationToken.None);
            return await owner.RunProofPhaseAsync(phaseName.StartsWith('A') ? ProofPhase.Baseline : ProofPhase.After, linked.Token);
        }
        public ProofComparison Compare(ProofRun baseline, ProofRun after)
            => ProofEngineService.Compare(baseline, after, null);
        public Task ReleaseAsync()
        {
            // Does nothing after a release, so repeated calls are harmless.
            if (!_owned) return Task.CompletedTask;
            owner._automaticProofContext = null; owner._automaticProofContextProvider = null; owner._automaticProofCanAdapt = false; owner._automaticProofCycleActive = false;
            if (ReferenceEquals(owner._automaticProofCts, _leaseCancellation)) owner._automaticProofCts = null;
            _leaseCancellation?.Dispose(); _leaseCancellation = null;
            // The proof baseline and after runs saved at acquire are put back, so experiment
            // captures do not replace what the user saw.
            owner.State.ProofBaseline = _before; owner.State.ProofAfter = _after; owner.RefreshProofComparison(); _owned = false;
            // If the Smart Core state cannot be captured or recovery is unresolved, automation is
            // paused by marking startup recovery failed and stopping the watchers. Otherwise the
            // watchers come back only while a game session is active.
            if (owner.SmartCore.CaptureStateKey() is null || owner.StabilityGuard.HasUnresolvedRecovery) { owner._startupRecoveryFailed = true; owner.GameWatcher.Stop(); owner.StopStutterHunt(false); owner.StopNetworkGuard(false); owner.State.StatusMessage = Lang.T("Восстановление не завершено. Новые автоматические изменения приостановлены.", "Recovery is incomplete. New automatic changes are paused."); }
            else if (owner.State.GameSession.Active) { if (_hunterWasActive) owner.StartStutterHunt(); if (_networkWasActive) owner.StartNetworkGuard(); }
            // The next automatic proof attempt is pushed 15 minutes past the release time.
            owner._nextAutomaticProofAttemptUtc = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(15); return Task.CompletedTask;
        }
    }
}
