using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex;

/// <summary>
/// GameFocus, the standalone tool that the GameFocus shortcut starts (--gamefocus-tool): it waits
/// for one of the chosen games (or, in autonomous mode, any catalogue game), closes the background
/// programs through GameFocusService while the game runs, and brings them back when it exits.
/// Its choices are kept in AppPaths.GameFocusFile, apart from the main program's settings. It runs
/// without the program's service hub, so it never recovers or touches a running main instance's
/// sessions.
/// </summary>
public sealed class GameFocusToolWindow : ToolWindow
{
    private sealed record Profile(List<string> Games, List<string> Keep, bool Autonomous);

    private readonly LogService _log;
    private readonly LocalizationService _localization;
    private readonly GameCatalogService _gameCatalog;
    private readonly GameDiscoveryService _discovery;
    private readonly GameFocusService _focus;
    private readonly ListBox _games = new() { MinHeight = 70, Margin = new Thickness(0, 8, 0, 8) };
    private readonly ComboBox _catalog = new() { MinWidth = 260, DisplayMemberPath = nameof(GameCatalogEntry.Name) };
    private readonly CheckBox _autonomous = new() { Content = "Автономный режим", Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _background = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button _start = new() { Content = "Запустить GameFocus", Margin = new Thickness(0, 0, 10, 0) };
    private Profile _profile;
    private CancellationTokenSource? _watch;

    public GameFocusToolWindow(LogService log, LocalizationService localization)
    {
        _log = log;
        _localization = localization;
        _gameCatalog = new GameCatalogService(log);
        _discovery = new GameDiscoveryService(log);
        _focus = new GameFocusService(log);
        HeaderTitle = "GameFocus";
        HeaderSubtitle = Lang.T("Свободные ресурсы на время игры", "Free resources while you play");
        Width = 640;
        Height = 760;
        _profile = Load(log);
        _catalog.ItemsSource = _gameCatalog.Entries;
        _autonomous.IsChecked = _profile.Autonomous;
        _autonomous.ToolTip = "Список не нужен: GameFocus сам узнаёт любую игру из каталога MelbeVel.";
        _autonomous.Click += (_, _) => { _profile = _profile with { Autonomous = _autonomous.IsChecked == true }; Save(); };
        _start.SetResourceReference(StyleProperty, "PrimaryButton");
        _start.Click += (_, _) => StartWatching();
        RefreshGames();

        var add = Button("Добавить", () =>
        {
            if (_catalog.SelectedItem is GameCatalogEntry game && !_profile.Games.Contains(game.Id)) { _profile.Games.Add(game.Id); Save(); RefreshGames(); }
        });
        var find = Button("Найти автоматически", async () =>
        {
            foreach (var running in await _discovery.FindRunningCandidatesAsync())
                if (running.GameId.Length > 0 && !_profile.Games.Contains(running.GameId)) _profile.Games.Add(running.GameId);
            Save();
            RefreshGames();
        });
        var remove = Button(Lang.T("Убрать", "Remove"), () =>
        {
            if (_games.SelectedItem is string name) { _profile.Games.RemoveAll(id => NameOf(id) == name); Save(); RefreshGames(); }
        });
        var stop = Button("Остановить и восстановить", async () => await StopAsync());

        var content = new StackPanel { Margin = new Thickness(18) };
        content.Children.Add(Text("GameFocus — самостоятельная микро-программа MelbeVel. Она работает в фоне и следит за выбранной вами игрой. Как только игра запускается, GameFocus закрывает фоновые программы и освобождает ресурсы процессора и памяти для неё, а после выхода из игры возвращает всё обратно. Системные компоненты, оболочка Windows, звук, ввод, драйверы видеокарты и антивирус не затрагиваются."));
        content.Children.Add(Card(Header("Игры для автозапуска"),
            Text("«Найти автоматически» подхватит уже запущенную игру одним кликом. Можно добавить несколько — GameFocus будет ждать любую из них. Список не нужен вовсе, если включить автономный режим справа."),
            _games, Row(_catalog, add, find, remove), _autonomous));
        content.Children.Add(Card(Header("Что не закрывать"),
            Text("Здесь то, что GameFocus закроет на время игры. Отметьте, что должно остаться работать."), _background));
        content.Children.Add(Row(_start, stop));
        content.Children.Add(_status);
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Loaded += async (_, _) => { _localization.Apply(this); await RefreshBackgroundAsync(); };
        Closing += async (_, e) =>
        {
            // The closed programs come back before the tool goes away.
            if (_focus.ClosedApps.Count == 0 && _watch is null) return;
            e.Cancel = true;
            await StopAsync();
            Close();
        };
    }

    private void StartWatching()
    {
        if (_watch is not null) return;
        if (_profile.Games.Count == 0 && !_profile.Autonomous)
        {
            _status.Text = Lang.T("Выберите одну игру. GameFocus будет ждать её запуска и освободит ресурсы автоматически.", "Pick one game. GameFocus waits for it to start and frees resources automatically.");
            return;
        }
        _watch = new CancellationTokenSource();
        _start.IsEnabled = false;
        _ = WatchAsync(_watch.Token);
    }

    /// <summary>Waits for a chosen game, sweeps while it runs and restores after it exits, until stopped.</summary>
    private async Task WatchAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                _status.Text = Lang.T("GameFocus ждёт запуска игры…", "GameFocus is waiting for the game…");
                var game = (await _discovery.FindRunningCandidatesAsync(token))
                    .FirstOrDefault(candidate => _profile.Games.Contains(candidate.GameId, StringComparer.OrdinalIgnoreCase)
                                                 || _profile.Autonomous && candidate.GameId.Length > 0);
                if (game is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    continue;
                }
                try
                {
                    var sweep = await _focus.SweepAsync(game.ProcessId, _profile.Keep, token);
                    _status.Text = Lang.T($"{game.DisplayName}: закрыто программ — {sweep.Closed}, освобождено {CleanupAnalysis.FormatBytes(sweep.FreedWorkingSetBytes)}.",
                        $"{game.DisplayName}: {sweep.Closed} programs closed, {CleanupAnalysis.FormatBytes(sweep.FreedWorkingSetBytes)} freed.");
                    using var process = Process.GetProcessById(game.ProcessId);
                    await process.WaitForExitAsync(token);
                }
                catch (ArgumentException)
                {
                    // The game already exited.
                }
                finally
                {
                    // Whatever ended the wait, the closed programs come back.
                    var restored = await _focus.RestoreClosedAsync(CancellationToken.None);
                    _status.Text = Lang.T($"Игра закрыта. Возвращено программ: {restored}.", $"The game closed. {restored} programs were brought back.");
                }
                await RefreshBackgroundAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _log.Warning("GameFocus", exception.Message);
            _status.Text = exception.Message;
        }
        finally
        {
            // A stop has already reset these; an error ends the watch here.
            if (!token.IsCancellationRequested)
            {
                _watch = null;
                _start.IsEnabled = true;
            }
        }
    }

    private async Task StopAsync()
    {
        _watch?.Cancel();
        _watch = null;
        _start.IsEnabled = true;
        var restored = await _focus.RestoreClosedAsync(CancellationToken.None);
        _status.Text = Lang.T($"GameFocus остановлен. Возвращено программ: {restored}.", $"GameFocus stopped. {restored} programs were brought back.");
        await RefreshBackgroundAsync();
    }

    /// <summary>The programs GameFocus would close, each ticked to keep it; system and VPN parts are kept anyway.</summary>
    private async Task RefreshBackgroundAsync()
    {
        // Listing and classifying every process takes a moment: it runs off the UI thread.
        var keepNames = _profile.Keep.ToArray();
        var items = await Task.Run(() => _focus.Background(keepNames));
        _background.Children.Clear();
        foreach (var item in items.OrderByDescending(item => item.WorkingSetBytes))
        {
            var keep = new CheckBox
            {
                Content = item.Closable || item.Reason == GameFocusKeepReason.Excluded ? $"{item.Name} · {item.DetailText}" : $"{item.Name} · {item.ReasonText}",
                IsChecked = !item.Closable,
                IsEnabled = item.Closable || item.Reason == GameFocusKeepReason.Excluded,
                Margin = new Thickness(0, 2, 0, 2),
            };
            keep.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
            keep.Click += (_, _) =>
            {
                _profile.Keep.RemoveAll(name => name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                if (keep.IsChecked == true) _profile.Keep.Add(item.Name);
                Save();
            };
            _background.Children.Add(keep);
        }
    }

    private void RefreshGames() => _games.ItemsSource = _profile.Games.Select(NameOf).ToList();

    private string NameOf(string id) => _gameCatalog.Entries.FirstOrDefault(game => game.Id == id)?.Name ?? id;

    private static Profile Load(LogService log)
    {
        try
        {
            if (File.Exists(AppPaths.GameFocusFile))
                return JsonSerializer.Deserialize<Profile>(File.ReadAllText(AppPaths.GameFocusFile)) ?? new([], [], false);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            log.Warning("GameFocus profile unreadable", exception.Message);
        }
        return new([], [], false);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GameFocusFile)!);
            File.WriteAllText(AppPaths.GameFocusFile, JsonSerializer.Serialize(_profile));
        }
        catch (IOException exception)
        {
            _status.Text = exception.Message;
        }
    }

    private static Button Button(string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(8, 0, 0, 0) };
        button.SetResourceReference(StyleProperty, "SecondaryButton");
        button.Click += (_, _) => action();
        return button;
    }

    private static TextBlock Text(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        return block;
    }

    private static TextBlock Header(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 15 };

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    private static Border Card(params UIElement[] contents)
    {
        var stack = new StackPanel();
        foreach (var content in contents) stack.Children.Add(content);
        var border = new Border { Child = stack, Margin = new Thickness(0, 10, 0, 0) };
        border.SetResourceReference(StyleProperty, "CardBorder");
        return border;
    }
}
