using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// When the automatic proof cycle may run for a game (AppPaths.ProofAutomationFile): it is on in
/// the settings, and the game's last conclusive cycle is older than the cooldown. Three
/// inconclusive cycles in a row count as one conclusive cycle, so a game that never settles is
/// not measured on every start.
/// </summary>
public sealed class ProofAutomationService(LogService log)
{
    private const int InconclusiveLimit = 3;
    private readonly object _gate = new();
    private ProofAutomationState? _state;

    public bool ShouldRun(GameProcessCandidate? game, AppSettings settings)
    {
        if (game is null || !settings.EnableAutomaticProofCycle) return false;
        lock (_gate)
            return !State().LastCompletedByGame.TryGetValue(Key(game), out var last)
                   || DateTimeOffset.UtcNow - last >= TimeSpan.FromHours(Math.Max(0, settings.AutomaticProofCooldownHours));
    }

    public void MarkCompleted(GameProcessCandidate game)
    {
        lock (_gate)
        {
            State().LastCompletedByGame[Key(game)] = DateTimeOffset.UtcNow;
            State().InconclusiveByGame.Remove(Key(game));
            Save();
        }
    }

    public void MarkInconclusive(GameProcessCandidate game)
    {
        lock (_gate)
        {
            var count = State().InconclusiveByGame.GetValueOrDefault(Key(game)) + 1;
            if (count < InconclusiveLimit)
            {
                State().InconclusiveByGame[Key(game)] = count;
                Save();
            }
            else MarkCompleted(game);
        }
    }

    /// <summary>A catalogue game by its id, any other by its executable.</summary>
    private static string Key(GameProcessCandidate game) => game.GameId.Length > 0 ? game.GameId : game.ExecutablePath;

    private ProofAutomationState State()
    {
        if (_state is not null) return _state;
        try
        {
            var loaded = File.Exists(AppPaths.ProofAutomationFile)
                ? JsonSerializer.Deserialize<ProofAutomationState>(File.ReadAllText(AppPaths.ProofAutomationFile)) : null;
            // The dictionaries are rebuilt so their keys ignore case after loading too.
            return _state = loaded is null ? new() : new()
            {
                LastCompletedByGame = new(loaded.LastCompletedByGame, StringComparer.OrdinalIgnoreCase),
                InconclusiveByGame = new(loaded.InconclusiveByGame, StringComparer.OrdinalIgnoreCase)
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Warning(Lang.T("Состояние автоцикла Proof Engine не прочитано", "The Proof Engine autopilot state could not be read"), ex.Message);
            return _state = new();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Proof);
            File.WriteAllText(AppPaths.ProofAutomationFile, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning(Lang.T("Состояние автоцикла Proof Engine не сохранено", "The Proof Engine autopilot state could not be saved"), ex.Message);
        }
    }
}
