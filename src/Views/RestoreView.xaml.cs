/*
 * Backs the restore page. It binds to the shared application state, fills the backup list on load
 * and preselects its first entry, then sends each button to a call on App.Services. Renaming and
 * restoring act on the selected backup. The zero-point and full restores confirm first, then
 * either run in place under administrator rights or relaunch elevated with command-line flags and
 * shut this instance down. Each operation reports its outcome in a message box, with a warning
 * icon when something failed.
 */
using System.Windows;
using System.Windows.Controls;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Views;

public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
        // The view binds straight to the one shared state object, so the backup list and other
        // bindings follow App.Services.State and not a private copy.
        DataContext = App.Services.State;
        // Loaded fires again each time the control re-enters the visual tree, so localization is
        // reapplied on every visit.
        Loaded += (_, _) => App.Services.Localization.Apply(this);
        Loaded += (_, _) =>
        {
            // В снимке интерфейса страница только показывается — список копий,
            // который читается с диска, здесь незачем.
            if (App.IsSmokeTest) return;
            // After reloading, the first backup is selected only when items exist and nothing is
            // selected yet. This gives the rename box and the restore button a target, and a
            // selection the user already made is kept.
            App.Services.RefreshBackups();
            if (BackupsList.Items.Count > 0 && BackupsList.SelectedIndex < 0)
                BackupsList.SelectedIndex = 0;
        };
    }

    /// <summary>
    /// Copies the selected backup's label into the name box. A null label or no selection gives an
    /// empty string, so the box never keeps a stale name.
    /// </summary>
    private void BackupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => BackupNameBox.Text = BackupsList.SelectedItem is BackupListItem backup ? backup.Label ?? "" : "";

    private void RenameBackup_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsList.SelectedItem is not BackupListItem backup) return;
        // The Id is saved before renaming so the same backup can be found again in State.Backups
        // afterwards.
        var selectedId = backup.Id;
        // When renaming fails, a warning is shown and the current selection is left as it is.
        if (!App.Services.RenameBackup(backup, BackupNameBox.Text))
        {
            MessageBox.Show(Lang.T("Не удалось переименовать точку отката.", "Could not rename the restore point."), "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reselects by Id with a case-insensitive match. FirstOrDefault yields null when nothing
        // matches, which clears the selection. Setting SelectedItem raises SelectionChanged, which
        // refills the name box from the stored label.
        BackupsList.SelectedItem = App.Services.State.Backups
            .FirstOrDefault(b => b.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsList.SelectedItem is not BackupListItem backup)
        {
            MessageBox.Show(Lang.T("Выберите резервную копию.", "Select a backup."), "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The guards run in a fixed order: selection, then pending actions, then confirmation. A
        // backup with nothing to restore is therefore rejected before the user is asked to close
        // the game.
        if (backup.PendingActionCount == 0)
        {
            MessageBox.Show(
                Lang.T("В этой копии нет действий, ожидающих восстановления.", "This backup has nothing left to restore."),
                "melbevel's optimizer",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
                Lang.T("Вернуть сохранённые настройки из выбранной копии?\n\nИгра, настройки которой восстанавливаются, должна быть закрыта.", "Restore the saved settings from the selected backup?\n\nThe game whose settings are being restored must be closed."),
                Lang.T("Восстановление", "Restore"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The restore is awaited, so the UI thread is not blocked. The icon depends only on
        // FailedCount: 0 gives Information, and 2 gives Warning.
        var result = await App.Services.RestoreAsync(backup);
        MessageBox.Show(
            result.Message,
            "melbevel's optimizer",
            MessageBoxButton.OK,
            result.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void RestoreInitial_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation comes before the elevation check, so declining it never triggers a
        // relaunch.
        if (MessageBox.Show(
            Lang.T("Вернуть системные и игровые настройки к состоянию, записанному при первом входе?\n\nЗакройте игры перед продолжением.", "Return system and game settings to the state recorded at first launch?\n\nClose your games before continuing."),
            Lang.T("Точка ноль", "Zero point"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        if (!App.Services.Admin.IsAdministrator)
        {
            // Without administrator rights, these flags are passed to an elevated copy of the
            // program. This instance shuts down only if the relaunch succeeded, and in both cases
            // it returns without restoring anything.
            if (App.Services.Admin.RelaunchElevated("--open-restore --restore-initial"))
                App.RequestApplicationShutdown();
            return;
        }

        // CancellationToken.None means this view cannot cancel a zero-point restore once it has
        // started.
        var result = await App.Services.ReturnToZeroPointAsync(CancellationToken.None);
        MessageBox.Show(
            result.Message,
            "melbevel's optimizer",
            MessageBoxButton.OK,
            result.FailedItems == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                Lang.T("Вернуть все изменения MelbeVel, для которых найдены сохранённые данные?\n\nБудут остановлены игровые и сетевые сессии, затем в обратном порядке восстановятся обычные точки, PRO, Экстрим и точка ноль. Необратимые очистки файлов не восстанавливаются, а неизвестные ручные настройки не будут изменены.", "Restore every MelbeVel change for which saved data is available?\n\nGame and network sessions will stop, then normal restore points, PRO, Extreme and the zero point will be restored in reverse order. File cleanups cannot be undone and unknown manual settings will not be changed."),
                Lang.T("Полный возврат MelbeVel", "Full MelbeVel restore"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        if (!App.Services.Admin.IsAdministrator)
        {
            if (App.Services.Admin.RelaunchElevated("--open-restore --restore-all-known"))
                App.RequestApplicationShutdown();
            return;
        }

        var result = await App.Services.RestoreAllKnownMelbeVelChangesAsync();
        // Both conditions must hold for the information icon. A run with SourcesUsed 0 shows a
        // warning even when FailedItems is 0.
        MessageBox.Show(
            result.Message,
            "melbevel's optimizer",
            MessageBoxButton.OK,
            result.FailedItems == 0 && result.SourcesUsed > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void DeleteAllBackups_Click(object sender, RoutedEventArgs e)
    {
        // An empty list is reported directly, with no confirmation prompt.
        if (App.Services.State.Backups.Count == 0)
        {
            MessageBox.Show(Lang.T("Резервных копий нет.", "There are no backups."), "melbevel's optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
                Lang.T("Удалить все обычные резервные копии? Точка ноль останется сохранена.", "Delete every ordinary backup? The zero point is kept."),
                Lang.T("Удаление резервных копий", "Deleting backups"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The count returned by the service is shown as it is.
        var deleted = App.Services.DeleteAllBackups();
        MessageBox.Show(
            Lang.T($"Удалено резервных копий: {deleted}.", $"Backups deleted: {deleted}."),
            "melbevel's optimizer",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
