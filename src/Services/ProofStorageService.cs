using System.Text.Json;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The proof journal (AppPaths.ProofRunsFile, newest run first, at most 200) and the noise floors
/// measured per game and methodology (AppPaths.ProofNoiseFile). An unreadable file reads as empty.
/// </summary>
public sealed class ProofStorageService(LogService log)
{
    private const int MaxRuns = 200;
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly object _gate = new();
    private bool _readFailed;

    public IReadOnlyList<ProofRun> Load()
    {
        lock (_gate) return Read<ProofRun>(AppPaths.ProofRunsFile).OrderByDescending(run => run.CompletedUtc).ToList();
    }

    public void Save(ProofRun run)
    {
        lock (_gate) Write(AppPaths.ProofRunsFile, Load().Where(item => item.Id != run.Id).Prepend(run).Take(MaxRuns).ToList());
    }

    /// <summary>Deletes every stored run; the noise calibrations stay.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            try { File.Delete(AppPaths.ProofRunsFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Warning(Lang.T("Журнал замеров не удалось удалить", "The measurement log could not be deleted"), ex.Message);
            }
        }
    }

    /// <summary>The floor of this game and methodology (length and version); uncalibrated when none was measured.</summary>
    public ProofNoiseFloor NoiseFor(string gameExecutable, ProofMethodology methodology)
    {
        lock (_gate)
            return Read<ProofNoiseFloor>(AppPaths.ProofNoiseFile).FirstOrDefault(floor => SameFloor(floor, gameExecutable, methodology))
                   ?? new ProofNoiseFloor { GameExecutable = gameExecutable, Methodology = methodology };
    }

    /// <summary>
    /// Adds a calibration to the game's floor: each metric's spread becomes the mean over all its
    /// calibrations. Returns the floor as stored.
    /// </summary>
    public ProofNoiseFloor SaveNoise(ProofNoiseFloor measured)
    {
        lock (_gate)
        {
            var floors = Read<ProofNoiseFloor>(AppPaths.ProofNoiseFile);
            var old = floors.FirstOrDefault(floor => SameFloor(floor, measured.GameExecutable, measured.Methodology));
            var count = (old?.Calibrations ?? 0) + Math.Max(1, measured.Calibrations);
            var spread = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in measured.SpreadPercent.Keys.Union(old?.SpreadPercent.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase))
            {
                var (sum, weight) = (0.0, 0);
                if (old is not null && old.SpreadPercent.TryGetValue(key, out var before)) (sum, weight) = (before * old.Calibrations, old.Calibrations);
                if (measured.SpreadPercent.TryGetValue(key, out var now)) (sum, weight) = (sum + now * Math.Max(1, measured.Calibrations), weight + Math.Max(1, measured.Calibrations));
                spread[key] = sum / weight;
            }
            var floor = new ProofNoiseFloor
            {
                GameExecutable = measured.GameExecutable, GameName = measured.GameName, Methodology = measured.Methodology,
                Calibrations = count, SpreadPercent = spread
            };
            if (old is not null) floors.Remove(old);
            floors.Add(floor);
            Write(AppPaths.ProofNoiseFile, floors);
            return floor;
        }
    }

    /// <summary>The newest usable run of the phase for the game.</summary>
    public static ProofRun? Latest(IReadOnlyList<ProofRun> runs, ProofPhase phase, string gameExecutable)
        => runs.Where(run => run.Usable && run.Phase == phase && SameGame(run, gameExecutable)).MaxBy(run => run.CompletedUtc);

    /// <summary>
    /// The game's current pair: its newest usable Before run and the newest After run taken after
    /// it (none yet: no After). Without any Before run, the newest After run stands alone.
    /// </summary>
    public static (ProofRun? Baseline, ProofRun? After) LatestComparablePair(IReadOnlyList<ProofRun> runs, string gameExecutable)
    {
        var baseline = Latest(runs, ProofPhase.Baseline, gameExecutable);
        var after = runs.Where(run => run.Usable && run.Phase == ProofPhase.After && SameGame(run, gameExecutable)
                                      && (baseline is null || run.CompletedUtc >= baseline.CompletedUtc))
            .MaxBy(run => run.CompletedUtc);
        return (baseline, after);
    }

    /// <summary>
    /// The newest After run with a timeline whose run just before it in that game's journal is a
    /// Before run with a timeline; without such a pair, the newest run with a timeline on its own
    /// (on the side of its phase).
    /// </summary>
    public static (ProofRun? before, ProofRun? after) LatestDrawablePair(IReadOnlyList<ProofRun> runs)
    {
        var usable = runs.Where(run => run.Usable && run.Phase != ProofPhase.NoiseCheck).OrderByDescending(run => run.CompletedUtc).ToList();
        for (var i = 0; i < usable.Count; i++)
        {
            var after = usable[i];
            if (after.Phase != ProofPhase.After || after.Trace?.HasData != true) continue;
            var previous = usable.Skip(i + 1).FirstOrDefault(run => SameGame(run, after.GameExecutable));
            if (previous is { Phase: ProofPhase.Baseline, Trace.HasData: true }) return (previous, after);
        }
        var single = usable.FirstOrDefault(run => run.Trace?.HasData == true);
        return single?.Phase == ProofPhase.After ? (null, single) : (single, null);
    }

    private static bool SameGame(ProofRun run, string gameExecutable)
        => gameExecutable.Length > 0 && string.Equals(run.GameExecutable, gameExecutable, StringComparison.OrdinalIgnoreCase);

    private static bool SameFloor(ProofNoiseFloor floor, string gameExecutable, ProofMethodology methodology)
        => string.Equals(floor.GameExecutable, gameExecutable, StringComparison.OrdinalIgnoreCase)
           && floor.Methodology.DurationSeconds == methodology.DurationSeconds && floor.Methodology.Version == methodology.Version;

    private List<T> Read<T>(string path)
    {
        _readFailed = false;
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Options) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Warning(Lang.T("Файл Proof Engine не удалось прочитать", "A Proof Engine file could not be read"), $"{path}: {ex.Message}");
            _readFailed = true;
            return [];
        }
    }

    private void Write<T>(string path, List<T> items)
    {
        // A file that could not be read just before is not replaced by the few entries known now.
        if (_readFailed) return;
        try
        {
            Directory.CreateDirectory(AppPaths.Proof);
            File.WriteAllText(path, JsonSerializer.Serialize(items, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning(Lang.T("Файл Proof Engine не удалось сохранить", "A Proof Engine file could not be saved"), $"{path}: {ex.Message}");
        }
    }
}
