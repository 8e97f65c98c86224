using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Proof Engine end-to-end: baseline run → apply next change → after run → verdict.
/// Lives in its own partial so the core runtime file stays readable.
/// </summary>
public sealed partial class AppServices
{
    private void RefreshProofComparison()
    {
        // The game path for the noise lookup prefers the live selection, then the after run, then
        // the baseline. With none of them set, an empty path is passed on.
        string executable = State.SelectedGameProcess?.ExecutablePath
                            ?? State.ProofAfter?.GameExecutable
                            ?? State.ProofBaseline?.GameExecutable
                            ?? "";
        ProofNoiseFloor noise = ProofStorage.NoiseFor(executable, ProofMethodologyForSettings());
        State.ProofNoise = noise;

        ProofComparison comparison = ProofEngineService.Compare(State.ProofBaseline, State.ProofAfter, noise);
        State.ProofComparison = comparison;

        // Deltas are replaced even when the comparison is not comparable, so stale rows from an
        // earlier pair never stay on screen.
        ReplaceCollection(State.ProofDeltas, comparison.Deltas);
        // A payload is built only when both runs exist and compare. Otherwise the payload is
        // cleared and the preview shows its empty form, so the user never sees JSON for a pair
        // that cannot be judged.
        if (comparison.Comparable && comparison.Baseline is not null && comparison.After is not null)
        {
            State.ProofTelemetryPayload = ProofTelemetry.BuildPayload(comparison, State.Hardware, State.SelectedGameProcess,
                State.SmartPlan, State.SmartVerdict, SmartCore.LastEvaluatedActions);
            State.ProofTelemetryPreviewText = ProofTelemetry.Preview(State.ProofTelemetryPayload);
        }
        else
        {
            State.ProofTelemetryPayload = null;
            State.ProofTelemetryPreviewText = ProofTelemetry.Preview(null);
        }
    }

    /// <summary>Records the user's choice about anonymous results: consent version 1 when on, 0 when off.</summary>
    public void SetProofTelemetryEnabled(bool enabled)
    {
        State.Settings.TelemetryEnabled = enabled;
        // Turning sending off drops the consent version to 0 and empties the pending queue, so
        // nothing gathered under earlier consent leaves later.
        State.Settings.ProofTelemetryConsentVersion = enabled ? 1 : 0;
        if (!enabled) ProofTelemetry.ClearPendingQueue();
        State.ProofTelemetryStatusText = enabled
            ? Lang.T("Анонимная отправка включена. Отправляется только показанный ниже JSON.", "Anonymous sending is on. Only the JSON shown below is sent.")
            : Lang.T("Отправка выключена. Очередь неотправленных результатов очищена.", "Sending is off. The pending-results queue was cleared.");
        // Settings are saved last, after the queue is cleared and the status text is set.
        SaveSettings();
    }

    /// <summary>Builds the exact anonymous JSON, always records it locally, and sends only when consented.</summary>
    private async Task UpdateProofTelemetryAsync(bool automaticCycle, CancellationToken cancellationToken)
    {
        // Without a comparable pair there is nothing to record, and the previous payload and
        // preview are left as they are.
        if (!State.ProofComparison.Comparable) return;

        ProofTelemetryPayload payload = ProofTelemetry.BuildPayload(State.ProofComparison, State.Hardware, State.SelectedGameProcess,
            State.SmartPlan, State.SmartVerdict, SmartCore.LastEvaluatedActions, automaticCycle);
        // The payload and preview are stored before the consent check, so the user can inspect the
        // exact JSON even while sending is off.
        State.ProofTelemetryPayload = payload;
        State.ProofTelemetryPreviewText = ProofTelemetry.Preview(payload);

        // Consent is checked after the local record is made; without it the method returns before
        // anything is queued or submitted.
        if (!ProofTelemetryConsentGranted)
        {
            State.ProofTelemetryStatusText = Lang.T("Результат подготовлен, но не отправлен: анонимная отправка выключена.", "The result is ready but was not sent: anonymous sending is off.");
            return;
        }

        ProofTelemetrySubmitResult result = await ProofTelemetry.QueueAndSubmitAsync(payload, cancellationToken);
        State.ProofTelemetryStatusText = result.Message;
        if (result.Success)
            Log.Success(Lang.T("Proof Engine: результат отправлен", "Proof Engine: result sent"), payload.SubmissionId);
    }

