using System.Text.Json;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// What Proof Engine verdicts taught Smart Core about each action on this machine. Every verdict is
/// one record in Boost/boost-history.json (the newest 500 are kept); the plan reads them back as
/// BoostKnowledge. An improvement counts as good, a regression or a rolled-back run as bad, an
/// unchanged or mixed result as neutral.
/// </summary>
public sealed class BoostLearningService(LogService log)
{
    private const int MaxRecords = 500;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly object _gate = new();
    private List<BoostHistoryRecord>? _records;

    public void Record(BoostHistoryRecord record)
    {
        lock (_gate)
        {
            var records = Load();
            records.Add(record);
            if (records.Count > MaxRecords) records.RemoveRange(0, records.Count - MaxRecords);
            try
            {
                Directory.CreateDirectory(AppPaths.Boost);
                File.WriteAllText(AppPaths.BoostHistoryFile + ".tmp", JsonSerializer.Serialize(records, Options));
                File.Move(AppPaths.BoostHistoryFile + ".tmp", AppPaths.BoostHistoryFile, true);
            }
            catch (Exception ex) { log.Warning(Lang.T("История Smart Core не сохранена", "The Smart Core history was not saved"), ex.Message); }
        }
    }

    /// <summary>
    /// The record of one action on this hardware; with a game key, only that game's runs count.
    /// </summary>
    public BoostKnowledge Knowledge(string actionId, string hardwareSignature, string gameKey = "")
    {
        List<BoostHistoryRecord> runs;
        lock (_gate)
            runs = Load().Where(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase)
                && item.HardwareSignature == hardwareSignature && (gameKey.Length == 0 || item.GameKey.Equals(gameKey, StringComparison.OrdinalIgnoreCase))).ToList();
        var good = runs.Where(item => !item.RolledBack && item.Verdict == ProofVerdict.Improved).ToList();
        var bad = runs.Where(item => item.RolledBack || item.Verdict == ProofVerdict.Regressed).ToList();
        var lastBad = bad.MaxBy(item => item.CompletedUtc);
        return new BoostKnowledge
        {
            ActionId = actionId,
            Good = good.Count,
            Bad = bad.Count,
            Neutral = runs.Count(item => !item.RolledBack && item.Verdict is ProofVerdict.Unchanged or ProofVerdict.Mixed),
            LastGoodUtc = good.Count == 0 ? null : good.Max(item => item.CompletedUtc),
            LastBadUtc = lastBad?.CompletedUtc,
            LastBadAppVersion = lastBad?.AppVersion ?? "",
            LastBadDriver = lastBad?.GpuDriver ?? ""
        };
    }

    /// <summary>Read once; a missing or damaged file starts an empty history.</summary>
    private List<BoostHistoryRecord> Load()
    {
        if (_records is not null) return _records;
        try
        {
            _records = File.Exists(AppPaths.BoostHistoryFile)
                ? JsonSerializer.Deserialize<List<BoostHistoryRecord>>(File.ReadAllText(AppPaths.BoostHistoryFile), Options) ?? []
                : [];
        }
        catch (Exception ex)
        {
            log.Warning(Lang.T("История Smart Core не прочитана", "The Smart Core history could not be read"), ex.Message);
            _records = [];
        }
        return _records;
    }
}
