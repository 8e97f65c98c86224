/*
 * Lists startup entries and lets the user disable or restore a chosen set of them. Each load puts
 * the entries that the management service lists as disabled first, followed by the active ones the
 * analyzer finds. A shared busy flag makes refreshes and batches run one at a time. A journal flag
 * enables both change buttons only when the disabled list loaded without error. A batch runs on a
 * worker thread, counts changed, skipped and failed entries, then reloads the list and shows
 * per-entry details.
 */
using System.Diagnostics;
using System.Windows;
using AlveRex.Controls;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex;

public partial class StartupToolWindow : ToolWindow
{
    private readonly StartupAnalyzer _analyzer;
    private readonly StartupManagementService _manager;
    /// <summary>
    /// Set while a refresh or batch runs; both operations return early when it is set, and
    /// UpdateButtons disables the controls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cleared at the start of every reload, so a reload that throws leaves changes blocked until a
    /// later reload succeeds.
    /// </summary>
    private bool _journalReady;

    public StartupToolWindow(StartupAnalyzer analyzer, StartupManagementService manager)
    {
        _analyzer = analyzer;
        _manager = manager;
        InitializeComponent();
        HeaderTitle = Lang.T("Автозагрузка", "Startup");
        HeaderSubtitle = Lang.T("Изменения только по вашему выбору", "Changes only by your choice");
        NoticeText.Text = Lang.T("Отметьте нужные записи. Изменения вступят в силу при следующем входе.", "Select entries. Changes take effect at next sign-in.");
        BatchDetails.Header = Lang.T("Подробнее", "Details");
        CommandDetails.Header = Lang.T("Команда запуска", "Startup command");
        NoticeText.ToolTip = Lang.T("«Тяжёлое» — оценка по имени. Папки автозагрузки доступны для просмотра.", "‘Heavy’ is estimated by name. Startup folders are read-only.");
        DisableButton.Content = Lang.T("Отключить выбранное", "Disable selected");
        RestoreButton.Content = Lang.T("Вернуть выбранное", "Restore selected");
        RefreshButton.Content = Lang.T("Обновить", "Refresh");
        WindowsButton.Content = Lang.T("Настройки Windows", "Windows settings");
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Disabled is true for entries taken from the manager's disabled list; Title prefixes those
    /// with a localized marker.
    /// </summary>
    private sealed record Row(StartupItem Item, bool Disabled)
    {
        public string Title => (Disabled ? Lang.T("Отключено · ", "Disabled · ") : "") + Item.Name;
    }

    /// <summary>
    /// Only active entries whose Source is exactly "HKCU Run" or "HKLM Run" qualify; any other
    /// source is view-only here.
    /// </summary>
    private static bool CanDisable(Row row) =>
        !row.Disabled && row.Item.Source is "HKCU Run" or "HKLM Run";

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true; UpdateButtons();
        try
        {
            BatchDetails.Visibility = Visibility.Collapsed;
            StatusText.Text = await ReloadRowsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = Lang.T("Не удалось обновить список: ", "Could not refresh: ") + ex.Message;
        }
        finally { _busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Exceptions propagate to the caller. The returned text is the status hint: either that
    /// changes can be restored, or the journal error.
    /// </summary>
    private async Task<string> ReloadRowsAsync()
    {
        _journalReady = false;
        var active = await _analyzer.AnalyzeStartupAsync();
        // ListDisabled and LastError are read together in the same background call, so the error
        // belongs to that listing.
        var disabled = await Task.Run(() => (Items: _manager.ListDisabled(), Error: _manager.LastError));
        ItemsList.ItemsSource = disabled.Items.Select(item => new Row(item, true))
            .Concat(active.Select(item => new Row(item, false))).ToList();
        _journalReady = disabled.Error.Length == 0;
        return _journalReady
            ? Lang.T("Изменения можно вернуть здесь.", "You can restore changes here.")
            : Lang.T("Журнал недоступен: ", "Journal unavailable: ") + disabled.Error;
    }

    private void Selection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CommandText is not null)
        {
            // The command is shown only when exactly one row is selected; with none or several,
            // the expander is disabled and collapsed.
            CommandText.Text = ItemsList.SelectedItems.Count == 1
                ? (ItemsList.SelectedItem as Row)?.Item.Command ?? ""
                : "";
            CommandDetails.IsEnabled = ItemsList.SelectedItems.Count == 1;
            if (!CommandDetails.IsEnabled) CommandDetails.IsExpanded = false;
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (DisableButton is null) return;
        var selected = ItemsList.SelectedItems.Cast<Row>();
        // A mixed selection enables Disable if any row qualifies; the rows that don't qualify are
        // counted as skipped in the batch.
        DisableButton.IsEnabled = !_busy && _journalReady && selected.Any(CanDisable);
        RestoreButton.IsEnabled = !_busy && _journalReady && selected.Any(row => row.Disabled);
        RefreshButton.IsEnabled = !_busy;
        ItemsList.IsEnabled = !_busy;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void Disable_Click(object sender, RoutedEventArgs e) => await ApplyBatchAsync(false);
    private async void Restore_Click(object sender, RoutedEventArgs e) => await ApplyBatchAsync(true);

    private async Task ApplyBatchAsync(bool restore)
    {
        if (_busy || !_journalReady) return;
        // Copied to an array here because the worker thread must not touch ItemsList, and the
        // reload below replaces its items.
        var selected = ItemsList.SelectedItems.Cast<Row>().ToArray();
        if (selected.Length == 0) return;
        _busy = true; UpdateButtons();
        BatchDetails.Visibility = Visibility.Collapsed;
        StatusText.Text = Lang.T("Обработка записей…", "Updating entries…");
        try
        {
            var result = await Task.Run(() =>
            {
                int changed = 0, skipped = 0, failed = 0;
                var details = new List<string>();
                foreach (var row in selected)
                {
                    // Example: pressing Disable with one active HKCU Run entry and one
                    // startup-folder entry selected skips the folder entry as read-only, so it
                    // reports changed 1 and skipped 1 if the manager succeeds.
                    var candidate = restore ? row.Disabled : CanDisable(row);
                    if (!candidate)
                    {
                        skipped++;
                        var reason = row.Disabled
                            ? Lang.T("уже отключено", "already disabled")
                            : restore
                            ? Lang.T("не отключалось здесь", "not disabled here")
                            : Lang.T("только просмотр", "read-only entry");
                        details.Add($"{row.Item.Name} ({row.Item.Source}): {reason}");
                        continue;
                    }

                    try
                    {
                        // A false result is logged with the manager's LastError, and a thrown
                        // exception is caught per entry, so one failure never stops the rest of
                        // the batch.
                        bool ok = restore ? _manager.Restore(row.Item) : _manager.Disable(row.Item);
                        if (ok) changed++;
                        else { failed++; details.Add($"{row.Item.Name} ({row.Item.Source}): {_manager.LastError}"); }
                    }
                    catch (Exception ex) { failed++; details.Add($"{row.Item.Name} ({row.Item.Source}): {ex.Message}"); }
                }
                return (changed, skipped, failed, details);
            });

            var summary = restore
                ? Lang.T($"Возвращено: {result.changed}", $"Restored: {result.changed}")
                : Lang.T($"Отключено: {result.changed}", $"Disabled: {result.changed}");
            summary += Lang.T($" · пропущено: {result.skipped} · ошибок: {result.failed}",
                $" · skipped: {result.skipped} · failed: {result.failed}");
            // The summary stays in StatusText; reload problems go into the details instead, so the
            // counts are not overwritten.
            try
            {
                var journalWarning = await ReloadRowsAsync();
                // The reload's text is kept only as a warning when the journal is unavailable; the
                // normal hint is dropped.
                if (!_journalReady) result.details.Add(journalWarning);
            }
            catch (Exception ex)
            {
                result.details.Add(Lang.T("Не удалось обновить список: ", "Could not refresh: ") + ex.Message);
            }
            StatusText.Text = summary;
            BatchDetailText.Text = string.Join(Environment.NewLine, result.details);
            // The details expander appears, and opens, only when something was skipped, failed or
            // went wrong on reload.
            BatchDetails.Visibility = result.details.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchDetails.IsExpanded = result.details.Count > 0;
        }
        finally { _busy = false; UpdateButtons(); }
    }

    private void Windows_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell resolve the ms-settings URI, which is not an executable;
        // any failure is shown in the status line.
        try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
        catch (Exception ex) { StatusText.Text = Lang.T("Не удалось открыть настройки: ", "Could not open settings: ") + ex.Message; }
    }
}