    /// <summary>
    /// Two quiet NoiseCheck runs in the same state. The comparison point for every future verdict:
    /// a change below this spread is noise, and the app will say so instead of crowing about it.
    /// </summary>
    public async Task<ProofNoiseFloor?> RunNoiseCalibrationAsync()
    {
        if (State.SelectedGameProcess is null)
        {
            State.StatusMessage = Lang.T("Выберите запущенную игру.", "Pick a running game.");
            return null;
        }

        // Both calibration runs use the NoiseCheck phase, so they are taken in the same
        // unoptimized state and their spread reflects noise only.
        ProofRun first = await RunProofPhaseAsync(ProofPhase.NoiseCheck);
        // The second run starts only when the first is usable. Either failure returns null and
        // saves nothing.
        if (!first.Usable)
        {
            State.StatusMessage = Lang.T("Калибровка прервана на первом замере.", "Calibration stopped on the first run.");
            return null;
        }
        ProofRun second = await RunProofPhaseAsync(ProofPhase.NoiseCheck);
        if (!second.Usable)
        {
            State.StatusMessage = Lang.T("Калибровка прервана на втором замере.", "Calibration stopped on the second run.");
            return null;
        }

        // The floor is saved before the refresh, so the refresh reads the new floor from storage.
        ProofNoiseFloor floor = ProofStorage.SaveNoise(ProofEngineService.MeasureNoise(first, second));
        RefreshProof();
        State.StatusMessage = floor.SummaryText;
        Log.Success(Lang.T("Шум замера измерен", "Measurement noise captured"),
            Lang.T($"{floor.GameName}: ±{floor.AverageFpsSpread:0.#}% по среднему FPS, калибровок: {floor.Calibrations}",
                $"{floor.GameName}: ±{floor.AverageFpsSpread:0.#}% on average FPS, calibrations: {floor.Calibrations}"));
        return floor;
    }

    /// <summary>
    /// A run is only meaningful in one state, and the user should not have to switch it by hand:
    /// the baseline is measured without game mode, the after run with it. Skipped when the session
    /// is already in the required state, and never fatal — a run measures whatever state results.
    /// </summary>
    private async Task PrepareProofPhaseAsync(ProofPhase phase, GameProcessCandidate game, CancellationToken cancellationToken)
    {
        // An autopilot cycle prepares the session state itself.
        if (_automaticProofContext is not null && _automaticProofCycleActive) return;

        try
        {
            // Baseline and NoiseCheck both need game mode off. If no session is active, the method
            // returns at once and skips the settle delay.
            if (phase is ProofPhase.Baseline or ProofPhase.NoiseCheck)
            {
                if (!State.GameSession.Active) return;
                State.ProofState = new ProofEngineState
                {
                    IsRunning = true,
                    Phase = phase,
                    StatusText = Lang.T("Снимаем игровой режим — базовый замер должен быть без оптимизации.", "Stopping game mode — the baseline has to be measured without optimization.")
                };
                await StopGameSessionAsync(cancellationToken);
            }
            else
            {
                // A session already running for this exact process is reused. A session for
                // another process is stopped first so the after run measures the right game.
                if (State.GameSession.Active && State.GameSession.ProcessId == game.ProcessId) return;
                if (State.GameSession.Active) await StopGameSessionAsync(cancellationToken);
                State.ProofState = new ProofEngineState
                {
                    IsRunning = true,
                    Phase = phase,
                    StatusText = Lang.T("Включаем игровой режим — контрольный замер должен идти с оптимизацией.", "Starting game mode — the after run has to be measured with optimization.")
                };
                // Inside the autopilot cycle the core start is called directly, because the public
                // start refuses while the cycle is active.
                GameSessionStartResult started = _automaticProofCycleActive
                    ? await StartGameSessionCoreAsync(cancellationToken)
                    : await StartGameSessionAsync(cancellationToken);
                // A failed start is only logged; the after run then measures whatever state is on.
                if (!started.Success)
                    Log.Warning(Lang.T("Игровой режим для замера «после» не запустился", "Game mode for the after run did not start"), started.Message);
            }

            // Let the state land before measuring it.
            await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the run stops; every other failure is swallowed below.
            throw;
        }
        catch (Exception ex)
        {
            // Never fatal: the run measures whatever state is actually on.
            Log.Warning(Lang.T("Не удалось подготовить систему к замеру", "The system could not be prepared for the run"), ex.Message);
        }
    }

