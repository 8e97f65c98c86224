using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Plugins.Fortnite;

/// <summary>
/// Whether Fortnite is in a match, read from the game's own log of the current launch: the map it
/// loads (the front end is the lobby) and the Unreal match state. Tracking begins for one process
/// with Begin and ends with End; the log is read on from where the last call stopped.
/// </summary>
public sealed partial class FortniteMatchStateService(LogService log)
{
    [GeneratedRegex(@"Build: \+\+Fortnite\+Release-(?<release>\d+)\.")]
    private static partial Regex BuildLine();
    [GeneratedRegex(@"LoadMap(?::\s*|\()(?<map>/[^\s?()]+)")]
    private static partial Regex LoadMapLine();
    [GeneratedRegex(@"Match State Changed from \w+ to (?<state>\w+)")]
    private static partial Regex MatchStateLine();

    /// <summary>The phase the log lines read so far describe.</summary>
    public sealed class Phase
    {
        /// <summary>Null until a map load is seen; true on a match map (warm-up included), false in the lobby.</summary>
        public bool? Match { get; private set; }
        /// <summary>The match state reached InProgress on the current map.</summary>
        public bool Live { get; private set; }
        public string Map { get; private set; } = "";
        public string Release { get; private set; } = "";

        public void Read(string line)
        {
            if (BuildLine().Match(line) is { Success: true } build) Release = build.Groups["release"].Value;
            else if (LoadMapLine().Match(line) is { Success: true } load)
            {
                var map = load.Groups["map"].Value;
                bool lobby = map.Contains("Frontend", StringComparison.OrdinalIgnoreCase);
                (Match, Live, Map) = (!lobby, false, lobby ? "" : map[(map.LastIndexOf('/') + 1)..].ToLowerInvariant());
            }
            else if (MatchStateLine().Match(line) is { Success: true } state)
                switch (state.Groups["state"].Value)
                {
                    case "InProgress": (Match, Live) = (true, true); break;
                    case "WaitingPostMatch" or "LeavingMap" or "Aborted": (Match, Live) = (false, false); break;
                }
        }
    }

    private sealed class Tracker(int processId, DateTime startedUtc)
    {
        public int ProcessId { get; } = processId;
        public DateTime StartedUtc { get; } = startedUtc;
        public long Offset { get; set; }
        public Phase Phase { get; set; } = new();
    }

    private readonly object _sync = new();
    private Tracker? _tracker;

    private static bool IsFortnite(GameProcessCandidate game) => game.GameId.Equals("fortnite", StringComparison.OrdinalIgnoreCase);

    /// <summary>Starts tracking this Fortnite process; other games and the process already tracked are left as they are.</summary>
    public void Begin(GameProcessCandidate game)
    {
        if (!IsFortnite(game)) return;
        lock (_sync)
        {
            if (_tracker?.ProcessId == game.ProcessId) return;
            DateTime started;
            try { using var process = Process.GetProcessById(game.ProcessId); started = process.StartTime.ToUniversalTime(); }
            catch { started = DateTime.MinValue; }
            _tracker = new Tracker(game.ProcessId, started);
        }
    }

    public void End(GameProcessCandidate game)
    {
        lock (_sync) { if (_tracker?.ProcessId == game.ProcessId) _tracker = null; }
    }

    public bool? MatchActive(GameProcessCandidate game) => Current(game)?.Match;

    /// <summary>
    /// The map of the running match with the Fortnite release it belongs to, e.g.
    /// "helios_terrain@33": the same map asset changes with each release. Empty outside a match.
    /// </summary>
    public string SceneEpochPart(GameProcessCandidate game)
        => Current(game) is { Match: true, Map.Length: > 0 } phase
            ? phase.Release.Length > 0 ? phase.Map + "@" + phase.Release : phase.Map
            : "";

    public GameplayReadiness GameplayGate(GameProcessCandidate game)
    {
        if (!IsFortnite(game))
            return new(false, false, Lang.T("Игровая фаза для этой игры не подтверждается штатным источником.", "This game has no supported official state source."));
        if (!IsAlive(game.ProcessId))
            return new(false, true, Lang.T("Fortnite закрыт — замер остановлен.", "Fortnite closed — measurement stopped."));
        return Current(game) switch
        {
            { Live: true } => new(true, false, Lang.T("Матч подтверждён журналом Fortnite. Проверяем отрисовку перед замером.", "The Fortnite log confirmed a live match. Checking rendering before measurement.")),
            { Match: true } => new(false, false, Lang.T("Матч ещё загружается — автозамер ждёт начала боя.", "The match is still loading — automatic measurement waits for the round to start.")),
            { Match: false } => new(false, false, Lang.T("Вы в лобби — автозамер начнётся после входа в матч.", "You are in the lobby — automatic measurement starts after entering a match.")),
            _ => new(false, false, Lang.T("Ждём журнал Fortnite, чтобы отличить меню от матча.", "Waiting for the Fortnite log to tell the menu from a match."))
        };
    }

    /// <summary>The phase after reading the log lines written since the last call; null when this process is not tracked.</summary>
    private Phase? Current(GameProcessCandidate game)
    {
        if (!IsFortnite(game)) return null;
        lock (_sync)
        {
            if (_tracker is not { } tracker || tracker.ProcessId != game.ProcessId) return null;
            try
            {
                var file = new FileInfo(AppPaths.FortniteLog);
                // A log older than the process belongs to the previous launch.
                if (!file.Exists || file.LastWriteTimeUtc < tracker.StartedUtc) return tracker.Phase;
                if (file.Length < tracker.Offset) (tracker.Offset, tracker.Phase) = (0, new Phase());
                using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(tracker.Offset, SeekOrigin.Begin);
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
                // Only whole lines are read; a line still being written waits for the next call.
                int end = bytes.LastIndexOf((byte)'\n') + 1;
                foreach (var line in Encoding.UTF8.GetString(bytes[..end]).Split('\n')) tracker.Phase.Read(line);
                tracker.Offset += end;
            }
            catch (Exception ex) { log.Warning(Lang.T("Журнал Fortnite не прочитан", "The Fortnite log could not be read"), ex.Message); }
            return tracker.Phase;
        }
    }

    private static bool IsAlive(int processId)
    {
        try { using var process = Process.GetProcessById(processId); return !process.HasExited; }
        catch { return false; }
    }
}
