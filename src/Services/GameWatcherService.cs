using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Watches the running processes through game discovery and raises GameDetected once for each
/// newly started catalog game that shows a window, never while a game session is active. A
/// handler that answers false has not set the game up, so a later scan offers it again.
/// </summary>
public sealed class GameWatcherService(LogService log, GameDiscoveryService discovery, Func<bool> sessionActive)
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly HashSet<int> _handled = [];
    private readonly object _sync = new();
    private CancellationTokenSource? _stop;

    public event Func<GameProcessCandidate, Task<bool>>? GameDetected;

    public void Start()
    {
        lock (_sync)
        {
            if (_stop is not null) return;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _ = Task.Run(() => WatchAsync(token));
        }
        log.Info(Lang.T("Отслеживание запуска игр включено", "Game launch watching is on"));
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_stop is null) return;
            _stop.Cancel();
            _stop.Dispose();
            _stop = null;
        }
        log.Info(Lang.T("Отслеживание запуска игр выключено", "Game launch watching is off"));
    }

    private async Task WatchAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await ScanAsync(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex) { log.Warning(Lang.T("Проверка запущенных игр не выполнена", "Running games could not be checked"), ex.Message); }
            try { await Task.Delay(Interval, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ScanAsync(CancellationToken token)
    {
        if (sessionActive() || GameDetected is null) return;
        // The cheap name check spares the full scan while no catalog game runs at all.
        var candidates = discovery.AnyCatalogProcessRunning()
            ? await discovery.FindRunningCandidatesAsync(token)
            : [];
        IReadOnlyList<GameProcessCandidate> games;
        lock (_handled) games = NewGames(candidates, _handled);
        foreach (var game in games)
        {
            if (token.IsCancellationRequested || sessionActive()) return;
            bool handled = false;
            foreach (Func<GameProcessCandidate, Task<bool>> handler in GameDetected?.GetInvocationList() ?? [])
            {
                try { handled |= await handler(game); }
                catch (Exception ex) { log.Warning(Lang.T("Обработка запущенной игры не удалась", "Handling the started game failed"), ex.Message); }
            }
            if (handled) lock (_handled) _handled.Add(game.ProcessId);
        }
    }

    /// <summary>
    /// The candidates to offer: catalog games with a visible, not minimised window that were not
    /// handled yet. Handled processes that no longer run are forgotten first, so a process id
    /// that Windows hands to a later launch is offered again. Handled games stay handled across
    /// Stop and Start, so a session the user ended is not started again for the same process.
    /// </summary>
    internal static IReadOnlyList<GameProcessCandidate> NewGames(IReadOnlyList<GameProcessCandidate> candidates, HashSet<int> handled)
    {
        handled.IntersectWith(candidates.Select(candidate => candidate.ProcessId));
        return [.. candidates.Where(candidate => candidate.IsKnownGame && candidate.HasVisibleWindow
            && !candidate.IsMinimized && !handled.Contains(candidate.ProcessId))];
    }
}
