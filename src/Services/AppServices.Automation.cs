using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    public async Task<GameSessionStartResult> StartGameSessionAsync(CancellationToken cancellationToken = default)
    {
        // Starting is refused while the service is busy with a pending shutdown, and also while
        // the automatic cycle runs, so two paths never start sessions at once.
        if (GameCoreNeedsShutdown && State.IsBusy)
            return new GameSessionStartResult(false, false, Lang.T("Дождитесь запуска Gamecore X.", "Wait for Gamecore X to start."));
        if (_automaticProofCycleActive)
            return new GameSessionStartResult(false, false, Lang.T("Автоматический цикл Proof Engine уже выполняется.", "The automatic Proof Engine cycle is already running."));
        GameProcessCandidate? runningGame = State.SelectedGameProcess;

        // The public start becomes the learning cycle only when every gate holds: not armed,
        // premium, a supported game, no active session, the cycle due, and the frame source ready.
        if (!State.GameCoreArmed && runningGame is not null
            && State.IsPremiumUnlocked && SupportsMatchAwareAutopilot(runningGame)
            && !State.GameSession.Active
            && ProofAutomation.ShouldRun(runningGame, State.Settings)
            && Proof.ProbeSource().Ready)
        {
            return await RunAutomaticProofCycleAsync(runningGame, cancellationToken);
        }

        // The selected game's match tracking begins before the session starts.
        if (runningGame is not null)
        {
            // The Source 2 integration is ensured only when not armed. Fortnite tracking begins
            // for any selected game, so match phases are known from session start.
            if (!State.GameCoreArmed) Source2GameState.EnsureIntegration(runningGame);
            FortniteMatchState.Begin(runningGame);
        }
        return await StartGameSessionCoreAsync(cancellationToken);
    }

    private Task<GameSessionStartResult> RunAutomaticProofCycleAsync(
        GameProcessCandidate game, CancellationToken cancellationToken)
        => RunIncrementalAutomaticProofCycleAsync(game, cancellationToken);

    /// <summary>Sets the user-visible status for one measured phase of the learning cycle.</summary>
    private void UpdateProofAutomation(double progress, string message)
    {
        State.ProofAutomationActive = true;
        State.ProofAutomationProgress = progress;
        State.ProofAutomationStatusText = message;
        State.StatusMessage = message;
    }

    private Task<bool> OnGameDetectedAsync(GameProcessCandidate candidate)
        => HandleAutomaticGameDetectionAsync(candidate);

    /// <summary>
    /// A crash mid-session leaves the system partly optimized; the next start returns the stream
    /// mode's cores and priorities and the game session's settings.
    /// </summary>
    private async Task RecoverInterruptedSessionAsync()
    {
        try
        {
            // Stream mode is recovered before the game session. Its count only shapes the status
            // text when there is no session to report.
            int streamProcesses = StreamBoost.RecoverAfterCrash();
            string? restored = await GameSession.RecoverAfterCrashAsync();
            if (restored is null)
            {
                if (streamProcesses > 0)
                    State.StatusMessage = Lang.T("Ядра и приоритеты возвращены после прерванного стрим-режима", "Cores and priorities were restored after an interrupted stream mode");
                return;
            }

            Log.Success(Lang.T("Восстановлено после прерванной игровой сессии", "Recovered from an interrupted game session"), restored);
            State.StatusMessage = Lang.T(
                "Настройки игры возвращены после прерванной сессии",
                "Game settings were restored after an interrupted session");
        }
        catch (Exception ex)
        {
            // A failed recovery is logged, not thrown, so startup continues.
            Log.Warning("Не удалось прибрать следы прерванной игровой сессии", ex.Message);
        }
    }

    /// <summary>
    /// Runs the game watcher only when something needs it and no recovery is outstanding.
    /// </summary>
    public void RefreshGameWatcher()
    {
        if (App.IsSmokeTest) return;
        // Any outstanding or failed startup recovery stops the watcher, so nothing new is
        // optimized on top of an unknown system state.
        if (_gameCoreClosing || !_startupRecoveryFinished || _startupRecoveryFailed
            || StabilityGuard.HasUnresolvedRecovery)
        {
            // An unverifiable recovery is the strongest reason to stay away from the system.
            GameWatcher.Stop();
            return;
        }
        // The watcher runs only when something would act on a detected game: the armed state,
        // auto-start, or the premium autopilot.
        if (State.GameCoreArmed || State.Settings.AutoStartGameSession
            || (State.IsPremiumUnlocked && State.Settings.EnableAutomaticProofCycle))
            GameWatcher.Start();
        else
            GameWatcher.Stop();
    }

    /// <summary>The match phase the smart plan is currently acting on, or null when unknown.</summary>
    private bool? CurrentMatchPhase()
    {
        int processId = State.GameSession.ProcessId;
        // The session's process is looked up in the selection first, then among the candidates. If
        // it is in neither, the phase is unknown.
        GameProcessCandidate? game = State.SelectedGameProcess?.ProcessId == processId
            ? State.SelectedGameProcess
            : State.GameCandidates.FirstOrDefault(candidate => candidate.ProcessId == processId);
        return game is null ? null : MatchPhaseFor(game);
    }

    /// <summary>
    /// Whether a match-capable game is currently in a round. Unsupported games and any source
    /// trouble answer "unknown".
    /// </summary>
    private bool? MatchPhaseFor(GameProcessCandidate game)
    {
        if (!SupportsMatchAwareAutopilot(game)) return null;
        try
        {
            // Only Fortnite is routed by id; every other supported id (cs2 and dota2) goes to the
            // Source 2 reader. Any exception reads as an unknown phase.
            return game.GameId.Equals("fortnite", StringComparison.OrdinalIgnoreCase)
                ? FortniteMatchState.MatchActive(game)
                : Source2GameState.MatchActive(game);
        }
        catch { return null; }
    }

    /// <summary>
    /// The scene part of an experience key — match plus the game's own map, with the display
    /// geometry appended when known. Empty outside a match or when the game publishes no readable
    /// map, so the key falls back to process identity.
    /// </summary>
    private string DescribeRunScene(GameProcessCandidate game)
    {
        if (game.GameId.Equals("fortnite", StringComparison.OrdinalIgnoreCase))
        {
            // Fortnite tracking is begun before reading the phase, in case it was not started for
            // this game yet. A failure is ignored.
            try { FortniteMatchState.Begin(game); } catch { }
        }
        bool? matchActive = MatchPhaseFor(game);
        // Lobby and unknown phases both give an empty scene, so menu runs share the
        // process-identity key.
        if (matchActive is not true) return "";
        List<string> parts = ["match"];
        string map = game.GameId.Equals("fortnite", StringComparison.OrdinalIgnoreCase)
            ? FortniteMatchState.SceneEpochPart(game)
            : Source2GameState.Scene(game);
        if (string.IsNullOrWhiteSpace(map)) return "";   // match with no map → no scene part
        parts.Add(map);
        HardwareProfile hardware = State.Hardware;
        // Geometry is added only when both dimensions are known. Example:
        // "match|mapname|1920x1080@144".
        if (hardware.ScreenWidth > 0 && hardware.ScreenHeight > 0)
            parts.Add($"{hardware.ScreenWidth}x{hardware.ScreenHeight}@{hardware.RefreshRate}");
        return string.Join("|", parts);
    }

    /// <summary>Status string for a match-capable game's current phase; empty otherwise.</summary>
    private static string MatchPhaseText(bool? matchActive) => matchActive switch
    {
        true => Lang.T("Матч-режим · идёт бой, фон придержан", "Match mode · in a round, background held"),
        false => Lang.T("Матч-режим · меню, фон отпущен", "Match mode · in menu, background released"),
        _ => ""
    };

    /// <summary>
    /// Holds a pending autopilot action until the game is in its lobby. A running match is waited
    /// out up to the match patience, an unknown phase up to the short patience; either timeout
    /// defers the new change while the working setup is kept.
    /// </summary>
    private async Task<LobbyWait> WaitForLobbyAsync(
        GameProcessCandidate game, int progress, CancellationToken cancellationToken)
    {
        // The liveness check asks whether a candidate can still be built for the same process id;
        // if not, the wait ends as GameClosed.
        LobbyWait wait = await AwaitLobbyAsync(
            () => MatchPhaseFor(game),
            () => GameDiscovery.TryCreateCandidate(game.ProcessId) is not null,
            message => UpdateProofAutomation(progress, message),
            pollInterval: TimeSpan.FromSeconds(4),
            matchPatience: MatchPatience,
            unknownPatience: UnknownPhasePatience,
            now: () => DateTimeOffset.UtcNow,
            cancellationToken);

        // A game that closed is not a deferral.
        if (wait == LobbyWait.TimedOut)
            UpdateProofAutomation(progress, Lang.T("Безопасное окно не наступило — новое изменение можно отложить; рабочая настройка сохранена.", "No safe window yet — the new change can be deferred; working setup is kept."));
        else if (wait == LobbyWait.PhaseUnknown)
            UpdateProofAutomation(progress, Lang.T("Фаза игры неизвестна — проверка нового изменения отложена.", "Gameplay phase is unknown — verification of a new change is deferred."));
        return wait;
    }

    /// <summary>Self-check for the lobby wait's four outcomes, on injected clocks.</summary>
    public static IReadOnlyList<string> SelfCheckLobbyWait()
        => Task.Run(SelfCheckLobbyWaitAsync).GetAwaiter().GetResult();

    private static async Task<IReadOnlyList<string>> SelfCheckLobbyWaitAsync()
    {
        List<string> failures = [];
        TimeSpan tick = TimeSpan.FromMilliseconds(1);

        void Require(bool condition, string failure)
        {
            if (!condition) failures.Add(failure);
        }

        DateTimeOffset clock = DateTimeOffset.UnixEpoch;
        // Every call to the fake clock adds 15 seconds, so time advances per poll. The 1 ms poll
        // interval keeps the check fast.
        DateTimeOffset Now() => clock += TimeSpan.FromSeconds(15);

        int polls = 0;
        // Four round reports and then a lobby must end in Lobby, and only after the fifth poll.
        LobbyWait wait = await AwaitLobbyAsync(
            () => polls++ < 4, () => true, null,
            tick, matchPatience: TimeSpan.FromMinutes(12), unknownPatience: TimeSpan.FromSeconds(45),
            now: Now, CancellationToken.None);
        Require(wait == LobbyWait.Lobby, $"Ожидание лобби вернуло {wait} вместо лобби");
        Require(polls >= 5, "Ожидание закончилось раньше конца матча");

        // A queue toggled just before observation is ready on the first probe.
        clock = DateTimeOffset.UnixEpoch;
        polls = 0;
        wait = await AwaitLobbyAsync(() => polls++ < 1 ? false : null, () => true, null,
            tick, TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(45), Now, CancellationToken.None);
        Require(wait == LobbyWait.Lobby && polls == 1, "В лобби ожидание не завершилось сразу");

        // A round with no end in sight ends the wait at the match patience.
        clock = DateTimeOffset.UnixEpoch;
        // A match that never ends must time out once the fake clock passes 12 minutes.
        wait = await AwaitLobbyAsync(() => true, () => true, null,
            tick, TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(45), Now, CancellationToken.None);
        Require(wait == LobbyWait.TimedOut, $"Бесконечный матч дал {wait} вместо истечения терпения");

        clock = DateTimeOffset.UnixEpoch;
        // A silent phase must end as PhaseUnknown at the 45-second patience, well under the match
        // patience.
        wait = await AwaitLobbyAsync(() => null, () => true, null,
            tick, TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(45), Now, CancellationToken.None);
        Require(wait == LobbyWait.PhaseUnknown, $"Молчащая фаза дала {wait}");
        Require(clock - DateTimeOffset.UnixEpoch < TimeSpan.FromMinutes(12),
            "Молчащая фаза держала ожидание как настоящий матч");

        // A round that was seen once and then went silent is waited out like a match.
        clock = DateTimeOffset.UnixEpoch;
        int seen = 0;
        // One round report followed by silence must keep waiting for the full 12 minutes.
        wait = await AwaitLobbyAsync(() => seen++ == 0 ? true : null, () => true, null,
            tick, TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(45), Now, CancellationToken.None);
        Require(wait == LobbyWait.TimedOut, $"Пропавший сигнал матча дал {wait} вместо ожидания как за матч");
        Require(clock - DateTimeOffset.UnixEpoch >= TimeSpan.FromMinutes(12),
            "Пропавший сигнал матча сократил ожидание до короткого терпения");

        clock = DateTimeOffset.UnixEpoch;
        // A closed game must win even while a round is reported.
        wait = await AwaitLobbyAsync(() => true, () => false, null,
            tick, TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(45), Now, CancellationToken.None);
        Require(wait == LobbyWait.GameClosed, $"Закрытая игра дала {wait}");
        return failures;
    }

    /// <summary>
    /// Polls a match-capable game's phase until it reaches the lobby, the game closes, or the
    /// patience runs out. Once a round has been seen, only the match patience ends the wait.
    /// </summary>
    internal static async Task<LobbyWait> AwaitLobbyAsync(
        Func<bool?> phase, Func<bool> gameAlive, Action<string>? announce,
        TimeSpan pollInterval, TimeSpan matchPatience, TimeSpan unknownPatience, Func<DateTimeOffset> now,
        CancellationToken cancellationToken)
    {
        DateTimeOffset started = now();
        bool announced = false;
        bool sawMatch = false;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Game life outranks a stale phase signal.
            if (!gameAlive()) return LobbyWait.GameClosed;
            bool? phaseNow = phase();
            if (phaseNow == false)
            {
                // The lobby is returned before any patience check, so a lobby seen on the first
                // probe ends the wait at once.
                return LobbyWait.Lobby;
            }
            // Elapsed time comes from the injected clock, not from the delay, so tests can jump
            // ahead.
            TimeSpan waited = now() - started;
            if (phaseNow == true)
            {
                sawMatch = true;
                if (waited >= matchPatience) return LobbyWait.TimedOut;
                if (!announced)
                {
                    // The announcement runs once per wait, not on every poll.
                    announced = true;
                    announce?.Invoke(Lang.T("Автопилот ждёт конца матча: настройки применяются в лобби, а не в бою.", "Autopilot is waiting for the match to end: settings are applied in the lobby, not mid-round."));
                }
            }
            else
            {
                // An observed round is not abolished by a silent data source: after sawMatch only
                // the match patience may end the wait.
                if (waited >= (sawMatch ? matchPatience : unknownPatience))
                    return sawMatch ? LobbyWait.TimedOut : LobbyWait.PhaseUnknown;
            }
            // The delay observes the token, so cancelling ends the wait during a sleep too.
            await Task.Delay(pollInterval, cancellationToken);
        }
    }

    private GameplayReadiness AutopilotGameplayGate(GameProcessCandidate game)
        => game.GameId.Equals("fortnite", StringComparison.OrdinalIgnoreCase)
            ? FortniteMatchState.GameplayGate(game)
            : Source2GameState.GameplayGate(game);

    /// <summary>
    /// Only these three ids have phase readers; every other game answers an unknown phase.
    /// </summary>
    private static bool SupportsMatchAwareAutopilot(GameProcessCandidate game)
        => game.GameId is "cs2" or "dota2" or "fortnite";
}
