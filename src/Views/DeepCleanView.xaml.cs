/*
 * Code-behind for the Deep Clean screen that turns clicks into calls on the view model and the
 * DeepClean service. A scan creates a fresh cancellation source in _scan and calls BeginScan,
 * awaits ScanAsync with progress pushed into StatusText, then hands the report to Apply or, on
 * failure or cancellation, a message to EndScan. Deletion collects the ticked items, asks for
 * confirmation, awaits RemoveAsync, then lets AfterRemove prune the list and rereads the drive
 * gauge. Reveal and Uninstall start external processes for one row, taken from the clicked
 * button's Tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Views
{
    /// <summary>
    /// Deep Clean: finds large files that have not been opened for a long time, folders that no
    /// installed program claims, and the installed programs themselves.
    ///
    /// Nothing is selected in advance. Ticked files and folders go to the Recycle Bin only after a
    /// confirmation; programs are removed through their own uninstaller.
    /// </summary>
    public partial class DeepCleanView
    {
        private readonly DeepCleanViewModel _model = new();
        /// <summary>
        /// Holds the source for the scan in progress; the Scan button and Unloaded both cancel
        /// through it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _scan;

        public DeepCleanView()
        {
            InitializeComponent();
            DataContext = _model;
            // The drive gauge is reread every time the view is loaded, not only once at
            // construction.
            Loaded   += (_, _) => _model.ReadDrive();
            // Cancels a running scan when the view leaves the visual tree; if nothing was ever
            // scanned, _scan is null and this does nothing.
            Unloaded += (_, _) => _scan?.Cancel();
        }

        private void Age_Checked(object sender, RoutedEventArgs e)
        {
            // The radio button's Tag carries the number of days as text; a missing or non-numeric
            // Tag leaves AgeDays unchanged.
            if (sender is RadioButton radio && radio.Tag is string tag && int.TryParse(tag, out int days))
                _model.AgeDays = days;
        }

        private void Size_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio && radio.Tag is string tag && int.TryParse(tag, out int mb))
                _model.MinimumMegabytes = mb;
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio && radio.Tag is string tab) _model.ShowTab(tab);
        }

        /// <summary>
        /// The same button starts a scan and stops one; Busy decides which.
        /// </summary>
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // A click during a scan only cancels; the awaiting call below then ends in the
            // OperationCanceledException branch if ScanAsync observes the token.
            if (_model.Busy) { _scan?.Cancel(); return; }
            // The previous source is disposed before being replaced, so each scan owns exactly one
            // source.
            _scan?.Dispose();
            _scan = new System.Threading.CancellationTokenSource();
            _model.BeginScan();

            try
            {
                // Megabytes become bytes in long arithmetic so large thresholds cannot overflow
                // int; 20 MB becomes 20 × 1024 × 1024 = 20,971,520.
                var options = new DeepCleanScanOptions(_model.AgeDays, _model.MinimumMegabytes * 1024L * 1024L, 5L * 1024L * 1024L, true, true, true);
                // Progress created on the UI thread posts each report back to that thread, so
                // StatusText is set where the bindings expect it.
                var progress = new Progress<string>(text => _model.StatusText = text);
                var report = await App.Services.DeepClean.ScanAsync(options, progress, _scan.Token);
                _model.Apply(report);
            }
            catch (OperationCanceledException)
            {
                _model.EndScan(Lang.T("Поиск остановлен.", "The scan was stopped."));
            }
            catch (Exception error)
            {
                _model.EndScan(Lang.T("Поиск не завершён: " + error.Message, "The scan did not finish: " + error.Message));
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) => _model.SetAllSelected(true);
        private void SelectNone_Click(object sender, RoutedEventArgs e) => _model.SetAllSelected(false);

        /// <summary>
        /// Shows the object in Explorer without changing it. A file opens its folder with that file
        /// selected; a directory opens on its own.
        /// </summary>
        private void Reveal_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DeepCleanItem item) return;
            try
            {
                // The finding may have been moved or deleted since the scan, so the path is
                // checked again before starting Explorer.
                if (!File.Exists(item.Path) && !Directory.Exists(item.Path))
                {
                    System.Windows.MessageBox.Show(
                        Lang.T("Этого пути больше нет.", "That path no longer exists."),
                        "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // A file is passed with /select, so Explorer opens its parent folder with it
                // highlighted; a directory is passed on its own. Both are quoted so paths with
                // spaces stay one argument.
                string argument = File.Exists(item.Path) ? "/select,\"" + item.Path + "\"" : "\"" + item.Path + "\"";
                Process.Start(new ProcessStartInfo("explorer.exe", argument) { UseShellExecute = true });
            }
            catch (Exception error) { App.Services.Log.Warning("Deep Clean: проводник не открылся", error.Message); }
        }

        /// <summary>
        /// Uninstalling a program is its author's job, and a program's own uninstaller knows what
        /// belongs to it. The view names the program and asks first.
        /// </summary>
        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // Rows that cannot be uninstalled are ignored even if their button is clicked.
            if (sender is not Button button || button.Tag is not DeepCleanItem item || !item.CanUninstall) return;

            var answer = System.Windows.MessageBox.Show(
                Lang.T("Запустить удаление программы «" + item.Name + "»?\n\nОткроется её собственный деинсталлятор — дальше он спросит подтверждение сам.",
                       "Start uninstalling \"" + item.Name + "\"?\n\nIts own uninstaller will open and ask for confirmation."),
                "melbevel's optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                // The stored uninstall command is split into an executable and its arguments
                // before being started.
                var (file, arguments) = DeepCleanService.SplitCommand(item.UninstallCommand);
                Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
                App.Services.Log.Info("Deep Clean", Lang.T("Запущено удаление: " + item.Name, "Uninstall started: " + item.Name));
            }
            catch (Exception error)
            {
                System.Windows.MessageBox.Show(Lang.T("Деинсталлятор не запустился: " + error.Message, "The uninstaller did not start: " + error.Message),
                    "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Selection spans every tab, not just the visible one, and only includes items that
            // can be deleted.
            var chosen = _model.Selection();
            if (chosen.Count == 0) return;

            long bytes = 0;
            // The total size is shown in the confirmation so the user sees how much is at stake.
            foreach (var item in chosen) bytes += item.Bytes;

            var answer = System.Windows.MessageBox.Show(
                Lang.T($"Отправить в корзину {chosen.Count} объект(ов) на {DeepCleanService.FormatBytes(bytes)}?\n\nПока корзина не очищена, всё это можно вернуть.",
                       $"Send {chosen.Count} item(s), {DeepCleanService.FormatBytes(bytes)}, to the Recycle Bin?\n\nAnything there can be restored until the bin is emptied."),
                "melbevel's optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            // Busy is set directly instead of through BeginScan, so the current findings stay on
            // screen during removal.
            _model.Busy = true;
            _model.StatusText = Lang.T("Отправляю в корзину…", "Sending to the Recycle Bin…");
            try
            {
                var result = await App.Services.DeepClean.RemoveAsync(chosen);
                _model.AfterRemove(chosen, result);
                // A dialog appears only when something went wrong; it lists at most 12 problems
                // and uses a warning icon only if nothing was removed.
                if (result.Problems.Count > 0)
                    System.Windows.MessageBox.Show(result.Message + "\n\n" + string.Join('\n', System.Linq.Enumerable.Take(result.Problems, 12)),
                        "melbevel's optimizer", MessageBoxButton.OK, result.Removed > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception error)
            {
                _model.StatusText = Lang.T("Удаление не выполнено: " + error.Message, "The deletion failed: " + error.Message);
            }
            finally
            {
                // Runs whatever happened above, so the screen never stays busy, and the gauge
                // shows the space that was freed.
                _model.Busy = false;
                _model.ReadDrive();
            }
        }
    }
}
