using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : ToolWindow, global::System.Windows.Markup.IComponentConnector
    {

        private bool _activationInProgress;
        private readonly string? _initialMessage;
        public ActivationWindow(string? initialMessage = null)
        {
            _initialMessage = initialMessage;
            InitializeComponent();
            HeaderSubtitle = Lang.T("Версия 8.2.2", "Version 8.2.2");
            Loaded += (_, _) =>
            {
                LicenseKeyBox.Focus();
                if (!string.IsNullOrWhiteSpace(_initialMessage))
                {
                    ShowStatus(HumanizeInitialMessage(_initialMessage), success: false);
                }
            };
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (_activationInProgress)
            {
                return;
            }

            // The key is trimmed, and a blank key is rejected without any online check.
            var key = LicenseKeyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowStatus(Lang.T("Введите ключ доступа.", "Enter an access key."), success: false);
                return;
            }

            // Set before the first await so repeated clicks, Enter presses and window closing are
            // all refused until the check ends.
            _activationInProgress = true;
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = Lang.T("ПРОВЕРЯЕМ КЛЮЧ…", "CHECKING THE KEY…");
            LicenseKeyBox.IsEnabled = false;
            // The in-progress text uses the success colour, not the error one.
            ShowStatus(Lang.T("Проверяем ключ…", "Checking the key…"), success: true);

            try
            {
                var result = await App.Services.License.ActivateAsync(key);
                if (!result.Success)
                {
                    ShowStatus(HumanizeActivationError(result), success: false);
                    return;
                }

                ShowStatus(Lang.T("Успешно. Открываем MelbeVel…", "Success. Opening MelbeVel…"), success: true);
                // A short pause so the success text is visible before the dialog closes.
                await Task.Delay(280);
                // Clear the flag before setting DialogResult. Setting it closes the window, and
                // Window_Closing would cancel the close while the flag is still true.
                _activationInProgress = false;
                DialogResult = true;
            }
            finally
            {
                // After a successful close the window is no longer visible, so the controls are
                // left alone. On failure or an exception, the form is restored so the user can
                // retry.
                if (IsVisible)
                {
                    _activationInProgress = false;
                    ActivateButton.IsEnabled = true;
                    ActivateButton.Content = Lang.T("АКТИВИРОВАТЬ", "ACTIVATE");
                    LicenseKeyBox.IsEnabled = true;
                    LicenseKeyBox.Focus();
                    LicenseKeyBox.SelectAll();
                }
            }
        }

        private static string HumanizeActivationError(LicenseActivationResult result)
        {
            // Unknown codes fall back to the service's own message, or to a generic text when that
            // is blank.
            return result.ErrorCode switch
            {
                "invalid_format" or "invalid_key" => Lang.T("Ключ не найден. Проверьте символы и попробуйте ещё раз.", "Key not found. Check the characters and try again."),
                "key_used" => Lang.T("Ключ уже используется на другом компьютере.", "This key is already in use on another computer."),
                "expired" => Lang.T("Срок действия ключа закончился.", "The key has expired."),
                "revoked" => Lang.T("Этот ключ больше не действует.", "This key is no longer valid."),
                "timeout" or "network_error" => Lang.T("Нет подключения. Проверьте интернет и повторите попытку.", "No connection. Check the internet and try again."),
                _ => string.IsNullOrWhiteSpace(result.Message)
                    ? Lang.T("Не удалось активировать ключ. Попробуйте ещё раз.", "The key could not be activated. Try again.")
                    : Lang.Phrase(result.Message)
            };
        }

        /// <summary>
        /// Matches Russian fragments in order, and the first match wins. Any other message is shown
        /// unchanged.
        /// </summary>
        private static string HumanizeInitialMessage(string message)
        {
            if (message.Contains("срок", StringComparison.OrdinalIgnoreCase))
            {
                return Lang.T("Срок действия ключа закончился. Введите новый ключ.", "The key has expired. Enter a new key.");
            }

            if (message.Contains("связ", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("подключ", StringComparison.OrdinalIgnoreCase))
            {
                return Lang.T("Нет подключения. Проверьте интернет и повторите попытку.", "No connection. Check the internet and try again.");
            }

            if (message.Contains("сброш", StringComparison.OrdinalIgnoreCase))
            {
                return Lang.T("Привязка ключа была сброшена. Активируйте его снова.", "The key binding was reset. Activate it again.");
            }

            return message;
        }

        private void ShowStatus(string message, bool success)
        {
            StatusText.Text = message;
            StatusText.Foreground = success
                ? (Brush)FindResource("Brush.Success")
                : (Brush)FindResource("Brush.Error");
            StatusText.Visibility = Visibility.Visible;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_activationInProgress)
            {
                e.Cancel = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same handler as the button. It is ignored while a check runs.
            if (e.Key == Key.Return && !_activationInProgress)
            {
                Activate_Click(ActivateButton, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && !_activationInProgress)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
