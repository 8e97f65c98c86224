/*
 * Runs one automatic verification of a single new optimization candidate during a game session. It
 * starts or reuses the session, picks a candidate, waits for gameplay, measures a baseline with
 * the current setup kept, applies the trial, measures again and stores a verdict. While the cycle
 * runs, other members can see its state through shared fields (the cancellation source, proof
 * context, provider and adapt/active flags). The finally block resets all of those fields on every
 * exit path, abandons any trial, and sets the next attempt time 15 minutes ahead.
 */
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    private async Task<GameSessionStartResult> RunIncrementalAutomaticProofCycleAsync(GameProcessCandidate game, CancellationToken cancellationToken)
    {
        // Linking keeps the caller's cancellation in effect, while storing the source in
        // _automaticProofCts lets other code cancel just this cycle.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _automaticProofCts = cts;
        var token = cts.Token;
        _automaticProofCycleActive = true;
        _automaticProofCanAdapt = true;
        SmartCoreTrial? trial = null;
        bool lifecycleStarted = false;
        bool resultWasCommitted = false;
        // This failure result is what early exits return if the session start has not yet produced
        // a result.
        var sessionResult = new GameSessionStartResult(false, false, "");
        try
        {
            Source2GameState.EnsureIntegration(game);
            FortniteMatchState.Begin(game);
            // An already active session counts as success with the current status message, so it
            // is not started a second time.
            sessionResult = State.GameSession.Active
                ? new GameSessionStartResult(true, false, State.StatusMessage)
                : await StartGameSessionCoreAsync(token);
            // A failed start, an active StreamBoost or an armed extreme mode ends the cycle before
            // any measurement.
            if (!sessionResult.Success || State.StreamBoost.Active || _extremeArmed)
                return sessionResult;

            await RefreshSmartCoreAsync(token);
            // A candidate is selected only when premium is unlocked and auto-apply is enabled; in
            // every other case the cycle reports monitoring only.
            string? candidateId = State.IsPremiumUnlocked && State.Settings.AutoApplyOptimizationPlan
                ? await SmartCore.SelectIncrementalCandidateAsync(token)
                : null;
            if (candidateId is null)
            {
                UpdateProofAutomation(100, Lang.T("Настройка работает. Новых безопасных изменений нет — Live продолжает наблюдение.", "Setup is active. No new safe changes — Live continues monitoring."));
                return sessionResult with { Message = State.ProofAutomationStatusText };
            }

            // If gameplay is not ready, the readiness message is returned. lifecycleStarted is
            // still false, so nothing is marked inconclusive.
            var readiness = await FrameTiming.WaitForGameplayAsync(game, static _ => { }, FrameCollectorSnapshot, token);
            if (!readiness.Ready)
                return sessionResult with { Message = readiness.Message };

            // Baseline must measure the current machine state. It must not suspend
            // or roll back an existing verified optimization set merely to collect
            // a certificate that will be discarded immediately.
            _automaticProofCanAdapt = false;
            // Adaptation is turned off before live adaptation is suspended, so the baseline sees a
            // fixed machine state.
            await SmartCore.SuspendLiveAdaptiveAsync();
            string? baselineStateKey = SmartCore.CaptureStateKey();
            if (baselineStateKey is null) return sessionResult;
            string legacyStateKey = LegacyOptimizationStateKey();
            string sceneKey = DescribeRunScene(game);
            // These exits come before any phase runs and before any trial is applied, so cleanup
            // only resets shared state.
            if (string.IsNullOrWhiteSpace(sceneKey)) return sessionResult;
            var context = new ProofOptimizationContext
            {
                ExperimentId = Guid.NewGuid().ToString("N"),
                BaselineStateKey = baselineStateKey,
                ChangedActionIds = [candidateId],
                StateVerified = true
            };
            _automaticProofContext = context;
            // The later StateVerified checks read the context again through this provider, so if
            // the flag is cleared during a phase, the cycle stops.
            _automaticProofContextProvider = () => context;

            UpdateProofAutomation(12, Lang.T("Измеряем текущую настройку, сохраняя применённую оптимизацию.", "Measuring the current setup while keeping existing optimization."));
            // From this point on, any exit without a committed result marks the game inconclusive
            // in finally, unless the token was cancelled.
            lifecycleStarted = true;
            var before = await RunProofPhaseAsync(ProofPhase.Baseline, token);
            if (!before.Usable || before.OptimizationContext?.StateVerified != true) return sessionResult;
            // Live may retain the same safety behavior, but a corrupt or
            // stale state must still fail closed. Do not resume adaptation in
            // this branch: no certifying candidate has been installed yet.
            if (_automaticProofContextProvider() is not { StateVerified: true }) return sessionResult;
            trial = await SmartCore.ApplyIncrementalTrialAsync(candidateId, baselineStateKey, token);
            // A trial that is non-null but unchanged still reaches finally, where it is abandoned.
            if (trial is null || !trial.Changed) return sessionResult;
            UpdateProofAutomation(75, Lang.T("Проверяем только новое изменение; прежний план остаётся включён.", "Verifying only the new change; the existing plan stays active."));
            await Task.Delay(TimeSpan.FromSeconds(5), token);
            // Activation may roll back, or a voluntary host exit/death may
            // end the match during the warm-up delay. Never start the final
            // comparison against a moving machine or an absent run.
            if (_automaticProofContextProvider() is not { StateVerified: true } || !AutopilotGameplayGate(game).Ready)
                return sessionResult;
            var after = await RunProofPhaseAsync(ProofPhase.After, token);
            if (!after.Usable) return sessionResult;
            // The state reference is kept before the awaited evaluation, so the verdict is written
            // to the object that was current when the comparison was read.
            var stateBeforeCommit = State;
            var verdict = await SmartCore.EvaluateIncrementalTrialAsync(trial, State.ProofComparison, token);
            stateBeforeCommit.SmartVerdict = verdict;
            // The game is marked completed only when the comparison is comparable and not
            // inconclusive.
            if (State.ProofComparison.Comparable && !State.ProofComparison.Inconclusive)
                ProofAutomation.MarkCompleted(game);
            else
                ProofAutomation.MarkInconclusive(game);
            resultWasCommitted = true;
            UpdateProofAutomation(100, Lang.T("Проверка нового изменения: ", "New change verification: ") + State.SmartVerdict.Title);
            return sessionResult with { Message = State.ProofAutomationStatusText };
        }
        catch (OperationCanceledException)
        {
            // After cancellation the linked token is cancelled, so finally skips inconclusive
            // marking but still abandons the trial.
            return sessionResult with { Message = Lang.T("Проверка отменена; прежняя настройка сохранена.", "Verification cancelled; existing setup is kept.") };
        }
        catch (Exception ex)
        {
            Log.Error("Incremental automatic verification failed", ex);
            return sessionResult with { Message = Lang.T("Проверка приостановлена; игровая настройка остаётся под защитой.", "Verification paused; game setup remains protected.") };
        }
        finally
        {
            if (lifecycleStarted && !resultWasCommitted && !token.IsCancellationRequested)
                ProofAutomation.MarkInconclusive(game);
            if (trial is not null)
            {
                // CancellationToken.None lets the restore run even after cancellation. A restore
                // failure is logged rather than thrown, so the remaining cleanup still runs.
                try { await SmartCore.AbandonIncrementalTrialAsync(trial, CancellationToken.None); }
                catch (Exception ex) { Log.Error("Trial restore is pending crash recovery", ex); }
            }
            // If there is no readable state key or recovery is still unresolved, further automatic
            // changes are blocked and game watching stops.
            if (SmartCore.CaptureStateKey() is null || StabilityGuard.HasUnresolvedRecovery)
            {
                _startupRecoveryFailed = true;
                GameWatcher.Stop();
                State.StatusMessage = Lang.T("Восстановление не завершено. Новые автоматические изменения приостановлены.",
                    "Recovery is incomplete. New automatic changes are paused.");
            }
            _automaticProofContext = null;
            _automaticProofContextProvider = null;
            _automaticProofCanAdapt = false;
            _automaticProofCycleActive = false;
            State.ProofAutomationActive = false;
            // The shared source is cleared only if it still belongs to this cycle, so a newer
            // cycle's source is not dropped.
            if (ReferenceEquals(_automaticProofCts, cts)) _automaticProofCts = null;
            _nextAutomaticProofAttemptUtc = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(15);
            // The match state ends only when the session is over. Otherwise the stutter and
            // network monitors are started.
            if (!State.GameSession.Active) FortniteMatchState.End(game);
            if (State.GameSession.Active)
            {
                StartStutterHunt();
                StartNetworkGuard();
            }
        }
    }
}
