using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Views;

/// <summary>
/// Тест интернет-связи: отдельная страница, изолированная от остальных экранов.
/// </summary>
public partial class LatencyView : UserControl
{
    /// <summary>
    /// Non-null only while a test runs; Start_Click uses this to decide whether the button starts a
    /// test or cancels the current one, and the finally block always resets it to null.
    /// </summary>
    private CancellationTokenSource? _running;

    /// <summary>Серверы один раз проверяются на скорость ответа — чтобы удобно было выбрать ближний.</summary>
    private bool _serversProbed;
    /// <summary>
    /// Same start-or-stop role for the route trace; TracePathAsync refuses to start a second trace
    /// while this is set.
    /// </summary>
    private CancellationTokenSource? _pathRunning;

    /// <summary>Живой отчёт по этапам — обновляется из сервиса, привязан к интерфейсу.</summary>
    private readonly InternetTestProgress _progress = new();

    public LatencyView()
    {
        InitializeComponent();
        DataContext = App.Services.State;

        ServerCombo.ItemsSource = App.Services.InternetTest.Targets;
        ServerCombo.SelectedIndex = 0;

        // Поля прогресса — обычный объект, без привязок к WPF и к тому же потоку: отсюда мы
        // аккуратно переносим обновления на поток интерфейса и раскладываем по экрану.
        _progress.PropertyChanged += (_, args) => Dispatcher.Invoke(() => ApplyProgress(args.PropertyName));

        Loaded += async (_, _) =>
        {
            App.Services.Localization.Apply(this);
            // Ranking runs at most once per view instance, so reloading the page (for example,
            // switching tabs and back) does not probe every server again; smoke tests skip network
            // probing entirely.
            if (App.IsSmokeTest || _serversProbed) return;
            _serversProbed = true;

            await RankServersAsync();
        };
    }

    /// <summary>
    /// Проверяет все серверы и выбирает ближний — с которого тест пойдёт заметно быстрее,
    /// чем из далёкого региона. На слабом канале разница даёт правильный (а не искажённый)
    /// результат: тест не упирается в задержку до сервера.
    /// </summary>
    private async Task RankServersAsync()
    {
        ServerLatencyText.Text = Lang.T("подбираем сервер…", "picking a server…");
        var best = default(InternetTestTarget);
        // Starting at -1 lets the first server that answers at all win the first comparison.
        var bestAnswered = -1;
        var bestMedian = double.MaxValue;
        foreach (var target in App.Services.InternetTest.Targets)
        {
            var (answered, _, median) = await App.Services.InternetTest.RankTargetAsync(target);
            // A server that answered no probes is never a candidate, even if it is the only one.
            if (answered == 0) continue;
            // More answered probes beat a lower median; the median only breaks ties. For example,
            // 5 answers at 80 ms beat 4 answers at 20 ms.
            if (answered > bestAnswered || (answered == bestAnswered && median < bestMedian))
            {
                best = target;
                bestAnswered = answered;
                bestMedian = median;
            }
        }

        if (best is null)
        {
            ServerLatencyText.Text = Lang.T("серверы не отвечают", "servers are not responding");
            return;
        }

        // Setting SelectedItem raises Server_SelectionChanged, which probes the chosen server once
        // and overwrites the text set here once that probe returns.
        ServerCombo.SelectedItem = best;
        ServerLatencyText.Text = Lang.T($"{best.Name} · {bestMedian:0} мс", $"{best.Name} · {bestMedian:0} ms");
    }

    /// <summary>
    /// Сменили сервер — сразу показывает, как до него добираемся. Так видно, выбран ли
    /// близкий сервер: на слабом канале он на десятки миллисекунд быстрее далёкого, а тест
    /// честнее, когда он не упирается в задержку до сервера.
    /// </summary>
    private async void Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the SelectedIndex = 0 set in the constructor, before the view is loaded, so no
        // probe runs before ranking.
        if (!IsLoaded || App.IsSmokeTest) return;
        if (ServerCombo.SelectedItem is not InternetTestTarget target) return;

        ServerLatencyText.Text = Lang.T(target.Name + " · проверяем…", target.Name + " · checking…");
        var ping = await App.Services.InternetTest.ProbeOnceAsync(target);
        ServerLatencyText.Text = ping is null
            ? Lang.T(target.Name + " · нет ответа", target.Name + " · no reply")
            : Lang.T($"{target.Name} · {ping:0} мс", $"{target.Name} · {ping:0} ms");
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Во время теста та же кнопка становится «Остановить» и честно прерывает измерения.
        if (_running is not null)
        {
            // Only requests cancellation; cleanup and the button text are handled by the finally
            // block of the run already awaiting RunAsync.
            await _running.CancelAsync();
            return;
        }

        if (ServerCombo.SelectedItem is not InternetTestTarget target) return;

