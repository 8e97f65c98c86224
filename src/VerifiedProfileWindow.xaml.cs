/*
 * Runs the verification service's A/B/B/A test of one plan setting from a recipe text and a
 * confirmation box, and shows its status, captures and summary. The service's Changed event keeps
 * the status line current, marshalled onto the UI thread. Each run owns a fresh cancellation
 * source and disables the inputs until it ends; its finally block re-enables them unless the
 * window is closing. A close requested during a run is held back until cancellation and the run
 * have finished, after which the window closes itself.
 */
using System.ComponentModel;
using System.Windows;
using AlveRex.Controls;
using AlveRex.Services;

namespace AlveRex
{
    public partial class VerifiedProfileWindow : ToolWindow
    {
        private readonly VerifiedProfileService _service;
        private readonly Action? _openPlan;
        /// <summary>
        /// Replaced at each start; disposed at the next start or when the window closes.
        /// </summary>
        private CancellationTokenSource? _cancel;
        /// <summary>
        /// Task of the current run, awaited by Window_Closing so the window stays open until the
        /// run ends.
        /// </summary>
        private Task? _run;
        /// <summary>
        /// Set once a close was requested during a run; keeps the inputs disabled when that run
        /// ends.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Lets the deferred Close pass Window_Closing after the run has finished.
        /// </summary>
        private bool _allowClose;

        public VerifiedProfileWindow(VerifiedProfileService service, Action? openPlan = null)
        {
            _service = service;
            _openPlan = openPlan;
            InitializeComponent();
            HeaderTitle = Core.Lang.T("Smart Core · Проверенный профиль", "Smart Core · Verified profile");
            HeaderSubtitle = Core.Lang.T(
                "Premium · повторная проверка одной настройки",
                "Premium · repeated verification of one setting");
            IntroText.Text = Core.Lang.T(
                "CS2: запустите обычную игровую сессию. Опишите повторяемую сцену (тренировка/демо) и выполняйте одинаковую нагрузку во всех четырех замерах A/B/B/A. Проверяется одна безопасная настройка из текущего плана. После проверки исходное состояние возвращается.",
                "CS2: start an ordinary game session. Describe a repeatable training/demo scene and repeat the same workload in all four A/B/B/A captures. One safe current-plan setting is tested. The original state is restored afterwards.");
            RecipeBox.ToolTip = Core.Lang.T("Опишите карту, маршрут/демо и настройки графики — минимум 10 символов", "Describe map, route/demo and graphics settings — at least 10 characters");
            ConfirmText.Text = Core.Lang.T("Подтверждаю одинаковую воспроизводимую сцену и настройки. Не обычный неповторяемый матч.", "I confirm an identical repeatable scene and settings, not an uncontrolled live match.");
            StartButton.Content = Core.Lang.T("Начать A/B/B/A", "Start A/B/B/A");
            CancelButton.Content = Core.Lang.T("Отменить и вернуть", "Cancel and restore");
            PlanButton.Content = Core.Lang.T("Открыть текущий план", "Open current plan");
            LimitsText.Text = Core.Lang.T(
                "Экспериментальный режим для CS2. Сохраняются исходные замеры и результат повторной проверки; настройка после теста возвращается. Повторное применение — через текущий план Smart Core. Польза не гарантируется: если условия или улучшение не подтверждены, профиль не получает отметку проверки.",
                "Experimental CS2 mode. Original captures and repeated-verification results are saved; the setting is restored after the test. Reapply through the current Smart Core plan. A benefit is not guaranteed: unmatched conditions or unconfirmed improvement never earn a verified result.");
            StatusText.Text = _service.Status;
            _service.Changed += Service_Changed;
            Closing += Window_Closing;
            // Unsubscribing here keeps the service from holding this window after it closes.
            Closed += (_, _) =>
            {
                _service.Changed -= Service_Changed;
                _cancel?.Dispose();
            };
        }

        private void Service_Changed(object? sender, EventArgs e)
        {
            // Changed may fire off the UI thread; the handler re-enters itself through the
            // dispatcher before reading Status into the control.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => Service_Changed(sender, e));
                return;
            }
            StatusText.Text = _service.Status;
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (_service.IsRunning || _closing)
                return;
            // Disposes the previous run's source before replacing it, so each run has its own
            // token.
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            StartButton.IsEnabled = RecipeBox.IsEnabled = ConfirmBox.IsEnabled = PlanButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            _run = ExecuteAsync(_cancel.Token);
            await _run;
        }

        private async Task ExecuteAsync(CancellationToken token)
        {
            try
            {
                var result = await _service.RunAsync(new Models.VerifiedProfileRequest(RecipeBox.Text, ConfirmBox.IsChecked == true), token);
                RunsList.ItemsSource = result.Runs;
                // ActionId is appended only when it is non-empty, and the saved note only when the
                // result was saved.
                StatusText.Text = result.Summary + (result.ActionId.Length > 0 ? " · " + result.ActionId : "") +
                    (result.Saved ? Core.Lang.T(" · доказательства профиля сохранены", " · profile evidence saved") : "");
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, replaces the status with the exception
                // message.
                StatusText.Text = ex.Message;
            }
            finally
            {
                StartButton.IsEnabled = RecipeBox.IsEnabled = ConfirmBox.IsEnabled = !_closing;
                CancelButton.IsEnabled = false;
                // The plan button needs a callback, saved evidence from the last run and a window
                // that is not closing.
                PlanButton.IsEnabled = !_closing && _openPlan != null && _service.LastEvidence is { Saved: true };
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancel?.Cancel();
        }

        private void Plan_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the button's conditions at click time: no run in progress and saved
            // evidence.
            if (!_service.IsRunning && _service.LastEvidence is { Saved: true })
                _openPlan?.Invoke();
        }

        private async void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Without a running test the close proceeds at once. Otherwise this close is refused
            // and the run is cancelled and awaited, and a repeat request while waiting is simply
            // refused. Close is posted through the dispatcher after _allowClose is set, so it
            // starts a new closing pass that returns at this check.
            if (_allowClose || !_service.IsRunning)
                return;
            e.Cancel = true;
            if (_closing)
                return;
            _closing = true;
            _cancel?.Cancel();
            if (_run != null)
                await _run;
            _allowClose = true;
            Dispatcher.BeginInvoke(Close);
        }
    }
}
