using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    // Runs one proof phase (Baseline "before", After, or the noise-floor calibration) against the selected game.
    // It pauses live adaptation, the stutter hunt and the network guard, prepares the system, then measures.
    // A usable run is stored; a usable After run without an optimization context also gets a Smart Core verdict.
    public async Task<ProofRun> RunProofPhaseAsync(ProofPhase phase, CancellationToken cancellationToken = default)
    {
        GameProcessCandidate? target = State.SelectedGameProcess;
        if (target == null)
        {
            State.StatusMessage = Lang.T("Выберите запущенную игру.", "Pick a running game.");
            return new ProofRun { Phase = phase, Outcome = ProofRunOutcome.Failed };
        }

        ProofMethodology methodology = ProofMethodologyForSettings();
        // A new linked source replaces any left over. Either exit path disposes it and sets it to
        // null, so at most one is ever held.
        _proofCts?.Dispose();
        _proofCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Captured before StopStutterHunt clears it, so the exit paths can tell whether to hand
        // the hunt back.
        bool resumeHunter = StutterHunter.Active;

        // A left-over session stutter-hunt could wake a background app mid-measurement. Hold it for the run and
        // hand it back afterwards if a live session is still active.
        await SmartCore.SuspendLiveAdaptiveAsync();
        StopStutterHunt(false);
        StopNetworkGuard(false);
        try
        {
            // Only cancellation is caught here. Any other preparation failure leaves the hunt and
            // the guard stopped and the session suspended.
            await PrepareProofPhaseAsync(phase, target, _proofCts.Token);
        }
        catch (OperationCanceledException)
        {
            var cancelledRun = new ProofRun
            {
                Phase = phase,
                Outcome = ProofRunOutcome.Cancelled,
                Message = Lang.T("Замер отменён.", "Measurement cancelled.")
            };
            State.ProofState = new ProofEngineState
            {
                IsRunning = false,
                Phase = phase,
                StatusText = ProofOutcomeText(cancelledRun)
            };
            State.StatusMessage = ProofOutcomeText(cancelledRun);
            _proofCts.Dispose();
            _proofCts = null;
            // Resume only if the hunter was active before the run. With no live session and an
            // uncancelled caller token, the whole session is restarted. With a session still live,
            // only the hunt is restarted. If the caller cancelled, the session stays down.
            if (resumeHunter
                && !State.GameSession.Active
                && !cancellationToken.IsCancellationRequested)
                await StartGameSessionCoreAsync(CancellationToken.None);
            else if (resumeHunter && State.GameSession.Active)
                StartStutterHunt(null);
            // The guard is restarted on the cancel path no matter what it was doing before. The
            // other exit paths restart it as well.
            StartNetworkGuard();
            return cancelledRun;
        }

        var phaseProgress = new Progress<ProofEngineState>(state => State.ProofState = state);
        string phaseTitle = phase switch
        {
            ProofPhase.Baseline => Lang.T("Замер «До»", "Before measurement"),
            ProofPhase.NoiseCheck => Lang.T("Калибровка шума", "Noise calibration"),
            _ => Lang.T("Замер «После»", "After measurement")
        };
        State.ProofState = new ProofEngineState
        {
            IsRunning = true,
            Phase = phase,
            PhaseText = phaseTitle,
            RemainingSeconds = methodology.TotalSeconds,
            StatusText = phase == ProofPhase.NoiseCheck
                ? Lang.T("Замер без изменений в системе — играйте как обычно.",
                    "A run with nothing changed in the system — just keep playing.")
                : Lang.T("Запускаем замер — переключитесь в игру.", "Starting the run — switch to the game.")
        };

        bool finished = false;
        try
        {
            ProofRun run = await Proof.RunAsync(target, phase, methodology,
                // The target's total VRAM in MB, when it is known.
                State.Hardware.GpuVramGb > 0 ? State.Hardware.GpuVramGb * 1024d : null,
                phaseProgress, _proofCts.Token,
                _automaticProofContext, _automaticProofContextProvider);
            _proofRun = run;
            if (run.Usable)
            {
                // A new usable baseline clears the old After run, because the After no longer
                // pairs with it. A failed run leaves both stored runs as they were.
                if (phase == ProofPhase.Baseline)
                {
                    State.ProofBaseline = run;
                    State.ProofAfter = null;
                }
                else if (phase == ProofPhase.After)
                {
                    State.ProofAfter = run;
                }
            }

            RefreshProofComparison();
            // History keeps the first 12 usable runs, in the order storage returns them.
            ReplaceCollection(State.ProofHistory, ProofStorage.Load().Where(item => item.Usable).Take(12).ToList());

            // Smart Core verdict — only for a usable After run that carries no optimization context.
            if (phase == ProofPhase.After && run.Usable && run.OptimizationContext == null)
            {
                await EvaluateSmartCoreAsync(_proofCts.Token);
                // Fire-and-forget, so the run returns without waiting on telemetry. Faults from it
                // are not observed here.
                _ = PublishProofTelemetryInBackgroundAsync(_automaticProofCycleActive);
            }

            State.ProofState = new ProofEngineState
            {
                IsRunning = false,
                Phase = phase,
                ProgressPercent = run.Usable ? 100 : 0,
                PhaseText = run.Usable ? run.PhaseTitle : Lang.T("Замер не состоялся", "The run did not complete"),
                StatusText = ProofOutcomeText(run)
            };
            State.StatusMessage = ProofOutcomeText(run);
            finished = true;
            return run;
        }
        finally
        {
            _proofCts?.Dispose();
            _proofCts = null;
            if (!finished)
            {
                State.ProofState = new ProofEngineState
                {
                    IsRunning = false,
                    Phase = phase,
                    PhaseText = Lang.T("Замер не состоялся", "The run did not complete"),
                    StatusText = Lang.T("Замер не состоялся", "The run did not complete")
                };
            }
            // The cancel path may restart the whole session, but every exit from the run itself
            // only resumes the hunt when a session is still live.
            if (resumeHunter && State.GameSession.Active)
                StartStutterHunt(null);
            StartNetworkGuard();
        }
    }
}