    /// <summary>
    /// Starts the stutter hunter for the selected game when it is enabled and the frame source is ready.
    /// </summary>
    private void StartStutterHunt(AppSettings? sessionSettings = null)
    {
        // Settings precedence: explicit argument, then the active session's settings, then the
        // global settings.
        AppSettings settings = sessionSettings ?? _activeGameSessionSettings ?? State.Settings;
        if (!settings.EnableStutterHunter) return;
        GameProcessCandidate? game = State.SelectedGameProcess;
        if (game is null) return;
        if (!Proof.ProbeSource().Ready) return;
        // Gigabytes are converted to megabytes, for example 8 GB gives 8192 MB. A zero or negative
        // size passes null rather than 0.
        StutterHunter.SetVramTotalMb(State.Hardware.GpuVramGb > 0 ? State.Hardware.GpuVramGb * 1024d : null);
        StutterHunter.Start(game, FrameTiming, () => State.LiveLatency, settings.StutterRescueWhitelist);
    }

    private void StopStutterHunt(bool keepReport)
    {
        if (!StutterHunter.Active) return;
        if (keepReport) State.StutterReport = StutterHunter.BuildReport();
        StutterHunter.Stop();
    }

    /// <summary>
    /// Starts the network guard for the selected game. The session baseline comes from the last
    /// internet test, falling back to the measured plan rates.
    /// </summary>
    private void StartNetworkGuard()
    {
        if (!State.IsPremiumUnlocked || !State.Settings.EnableNetworkGuard) return;
        GameProcessCandidate? game = State.SelectedGameProcess;
        if (game is null) return;
        // The last internet test's rates win. Each missing rate falls back separately to the
        // measured plan value.
        InternetTestResult? baseline = State.LastInternetTest;
        NetworkGuard.Start(game,
            baseline?.DownloadMbps ?? State.Settings.MeasuredDownloadMbps,
            baseline?.UploadMbps ?? State.Settings.MeasuredUploadMbps);
        // The previous report is cleared when the guard starts, so a report always belongs to one
        // guard session.
        State.NetworkGuardReport = null;
    }

    /// <summary>Tears the guard down. The report survives the session; a fresh
    /// report replaces it when the guard starts again.</summary>
    private void StopNetworkGuard(bool keepReport)
    {
        if (!NetworkGuard.Active) return;
        if (keepReport) State.NetworkGuardReport = NetworkGuard.BuildReport();
        NetworkGuard.Stop();
    }

    /// <summary>
    /// Holds back the process the network guard found competing with the game, when shaping is
    /// enabled and nothing else is adapting or measuring. Nothing is done without a target.
    /// </summary>
    private async Task ApplyNetworkGuardShapingAsync(CancellationToken cancellationToken)
    {
        // Shaping waits while live adaptation holds, while a proof run is measuring, or during an
        // autopilot phase that must not adapt, so a measured run is not disturbed.
        if (SmartCore.LiveAdaptive.Holding || Proof.IsRunning || (_automaticProofCycleActive && !_automaticProofCanAdapt)) return;
        if (!NetworkGuard.Active || !State.IsPremiumUnlocked) return;
        if (!State.Settings.EnableNetworkGuardShaping) return;

        NetworkShapeTarget? target = NetworkGuard.TryGetShapeTarget();
        if (target is null) return;

        // The target is marked before the apply call, so it is marked even when the apply does not
        // succeed.
        NetworkGuard.MarkShaped(target.ProcessName);
        if (await SmartCore.ApplyNetworkShapeAsync(target, cancellationToken))
            Log.Success(Lang.T($"Сетевой сторож придержал {target.ProcessName}", $"Network Guard held back {target.ProcessName}"),
                Lang.T($"Совпал со скачками {target.Occurrences} раза · {target.Evidence}", $"Matched {target.Occurrences} spikes · {target.Evidence}"));
    }

