/*
 * Lets the user toggle a Telegram proxy and check Telegram access, binding to the shared
 * application state and refreshing connectivity status each time the view loads.
 */
using System.Windows;
using System.Windows.Controls;
using AlveRex.Core;

namespace AlveRex.Views
{
    public partial class AccessView : UserControl
    {
        /// <summary>
        /// Blocks overlapping checks; a click during a check returns without doing anything.
        /// </summary>
        private bool _checking;

        public AccessView()
        {
            InitializeComponent();
            DataContext = App.Services.State;
            Loaded += (_, _) => App.Services.RefreshConnectivityStatus();
        }

        private async void TelegramButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggling is followed by a fresh access check so the shown result reflects the new
            // setting.
            await App.Services.ToggleTelegramProxyAsync();
            await CheckAsync();
        }

        private async void TelegramCheck_Click(object sender, RoutedEventArgs e)
        {
            await CheckAsync();
        }

        private async Task CheckAsync()
        {
            if (_checking)
                return;

            _checking = true;
            TelegramCheckText.Text = Lang.T("ПРОВЕРЯЕМ…", "CHECKING…");
            try
            {
                var result = await App.Services.AccessProbe.CheckTelegramAsync();
                TelegramAccessText.Text = result.Title + " · " + result.ShortText;
            }
            catch (Exception ex)
            {
                App.Services.Log.Warning("Не удалось проверить доступ к Telegram", ex.Message);
                TelegramAccessText.Text = ex.Message;
            }
            finally
            {
                // The button label is restored whether the check succeeded or threw.
                _checking = false;
                TelegramCheckText.Text = Lang.T("ПРОВЕРИТЬ ДОСТУП", "CHECK ACCESS");
            }
        }
    }
}
