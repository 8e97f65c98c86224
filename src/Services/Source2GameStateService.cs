/*
 * Runs a loopback HTTP listener that receives game-state POSTs from CS2 or Dota 2, and writes the
 * config file in each game's cfg folder that points the game at that listener. Each accepted POST
 * is checked for the shared token and mapped to a game id by its provider name. It is then reduced
 * to a gameplay state and a scene string and stored per game id under a lock with its arrival
 * time. MatchActive, GameplayGate and Scene read those snapshots and treat any older than eight
 * seconds as absent. Start must run for posts to be received, EnsureIntegration only prepares the
 * file, and Dispose cancels the loop and closes the listener.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed record Source2GameStateSnapshot(Source2GameplayState State, DateTimeOffset ReceivedUtc, string Scene = "")
{
    /// <summary>
    /// Freshness uses local arrival time, so a snapshot received 9 s ago counts as stale and
    /// callers treat the game as having no known state.
    /// </summary>
    public bool IsFresh => DateTimeOffset.UtcNow - ReceivedUtc <= TimeSpan.FromSeconds(8);
    /// <summary>
    /// Needs InMatch and freshness, so Warmup does not count here, unlike MatchActive.
    /// </summary>
    public bool IsMatchInProgress => State == Source2GameplayState.InMatch && IsFresh;
}

public sealed class Source2GameStateService : IDisposable
{
    /// <summary>
    /// Port, path and token are also written into the game's config file, so changing one changes
    /// both sides; a game that is already running keeps the old file until it restarts.
    /// </summary>
    private const int Port = 27877;
    private const string Path = "melbevel/";
    private const string Token = "melbevel-local";
    /// <summary>
    /// Holds one latest snapshot per game id ("cs2" or "dota2"), and each post replaces the
    /// previous one.
    /// </summary>
    private readonly Dictionary<string, Source2GameStateSnapshot> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _states, because the listener loop writes from a thread-pool thread while callers
    /// read from elsewhere.
    /// </summary>
    private readonly object _sync = new();
    private LogService _log;
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public Source2GameStateService(LogService log) => _log = log;

    /// <summary>
    /// Does nothing while a listener exists. If setup throws, the listener is closed and reset to
    /// null so a later call can try again, and only a warning is logged.
    /// </summary>
    public void Start()
    {
        if (_listener is not null) { return; }
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/{Path}");
            _listener.Start();
            _stop = new CancellationTokenSource();
            _loop = Task.Run(() => ListenAsync(_stop.Token));
        }
        catch (Exception ex)
        {
            _listener?.Close();
            _listener = null;
            _log.Warning("Не удалось запустить локальный Source 2 Game State Integration", ex.Message);
        }
    }

    public void EnsureIntegration(GameProcessCandidate game)
    {
        var folder = ConfigFolder(game);
        if (string.IsNullOrWhiteSpace(folder)) { return; }
        try
        {
            Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, "gamestate_integration_melbevel.cfg");
            // The data block asks for the provider, map and player sections that Read later pulls
            // from each post, and the auth token is sent back in every post and checked in
            // HandleAsync.
            var content = "\"MelbeVel\"\n{\n" +
                $"  \"uri\" \"http://127.0.0.1:{Port}/{Path.TrimEnd('/')}\"\n" +
                "  \"timeout\" \"5.0\"\n  \"buffer\" \"0.0\"\n  \"throttle\" \"0.25\"\n  \"heartbeat\" \"30.0\"\n" +
                $"  \"auth\" {{ \"token\" \"{Token}\" }}\n" +
                "  \"data\" { \"provider\" \"1\" \"map\" \"1\" \"player_id\" \"1\" \"player_state\" \"1\" \"player_activity\" \"1\" }\n}\n";
            // Rewrites only when the file is missing or its text differs, so an unchanged file
            // keeps its timestamp.
            if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
            {
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(path, content, new UTF8Encoding(false));
            }
        }
        catch (Exception ex) { _log.Warning("Не удалось подготовить Source 2 Game State Integration", ex.Message); }
    }

    /// <summary>
    /// Returns null when the game is unsupported or has no fresh snapshot, true for InMatch or
    /// Warmup, and false for any other state.
    /// </summary>
    public bool? MatchActive(GameProcessCandidate game)
    {
        if (!IsSupported(game)) { return null; }
        Source2GameStateSnapshot? snapshot;
        lock (_sync) { _states.TryGetValue(game.GameId, out snapshot); }
        if (snapshot?.IsFresh != true) { return null; }
        return snapshot.State is Source2GameplayState.InMatch or Source2GameplayState.Warmup;
    }

    /// <summary>
    /// Only a fresh InMatch snapshot sets the first flag to true, and the second flag is false in
    /// every branch here.
    /// </summary>
    public GameplayReadiness GameplayGate(GameProcessCandidate game)
    {
        if (!IsSupported(game))
        {
            return new GameplayReadiness(false, false, Core.Lang.T(
                "Игровая фаза для этой игры не подтверждается штатным источником — автозамер не станет путать меню с матчем. После входа в игру доступен ручной замер.",
                "This game has no supported official state source — Autopilot will not mistake a menu for a match. Manual measurement is available after entering the game."));
        }
        Source2GameStateSnapshot? snapshot;
        lock (_sync) { _states.TryGetValue(game.GameId, out snapshot); }
        // An absent or stale snapshot usually means the game has not loaded the config file yet,
        // which the message explains.
        if (snapshot?.IsFresh != true)
        {
            return new GameplayReadiness(false, false, Core.Lang.T(
                "Для CS2/Dota 2 ждём официальный статус матча. Если игра уже была запущена, перезапустите её один раз, чтобы Source 2 подхватил локальную интеграцию.",
                "Waiting for the official CS2/Dota 2 match state. If the game was already running, restart it once so Source 2 can load the local integration."));
        }
        return snapshot.State switch
        {
            Source2GameplayState.InMatch => new GameplayReadiness(true, false,
                Core.Lang.T("Матч подтверждён Source 2. Проверяем отрисовку перед замером.",
                    "Source 2 confirmed a live match. Checking rendering before measurement.")),
            Source2GameplayState.Menu => new GameplayReadiness(false, false,
                Core.Lang.T("Вы в меню — автозамер ждёт входа в матч.",
                    "You are in the menu — automatic measurement is waiting for a match.")),
            Source2GameplayState.Lobby => new GameplayReadiness(false, false,
                Core.Lang.T("Вы в лобби — автозамер начнётся после входа в матч.",
                    "You are in a lobby — automatic measurement starts after entering a match.")),
            Source2GameplayState.Loading or Source2GameplayState.Warmup => new GameplayReadiness(false, false,
                Core.Lang.T("Матч ещё загружается — автозамер ждёт игровую фазу.",
                    "The match is still loading — automatic measurement is waiting for the live game phase.")),
            _ => new GameplayReadiness(false, false,
                Core.Lang.T("Состояние Source 2 не определено — замер отложен.",
                    "Source 2 state is unknown — measurement is postponed."))
        };
    }

    /// <summary>
    /// Feeds fixed samples through ProviderToGameId and ParseState and returns a description of
    /// each mismatch, so an empty list means every check passed.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();
        if (ProviderToGameId("Counter-Strike 2") != "cs2") { failures.Add("CS2 provider was not recognized"); }
        if (ProviderToGameId("Dota 2") != "dota2") { failures.Add("Dota provider was not recognized"); }
        if (ParseState("cs2", "playing", "live", "") != Source2GameplayState.InMatch) { failures.Add("CS2 live match was not recognized"); }
        if (ParseState("cs2", "menu", "", "") != Source2GameplayState.Menu) { failures.Add("CS2 menu was not recognized"); }
        if (ParseState("dota2", "playing", "", "DOTA_GAMERULES_STATE_GAME_IN_PROGRESS") != Source2GameplayState.InMatch) { failures.Add("Dota live match was not recognized"); }
        if (ParseState("dota2", "menu", "", "") != Source2GameplayState.Menu) { failures.Add("Dota menu was not recognized"); }
        return failures;
    }

    /// <summary>
    /// Handles one request at a time and finishes each before accepting the next. WaitAsync lets
    /// cancellation end the wait, because GetContextAsync takes no token.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            HttpListenerContext? context = null;
            try
            {
                context = await _listener.GetContextAsync().WaitAsync(cancellationToken);
                await HandleAsync(context, cancellationToken);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.Warning("Локальный Source 2 Game State Integration сообщил об ошибке", ex.Message);
                // Context is still null when the accept itself failed, so there is no response to
                // send.
                if (context is not null) { TryReply(context.Response, HttpStatusCode.BadRequest); }
            }
        }
    }

    /// <summary>
    /// Non-POST requests get 405 and a wrong token gets 403. An unknown provider gets 204 and
    /// nothing is stored. Malformed JSON throws here and becomes a 400 in ListenAsync.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            TryReply(context.Response, HttpStatusCode.MethodNotAllowed);
            return;
        }
        // Detects the encoding from a byte order mark, uses the default buffer size (-1), and
        // disposes the request stream along with the reader.
        using var body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8, true, -1, false);
        using var document = JsonDocument.Parse(await body.ReadToEndAsync(cancellationToken));
        var root = document.RootElement;
        if (!Read(root, "auth", "token").Equals(Token, StringComparison.Ordinal))
        {
            TryReply(context.Response, HttpStatusCode.Forbidden);
            return;
        }
        // ProviderToGameId gives null for an unrecognized provider, which is turned into an empty
        // id.
        var gameId = ProviderToGameId(Read(root, "provider", "name")) ?? "";
        if (string.IsNullOrEmpty(gameId))
        {
            TryReply(context.Response, HttpStatusCode.NoContent);
            return;
        }
        var state = ParseState(gameId, Read(root, "player", "activity"), Read(root, "map", "phase"), Read(root, "map", "game_state"));
        var scene = ParseScene(root);
        // The snapshot is stamped with the local receive time, not any time sent by the game.
        lock (_sync) { _states[gameId] = new Source2GameStateSnapshot(state, DateTimeOffset.UtcNow, scene); }
        TryReply(context.Response, HttpStatusCode.NoContent);
    }

    /// <summary>
    /// Prefers map.game_mode and falls back to map.mode, then lowercases and trims. For example,
    /// mode "Competitive" and name "de_dust2" give "competitive/de_dust2", a name alone gives
    /// "de_dust2", and neither gives "".
    /// </summary>
    private static string ParseScene(JsonElement root)
    {
        var mode = Read(root, "map", "game_mode");
        if (string.IsNullOrWhiteSpace(mode)) { mode = Read(root, "map", "mode"); }
        var map = Read(root, "map", "name");
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(mode)) { parts.Add(mode.Trim().ToLowerInvariant()); }
        if (!string.IsNullOrWhiteSpace(map)) { parts.Add(map.Trim().ToLowerInvariant()); }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Returns an empty string when the game is unsupported or its snapshot is missing or stale.
    /// </summary>
    public string Scene(GameProcessCandidate game)
    {
        if (!IsSupported(game)) { return ""; }
        Source2GameStateSnapshot? snapshot;
        lock (_sync) { _states.TryGetValue(game.GameId, out snapshot); }
        return snapshot?.IsFresh == true ? snapshot.Scene : "";
    }

    /// <summary>
    /// For Dota, an exact GAME_IN_PROGRESS gives InMatch, menu activity gives Menu, PRE_GAME or
    /// STRATEGY in the game state gives Warmup, and anything else gives Loading, so Dota never
    /// yields Lobby. For CS2 the order matters: phase "live" beats menu activity, and intermission
    /// or gameover become Lobby.
    /// </summary>
    private static Source2GameplayState ParseState(string gameId, string activity, string phase, string gameState)
    {
        if (gameId.Equals("dota2", StringComparison.OrdinalIgnoreCase))
        {
            if (gameState.Equals("DOTA_GAMERULES_STATE_GAME_IN_PROGRESS", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.InMatch; }
            if (activity.Equals("menu", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.Menu; }
            return gameState.Contains("PRE_GAME", StringComparison.OrdinalIgnoreCase) ||
                   gameState.Contains("STRATEGY", StringComparison.OrdinalIgnoreCase)
                ? Source2GameplayState.Warmup
                : Source2GameplayState.Loading;
        }
        if (phase.Equals("live", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.InMatch; }
        if (activity.Equals("menu", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.Menu; }
        if (phase.Equals("warmup", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.Warmup; }
        if (phase.Equals("intermission", StringComparison.OrdinalIgnoreCase) || phase.Equals("gameover", StringComparison.OrdinalIgnoreCase)) { return Source2GameplayState.Lobby; }
        // An empty or unrecognized CS2 phase with non-menu activity, for example activity
        // "playing" with no map section, falls through to Loading.
        return Source2GameplayState.Loading;
    }

    /// <summary>
    /// Case-insensitive substring match with Dota checked first, so "Counter-Strike 2" gives cs2
    /// and "Dota 2" gives dota2.
    /// </summary>
    private static string? ProviderToGameId(string provider) =>
        provider.Contains("Dota", StringComparison.OrdinalIgnoreCase) ? "dota2" :
        provider.Contains("Counter-Strike", StringComparison.OrdinalIgnoreCase) ? "cs2" : null;

    /// <summary>
    /// Unlike the case-insensitive _states lookup, this match is exact and case-sensitive.
    /// </summary>
    private static bool IsSupported(GameProcessCandidate game) => game.GameId is "cs2" or "dota2";

    /// <summary>
    /// Walks up from the executable's folder to the nearest ancestor named "game" and appends
    /// csgo\cfg or dota\cfg. For example, ...\game\bin\win64\cs2.exe gives ...\game\csgo\cfg. With
    /// no such ancestor, it returns "".
    /// </summary>
    private static string ConfigFolder(GameProcessCandidate game)
    {
        if (!IsSupported(game) || string.IsNullOrWhiteSpace(game.ExecutablePath)) { return ""; }
        var directory = new DirectoryInfo(System.IO.Path.GetDirectoryName(game.ExecutablePath) ?? "");
        while (directory is not null && !directory.Name.Equals("game", StringComparison.OrdinalIgnoreCase)) { directory = directory.Parent; }
        return directory is null ? "" : System.IO.Path.Combine(directory.FullName, game.GameId == "cs2" ? "csgo" : "dota", "cfg");
    }

    /// <summary>
    /// Yields root.objectName.propertyName only when the outer value is an object and the inner
    /// value is a string. Missing or non-string fields give "", which sends ParseState to its
    /// default branches.
    /// </summary>
    private static string Read(JsonElement root, string objectName, string propertyName) =>
        root.TryGetProperty(objectName, out var obj) && obj.ValueKind == JsonValueKind.Object &&
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Closing the response sends the status with an empty body.
    /// </summary>
    private static void TryReply(HttpListenerResponse response, HttpStatusCode status)
    {
        try { response.StatusCode = (int)status; response.Close(); }
        catch { /* клиент мог закрыть соединение */ }
    }
    /// <summary>
    /// Cancels before closing the listener, so the loop reads the resulting exceptions as shutdown.
    /// _listener is not cleared, so a later Start call returns without listening again.
    /// </summary>
    public void Dispose() { try { _stop?.Cancel(); } catch { } try { _listener?.Close(); } catch { } _stop?.Dispose(); }
}
