using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    public DiscordStreamingService DiscordStreaming => field ??= new(Log);

    /// <summary>Discord counts as optimized while a saved copy of its files still waits to be put back.</summary>
    public void RefreshDiscordOptimizationStatus()
    {
        State.Discord.Optimized = DiscordStreaming.HasBackup;
        State.DiscordStreamingOptimizationActive = State.Discord.Optimized;
    }

    public void RefreshDiscordAudioDevices() => State.Discord.AudioDevices = DiscordStreaming.ReadAudioDevices();

    /// <summary>
    /// Starts the session for the selected game: the zero point first, then the game's session
    /// settings (its profile, or the caller's), a Smart Core plan rebuilt for them, the game session,
    /// Smart Core's session layer, the stutter hunt and the network guard. With Gamecore X armed it
    /// is a Gamecore session: forced focus settings and the game's frame cap read for the limit
    /// diagnosis, and shutdown waits for the start. IsBusy is handed back as found, since callers
    /// such as the prompt scenario hold it.
    /// </summary>
    private async Task<GameSessionStartResult> StartGameSessionCoreAsync(CancellationToken cancellationToken, AppSettings? settingsOverride = null)
    {
        var game = State.SelectedGameProcess;
        if (game is null) return new GameSessionStartResult(false, false, Lang.T("Выберите запущенную игру.", "Pick a running game."));
        if (State.GameSession.Active)
            return State.GameSession.ProcessId == game.ProcessId
                ? new GameSessionStartResult(true, false, Lang.T("Игровая сессия уже идёт.", "The game session is already running."))
                : new GameSessionStartResult(false, false, Lang.T("Сначала завершите текущую игровую сессию.", "Finish the current game session first."));
        var gameCore = State.GameCoreArmed;
        var starting = gameCore ? _gameCoreStarting = new TaskCompletionSource() : null;
        var wasBusy = State.IsBusy;
        State.IsBusy = true;
        State.BusyMessage = Lang.T("Запускаем игровой режим", "Starting game mode");
        try
        {
            await EnsureInitialStateAsync(cancellationToken);
            var settings = settingsOverride ?? GameProfiles.Resolve(game, State.Settings, State.HasPlusAccess).Settings;
            if (gameCore)
            {
                settings = settings.CopyForSession();
                ApplyGameCoreSessionSettings(settings);
                ReadGameCoreFrameCap(game);
            }
            _activeGameSessionSettings = settings;
            await RefreshSmartCoreAsync(cancellationToken, settings);
            GameSession.LinkCapacityMbps = State.LastInternetTest?.DownloadMbps ?? State.Settings.MeasuredDownloadMbps;
            GameSession.LinkBufferbloatMs = State.Settings.MeasuredLinkUtc.HasValue ? State.Settings.MeasuredBufferbloatMs : null;
            var result = await GameSession.StartAsync(game, settings, State.SelectedProfile ?? State.Profiles.FirstOrDefault(),
                cancellationToken, SmartCore.BuildSessionPolicy());
            State.GameSession = GameSession.Snapshot;
            if (!result.Success)
            {
                _activeGameSessionSettings = null;
                State.StatusMessage = result.Message;
                return result;
            }
            var boost = await SmartCore.StartSessionAsync(cancellationToken);
            if (boost.Results.Count > 0) Log.Info(Lang.T("Boost Layer игровой сессии", "Game session Boost Layer"), boost.SummaryText);
            State.GameCoreSessionActive = gameCore;
            StartStutterHunt(settings);
            StartNetworkGuard();
            await RefreshLiveLatencyAsync(cancellationToken);
            await RefreshSystemMetricsAsync(cancellationToken);
            RefreshEternalScore();
            State.StatusMessage = result.Message;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(Lang.T("Игровая сессия не запущена", "The game session did not start"), ex);
            State.StatusMessage = Lang.T("Не удалось запустить игровую сессию", "The game session could not be started");
            return new GameSessionStartResult(false, false, ex.Message);
        }
        finally
        {
            State.IsBusy = wasBusy;
            if (starting is not null)
            {
                _gameCoreStarting = null;
                starting.TrySetResult();
            }
        }
    }
}