        _running = new CancellationTokenSource();
        StartButtonText.Text = Lang.T("Остановить", "Stop");
        MethodCard.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        PhaseList.ItemsSource = null;
        VerdictList.ItemsSource = null;
        // Новый замер — чистый график с нуля.
        LiveGraph.Capacity = 400;
        LiveGraph.Clear();
        GraphHint.Visibility = Visibility.Collapsed;
        // Zeroing these raises progress events, which reset the live speed fields to "—" until the
        // new run reports values.
        _progress.DownloadMbps = 0;
        _progress.UploadMbps = 0;

        try
        {
            void OnSample(double bitsPerSecond) =>
                Dispatcher.BeginInvoke(() => LiveGraph.Add(bitsPerSecond));
            var result = await App.Services.InternetTest.RunAsync(target, _progress, OnSample, _running.Token);
            PhaseList.ItemsSource = new[] { result.Unloaded, result.Download, result.Upload };
            VerdictList.ItemsSource = result.Verdicts;

            OverallGradeText.Text = result.OverallText;
            OverallGradeText.Foreground = Brush(result.OverallHex);
            OverallSummaryText.Text = result.OverallSummary;
            ResultMetaText.Text = result.Target.Name + " · " + result.CompletedText;
            ResultDownText.Text = Lang.T(result.DownloadText + " Мбит/с", result.DownloadText + " Mbps");
            ResultUpText.Text = Lang.T(result.UploadText + " Мбит/с", result.UploadText + " Mbps");
            // The worse of the two loaded phases is shown as the lag under load.
            ResultBloatText.Text = Lang.T($"+{Math.Max(result.DownloadBloatMs, result.UploadBloatMs):0} мс",
                $"+{Math.Max(result.DownloadBloatMs, result.UploadBloatMs):0} ms");
            ResultPanel.Visibility = Visibility.Visible;

            App.Services.State.LastInternetTest = result;
            // The same maximum is handed to SmartCore as its last lag-under-load value.
            App.Services.SmartCore.LastBufferbloatMs = Math.Max(result.DownloadBloatMs, result.UploadBloatMs);
            App.Services.RememberLinkMeasurement(result);
            App.Services.State.StatusMessage = Lang.T(
                "Интернет-тест завершён: " + result.OverallText.ToLowerInvariant() + ".",
                "Internet test finished: " + result.OverallText.ToLowerInvariant() + ".");

            // The trace is awaited inside the try, so _running stays set and the button keeps
            // saying "Stop" until the trace ends; pressing it then cancels nothing, because the
            // trace has its own token source.
            if (NeedsRouteTrace(result))
                await TracePathAsync(ResolvePathTarget());
        }
        catch (OperationCanceledException)
        {
            // Тест остановлен: частичными цифрами страница не заполняется.
            _progress.PhaseText = Lang.T("Тест остановлен", "Test stopped");
            // Only the progress text and bar are reset; the result panel stays collapsed from the
            // start of this run.
            _progress.Percent = 0;
        }
        catch (Exception exception)
        {
            // Сбойный тест честно показывается на экране.
            _progress.Phase = InternetTestPhase.Failed;
            _progress.PhaseText = Lang.T("Тест не выполнен", "Test failed");
            _progress.Percent = 0;
            App.Services.Log.Warning("Интернет-тест не выполнен", exception.Message);
            MessageBox.Show(exception.Message, "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the next click always starts
            // a new test.
            _running?.Dispose();
            _running = null;
            StartButtonText.Text = Lang.T("Запустить тест", "Start test");
        }
    }

