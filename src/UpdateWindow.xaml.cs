/*
 * Shows an available update, downloads its installer with live progress, and then launches that
 * installer and shuts the application down. The same Update button serves both steps: once
 * _downloadedFile points to an existing file, a click launches it instead of downloading again.
 * _busy is set for the whole download and blocks the Enter and Escape keys and repeat clicks.
 * Closing the window during a download cancels the shared token and keeps the window open. The
 * ignore-this-version choice is saved when the user picks Later or closes the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex
{
    public partial class UpdateWindow : ToolWindow
    {
        private readonly UpdateInfo _update;
        /// <summary>
        /// One token source for the window's lifetime; both Later and closing cancel the download
        /// through it.
        /// </summary>
        private readonly CancellationTokenSource _downloadCts = new();
        /// <summary>
        /// Path returned by the last successful download; it stays null until then, and setting it
        /// is what switches the button into install mode.
        /// </summary>
        private string? _downloadedFile;
        /// <summary>
        /// True only while a download is in flight; reset in the finally block of Update_Click
        /// whatever the outcome.
        /// </summary>
        private bool _busy;

        public UpdateWindow(UpdateInfo update)
        {
            _update = update;
            InitializeComponent();
            HeaderSubtitle = Lang.T("Доступно обновление", "An update is available");
            WindowsBranding.ApplyWindowIcon(this);

            UpdateTitleText.Text = update.Title;
            InstalledVersionText.Text = AppBrand.Version;
            NewVersionText.Text = update.Version;
            // Prefers the release's own change list when it has at least one entry; a null or
            // empty list falls back to the built-in notes for that version.
            var changes = update.Changes is { Count: > 0 } releaseChanges
                ? releaseChanges
                : ReleaseNotes.For(update.Version);
            ChangesList.ItemsSource = changes;
            SizeText.Text = Lang.T($"Размер: {update.SizeText}", $"Size: {update.SizeText}");
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;

            // A click after a finished download launches the saved installer; if that file has
            // since been removed, this check fails and the download runs again.
            if (!string.IsNullOrWhiteSpace(_downloadedFile) && File.Exists(_downloadedFile))
            {
                await LaunchInstallerAsync(_downloadedFile);
                return;
            }

            _busy = true;
            ProgressPanel.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            IgnoreVersionCheckBox.IsEnabled = false;
            ProgressStatusText.Text = Lang.T("Скачивание обновления", "Downloading the update");

            try
            {
                // Progress<T> posts each report to the context it was created on, here the UI
                // thread, so the handler can touch controls directly. With an unknown total the
                // percent reads as an ellipsis and the size shows only the received bytes.
                var progress = new Progress<UpdateDownloadProgress>(value =>
                {
                    DownloadProgress.Value = value.Percent;
                    ProgressPercentText.Text = value.TotalBytes > 0 ? $"{value.Percent:0}%" : "…";
                    ProgressSizeText.Text = FormatProgress(value.ReceivedBytes, value.TotalBytes);
                });
                _downloadedFile = await App.Services.Updates.DownloadAsync(_update, progress, _downloadCts.Token);

                ProgressStatusText.Text = Lang.T("Обновление готово", "The update is ready");
                ProgressPercentText.Text = "100%";
                DownloadProgress.Value = 100;
                // The same button now installs; the next click takes the launch branch at the top
                // of this method.
                UpdateButton.Content = Lang.T("УСТАНОВИТЬ", "INSTALL");
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                ProgressStatusText.Text = Lang.T("Загрузка отменена", "The download was cancelled");
                ProgressSizeText.Text = Lang.T("Можно повторить позже.", "You can retry later.");
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ProgressStatusText.Text = Lang.T("Не удалось загрузить", "The download failed");
                ProgressSizeText.Text = HumanizeDownloadError(ex);
                // _downloadedFile is assigned only on success, so after a failure the relabelled
                // button starts the download again.
                UpdateButton.Content = Lang.T("ПОВТОРИТЬ", "RETRY");
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
            finally
            {
                // Runs after success, cancellation and failure alike, so closing and the keyboard
                // shortcuts work again after any outcome.
                _busy = false;
                IgnoreVersionCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stops an active game session and then the managed connectivity, ignoring their errors so
        /// a failing stop does not block the installer. The installer gets --wait-pid with this
        /// process id, and only after it has started are the dialog result and shutdown requested;
        /// if starting it throws, the window stays open and a warning box shows the reason.
        /// </summary>
        private async Task LaunchInstallerAsync(string path)
        {
            try
            {
                var session = App.Services.State.GameSession;
                if (session.Active)
                {
                    try { await App.Services.StopGameSessionAsync(); }
                    catch { }
                }

                try
                {
                    await App.Services.StopManagedConnectivityAsync();
                }
                catch { }

                int currentPid = Environment.ProcessId;
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Arguments = $"--wait-pid {currentPid}",
                });
                DialogResult = true;
                App.RequestApplicationShutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.T("Не удалось запустить установщик.\n\n" + ex.Message, "The installer could not be started.\n\n" + ex.Message),
                    "melbevel's optimizer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            SaveIgnorePreference();
            // Stops a download that is still running before the dialog is dismissed.
            if (_busy)
                _downloadCts.Cancel();
            DialogResult = false;
        }

        private void SaveIgnorePreference()
        {
            // Saves only when the box is checked; an unchecked box leaves any earlier ignored
            // version in place.
            if (IgnoreVersionCheckBox.IsChecked != true)
                return;

            App.Services.State.Settings.IgnoredUpdateVersion = _update.Version;
            App.Services.SaveSettings();
        }

        /// <summary>
        /// A total of zero or less means the size is unknown, so only the received amount is shown:
        /// 2097152 received of 0 gives 2.0 MB.
        /// </summary>
        private static string FormatProgress(long received, long total)
        {
            if (total <= 0)
                return FormatBytes(received);
            return FormatBytes(received) + " / " + FormatBytes(total);
        }

        /// <summary>
        /// Below 1048576 bytes the value is shown in whole kilobytes, with negatives clamped to 0:
        /// 524288 gives 512 KB. From 1048576 up it is megabytes with one decimal: 1572864 gives 1.5
        /// MB.
        /// </summary>
        internal static string FormatBytes(long value)
        {
            if (value < 1048576)
                return Lang.T($"{Math.Max(0, value) / 1024.0:0} КБ", $"{Math.Max(0, value) / 1024.0:0} KB");
            return Lang.T($"{value / 1048576.0:0.0} МБ", $"{value / 1048576.0:0.0} MB");
        }

        private static string HumanizeDownloadError(Exception exception)
        {
            // Arms are tested top to bottom: data and I/O errors pass their own message through,
            // access and network errors get fixed advice, and anything else gets a generic retry
            // message.
            return exception switch
            {
                InvalidDataException => exception.Message,
                IOException => exception.Message,
                UnauthorizedAccessException => Lang.T(
                    "Windows не разрешила сохранить обновление. Закройте старый setup-файл и повторите попытку.",
                    "Windows would not let the update be saved. Close the old setup file and try again."),
                HttpRequestException => Lang.T(
                    "Сервер временно недоступен. Проверьте интернет и повторите попытку.",
                    "The server is temporarily unavailable. Check the internet and try again."),
                _ => Lang.T("Не удалось сохранить обновление. Повторите попытку.", "The update could not be saved. Try again.")
            };
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape act like the two buttons, but are ignored during a download so they
            // cannot start a second one or dismiss the window mid-transfer.
            if (e.Key == Key.Enter && !_busy)
            {
                Update_Click(UpdateButton, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && !_busy)
            {
                Later_Click(LaterButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing during a download only cancels it and keeps the window open; once
            // Update_Click resets _busy, a later close goes through and saves the preference.
            if (_busy)
            {
                _downloadCts.Cancel();
                e.Cancel = true;
                return;
            }

            SaveIgnorePreference();
        }

        private void Site_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link through the shell's default handler; a failure is only logged,
                // and the event is marked handled either way so the hyperlink does nothing
                // further.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                App.Services.Log.Warning(Lang.T("Не удалось открыть сайт", "The site could not be opened"), ex.Message);
            }
            e.Handled = true;
        }
    }
}