    public ProofMethodology ProofMethodologyForSettings() => ProofMethodology.WithDuration(State.Settings.ProofDurationSeconds);

    private async Task PublishProofTelemetryInBackgroundAsync(bool automaticCycle)
    {
        // No cancellation token is passed, so a background send is not stopped by cancelling the
        // run. Any failure only logs a warning.
        try { await UpdateProofTelemetryAsync(automaticCycle, CancellationToken.None); }
        catch (Exception ex) { Log.Warning("Фоновая отправка Proof Engine не выполнена", ex.Message); }
    }

    public void CancelProof()
    {
        // Cancel may throw on a disposed source; that is ignored because cancelling is
        // best-effort.
        try { _proofCts?.Cancel(); } catch { }
    }

    public void CancelProofAutopilot()
    {
        if (!_automaticProofCycleActive) return;
        try { _automaticProofCts?.Cancel(); } catch { }
        // The current run is cancelled too, so the autopilot stops mid-measurement instead of
        // finishing the phase.
        CancelProof();
        State.ProofAutomationStatusText = Lang.T("Автопилот отменяется…", "Autopilot is cancelling…");
        State.StatusMessage = State.ProofAutomationStatusText;
    }

    public void ClearProof()
    {
        // Storage is cleared first, then the in-memory runs, and only then the comparison is
        // recomputed, so the view is rebuilt from an empty state.
        ProofStorage.Clear();
        State.ProofBaseline = null;
        State.ProofAfter = null;
        State.ProofHistory.Clear();
        RefreshProofComparison();
        State.ProofState = new ProofEngineState();
        State.StatusMessage = Lang.T("Журнал замеров очищен.", "The measurement log has been cleared.");
    }

    /// <summary>Plain-language outcome for a run, used in status text and reports.</summary>
    public static string ProofOutcomeText(ProofRun run) => run.Outcome switch
    {
        ProofRunOutcome.Completed => $"{run.PhaseTitle}: {run.SummaryText}",
        ProofRunOutcome.Cancelled => Lang.T("Замер отменён — данные не сохранены.", "Run cancelled — nothing was saved."),
        ProofRunOutcome.GameExited => Lang.T("Игра закрылась во время замера. Запустите её и повторите.", "The game closed mid-run. Start it and try again."),
        ProofRunOutcome.NeedsElevation => Lang.T("Нужен запуск от администратора: замер кадров идёт через ETW.", "Administrator rights are required: frame capture goes through ETW."),
        ProofRunOutcome.SourceUnavailable => run.Message,
        ProofRunOutcome.InsufficientData => run.Message,
        ProofRunOutcome.TooShort => run.Message,
        _ => string.IsNullOrWhiteSpace(run.Message) ? Lang.T("Замер не удался.", "The measurement failed.") : run.Message
    };

    /// <summary>
    /// A negative percentage marks an unknown value and is shown as a dash.
    /// </summary>
    private static string FormatCpu(double percent) => percent < 0 ? "—" : $"{percent:0.#}%";

    private static string FormatRam(long bytes)
    {
        if (bytes <= 0) return "—";
        double mb = bytes / 1024d / 1024d;
        // Below 1024 MB the value is shown in whole megabytes, for example 512 MB; from 1024 MB up
        // it is shown in gigabytes, for example 1536 MB shows as 1.5 GB.
        return mb < 1024 ? $"{mb:0} {Lang.T("МБ", "MB")}" : $"{mb / 1024:0.0} {Lang.T("ГБ", "GB")}";
    }
}