    /// <summary>
    /// Живой отчёт по ходу теста: раскладывает изменившееся поле прогресса по экрану.
    /// </summary>
    private void ApplyProgress(string? propertyName)
    {
        switch (propertyName)
        {
            case nameof(InternetTestProgress.PhaseText):
                LivePhaseText.Text = _progress.PhaseText;
                break;
            case nameof(InternetTestProgress.Percent):
                PhaseProgress.Value = _progress.Percent;
                break;
            case nameof(InternetTestProgress.CurrentMs):
                LivePingText.Text = $"{_progress.CurrentMs:0}";
                // Resource reference rather than a fixed brush, so the color follows theme
                // changes.
                LivePingText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                    "Brush.TextPrimary");
                break;
            case nameof(InternetTestProgress.DownloadMbps):
                // Zero or below shows "—" rather than "0.0", which keeps "not measured yet" apart
                // from a real value.
                LiveDownText.Text = _progress.DownloadMbps > 0 ? $"{_progress.DownloadMbps:0.0}" : "—";
                break;
            case nameof(InternetTestProgress.UploadMbps):
                LiveUpText.Text = _progress.UploadMbps > 0 ? $"{_progress.UploadMbps:0.0}" : "—";
                break;
        }
    }

    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// До какого адреса проходить путь: к игровому серверу, если он уже известен, иначе к
    /// выбранному серверу теста.
    /// </summary>
    private string ResolvePathTarget()
    {
        var live = App.Services.State.LiveLatency;
        // A known game endpoint takes priority over the test server, because that is the path the
        // game traffic actually uses.
        if (live.IsGameEndpoint && !string.IsNullOrWhiteSpace(live.Target)) return live.Target;

        // Игра не найдена — путь строится до выбранного сервера теста.
        if (ServerCombo.SelectedItem is InternetTestTarget selected && !string.IsNullOrWhiteSpace(selected.Host))
            return selected.Host;

        // Fallback used when there is neither a game endpoint nor a test server host.
        return "1.1.1.1";
    }

    /// <summary>
    /// Трассировка нужна, когда в спокойной фазе есть потери или заметный джиттер.
    /// </summary>
    private static bool NeedsRouteTrace(InternetTestResult result)
        => result.Unloaded.EffectiveLossPercent > 0.5 || result.Unloaded.JitterMs > 10;

    /// <summary>The full scan: gateway, internet base, VPN, path MTU and the game regions; the result shows below.</summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        ScanButton.IsEnabled = false;
        try { await App.Services.RunLatencyScanAsync(); }
        finally { ScanButton.IsEnabled = true; }
    }

    private void Route_Click(object sender, RoutedEventArgs e)
    {
        // Without PRO only the explanation is shown, and the route tool window is never opened.
        if (!App.Services.State.HasPlusAccess)
        {
            MessageBox.Show(Lang.T(
                "Маршрут MelbeVel Beta доступен только в PRO.\n\nPRO направляет через relay только подтверждённые игровые IP, без VPN для всего ПК.",
                "MelbeVel Route Beta is available in PRO only.\n\nPRO routes only confirmed game IPs through relay, never the whole PC."),
                "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Modal and owned by the host window, so it stays on top of it and blocks it until closed.
        var window = new RouteToolWindow { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void Path_Click(object sender, RoutedEventArgs e)
    {
        if (_pathRunning is not null)
        {
            await _pathRunning.CancelAsync();
            return;
        }

        await TracePathAsync(ResolvePathTarget());
    }

    private async Task TracePathAsync(string target)
    {
        // Guards the call from Start_Click: if a manual trace is already running, the automatic
        // one is skipped rather than queued.
        if (_pathRunning is not null) return;

        _pathRunning = new CancellationTokenSource();
        PathButtonText.Text = Lang.T("ОСТАНОВИТЬ", "STOP");
        PathHopList.ItemsSource = null;
        PathVerdictCard.Visibility = Visibility.Collapsed;
        PathTargetText.Text = Lang.T(
            "Идём до " + target + " — это занимает около десяти секунд.",
            "Tracing to " + target + " — this takes about ten seconds.");
        try
        {
            // The value 8 is passed through to ScanRouteAsync as given.
            var scan = await App.Services.NetworkDiagnostics.ScanRouteAsync(target, 8, _pathRunning.Token);
            ShowPathScan(scan);
        }
        catch (OperationCanceledException)
        {
            PathTargetText.Text = Lang.T("Обход маршрута остановлен.", "Route trace stopped.");
        }
        catch (Exception exception)
        {
            App.Services.Log.Warning("Не удалось пройти маршрут", exception.Message);
            PathTargetText.Text = exception.Message;
        }
        finally
        {
            _pathRunning?.Dispose();
            _pathRunning = null;
            PathButtonText.Text = Lang.T("ПРОЙТИ МАРШРУТ", "TRACE THE ROUTE");
        }
    }

    /// <summary>
    /// Заполняет блок «Маршрут» результатом RoutePathScan.
    /// </summary>
    private void ShowPathScan(RoutePathScan scan)
    {
        // An incomplete scan shows only its error text and does not update SmartCore or the status
        // bar.
        if (!scan.Completed)
        {
            PathHopList.ItemsSource = null;
            PathVerdictCard.Visibility = Visibility.Collapsed;
            PathTargetText.Text = scan.Error;
            return;
        }

        PathHopList.ItemsSource = scan.Hops;
        PathVerdictTitle.Text = scan.Title;
        PathVerdictTitle.Foreground = Brush(scan.AccentHex);
        PathVerdictSummary.Text = scan.Summary;
        // The time shown is when the result is displayed, in local time.
        PathVerdictMeta.Text = Lang.T(
            $"{scan.Target} · {scan.HopCountText} · проверено {DateTime.Now:HH:mm}",
            $"{scan.Target} · {scan.HopCountText} · checked at {DateTime.Now:HH:mm}");
        PathVerdictCard.Visibility = Visibility.Visible;
        PathTargetText.Text = "";

        App.Services.SmartCore.LastRoutePath = scan;
        App.Services.State.StatusMessage = scan.Title + ".";
    }
}
