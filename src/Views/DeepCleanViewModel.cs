/*
 * Keeps the state behind the Deep Clean screen: every finding from the last scan lives in _all,
 * and Visible holds the subset that matches the current tab. BeginScan clears the list, Apply
 * fills it from a report, ShowTab refilters it, and AfterRemove drops the rows whose paths are
 * gone. Each finding in _all is subscribed to ItemChanged, so ticking a box recomputes the
 * selection summary. Refresh raises change notifications for every computed property, and each of
 * these methods calls it after changing the list or the tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex.Views
{
    /// <summary>
    /// State for the Deep Clean screen. Findings are read-only until somebody ticks boxes and
    /// presses the button — the screen never touches a file on its own.
    /// </summary>
    public sealed class DeepCleanViewModel : ObservableObject
    {
        /// <summary>
        /// Every item added here gets ItemChanged attached; any code that removes items must detach
        /// it first.
        /// </summary>
        private readonly List<DeepCleanItem> _all = new();
        /// <summary>
        /// Tab key; "leftovers" and "programs" are matched explicitly, and any other value,
        /// including this default, shows files.
        /// </summary>
        private string _tab = "files";

        private bool   _busy;
        private string _statusText = "";
        private string _foundText = "";
        private string _driveText = "";
        private double _driveUsedPercent;
        private string _accessNote = "";
        private bool   _showAccessWarning;
        /// <summary>
        /// Set by the first Apply and never cleared, so a scan stopped before any report arrived
        /// leaves it false.
        /// </summary>
        private bool   _scanned;

        public ObservableCollection<DeepCleanItem> Visible { get; } = new();

        /// <summary>
        /// Defaults until a radio button supplies a value: 180 days and 20 MB.
        /// </summary>
        public int AgeDays { get; set; } = 180;
        public int MinimumMegabytes { get; set; } = 20;

        public bool Busy
        {
            get => _busy;
            // The button caption depends on Busy, so it is re-announced only when Busy actually
            // changes.
            set { if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(ScanButtonText)); }
        }

        /// <summary>
        /// Three captions: stop while busy, rescan after a completed scan, and the first-run prompt
        /// otherwise.
        /// </summary>
        public string ScanButtonText => Busy
            ? Lang.T("ОСТАНОВИТЬ", "STOP")
            : (_scanned ? Lang.T("ИСКАТЬ ЗАНОВО", "SCAN AGAIN") : Lang.T("НАЙТИ НЕНУЖНОЕ", "FIND WHAT IS UNUSED"));

        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
        public string FoundText { get => _foundText; set => SetProperty(ref _foundText, value); }
        public string DriveText { get => _driveText; set => SetProperty(ref _driveText, value); }
        public double DriveUsedPercent { get => _driveUsedPercent; set => SetProperty(ref _driveUsedPercent, value); }
        public string AccessNote { get => _accessNote; set => SetProperty(ref _accessNote, value); }
        public bool ShowAccessWarning { get => _showAccessWarning; set => SetProperty(ref _showAccessWarning, value); }

        /// <summary>
        /// Programs are removed by their uninstaller, not by ticking, so selection is disabled on
        /// that tab.
        /// </summary>
        public bool CanSelect => _tab != "programs";

        public bool IsEmpty => Visible.Count == 0;
        /// <summary>
        /// Before the first report, a prompt to scan is shown; after it, the empty message explains
        /// why the current tab has no rows.
        /// </summary>
        public string EmptyText =>
            !_scanned ? Lang.T("Нажмите «Найти ненужное»: программа посмотрит личные папки, папки программ и список установленного.", "Press \"Find what is unused\": the app will look through your personal folders, program folders and the list of installed software.")
          : _tab switch
          {
              "leftovers" => Lang.T("Папок без хозяина не нашлось — все каталоги принадлежат установленным программам.", "No orphaned folders: every directory belongs to an installed program."),
              "programs"  => Lang.T("Список установленных программ прочитать не удалось.", "The list of installed programs could not be read."),
              _           => Lang.T("Крупных файлов, к которым давно не обращались, не нашлось. Можно снизить порог размера или возраста.", "No large files that have been untouched for a long time. Try lowering the size or age threshold.")
          };

        public string TabHintText => _tab switch
        {
            "leftovers" => Lang.T("Папки, за которыми не стоит ни одна установленная программа. Перед удалением загляните внутрь.", "Folders that no installed program claims. Look inside before deleting."),
            "programs"  => Lang.T("Удаляются своим деинсталлятором — стирать папку программы нельзя.", "Removed by their own uninstaller — deleting a program folder is not safe."),
            _           => Lang.T("Личные файлы. Ничего не отмечено заранее.", "Personal files. Nothing is pre-selected.")
        };

        /// <summary>
        /// Recomputed from _all on every read; it has no cache to go stale.
        /// </summary>
        public string SelectionText
        {
            get
            {
                var chosen = Selection();
                if (chosen.Count == 0) return Lang.T("Ничего не отмечено", "Nothing selected");
                long bytes = 0;
                foreach (var item in chosen) bytes += item.Bytes;
                string text = $"Отмечено: {chosen.Count} · {DeepCleanService.FormatBytes(bytes)}";
                return Lang.T(text, $"Selected: {chosen.Count} · {DeepCleanService.FormatBytes(bytes)}");
            }
        }

        public bool HasSelection => Selection().Count > 0;

        /// <summary>System-drive capacity for the gauge. Read here so the view does no file I/O.</summary>
        public void ReadDrive()
        {
            try
            {
                // The drive is the one holding the Windows folder; C:\ is used if no root can be
                // taken from that path.
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
                var drive = new DriveInfo(root);
                // A drive that is not ready shows only its root and leaves the previous percentage
                // in place.
                if (!drive.IsReady) { DriveText = root; return; }
                long free = drive.AvailableFreeSpace;
                long total = drive.TotalSize;
                DriveText = Lang.T($"{root}  свободно {DeepCleanService.FormatBytes(free)} из {DeepCleanService.FormatBytes(total)}",
                                   $"{root}  {DeepCleanService.FormatBytes(free)} free of {DeepCleanService.FormatBytes(total)}");
                // Used share of the disk: 500 GB total with 125 GB free gives 375 × 100 / 500 =
                // 75; a zero total gives 0 instead of dividing by zero.
                DriveUsedPercent = total > 0 ? (total - free) * 100.0 / total : 0;
            }
            catch { DriveText = Lang.T("Системный диск не опрошен", "The system drive could not be read"); }
        }

        public void BeginScan()
        {
            Busy = true;
            FoundText = "";
            StatusText = Lang.T("Начинаю разбор…", "Starting…");
            // Handlers are detached before clearing, so old items no longer trigger Refresh once
            // they are dropped.
            foreach (var item in _all) item.PropertyChanged -= ItemChanged;
            _all.Clear();
            Visible.Clear();
            Refresh();
        }

        public void EndScan(string status)
        {
            Busy = false;
            StatusText = status;
            Refresh();
        }

        public void Apply(DeepCleanReport report)
        {
            // Detaches again here because Apply does not depend on BeginScan having run first.
            foreach (var item in _all) item.PropertyChanged -= ItemChanged;
            _all.Clear();
            _all.AddRange(report.Items);
            foreach (var item in _all) item.PropertyChanged += ItemChanged;

            _scanned = true;
            Busy = false;
            ShowAccessWarning = !report.LastAccessLive;
            AccessNote = report.LastAccessNote;

            // Only deletable items count toward the space that can be freed.
            long cleanable = _all.Where(item => item.CanDelete).Sum(item => item.Bytes);
            FoundText = cleanable > 0 ? Lang.T("Можно освободить до " + DeepCleanService.FormatBytes(cleanable), "Up to " + DeepCleanService.FormatBytes(cleanable) + " can be freed")
                                      : Lang.T("Ничего лишнего не нашлось", "Nothing unnecessary was found");
            StatusText = report.Completed
                ? Lang.T($"Просмотрено файлов: {report.InspectedFiles}. Найдено: {_all.Count}. Отмечать и удалять — вручную.",
                         $"Files inspected: {report.InspectedFiles}. Found: {_all.Count}. Selecting and deleting is up to you.")
                : Lang.T("Разбор завершён не полностью: " + report.Error, "The scan did not complete: " + report.Error);
            // Refilters with the tab already chosen, so a new report keeps the user on the same
            // tab.
            ShowTab(_tab);
        }

        public void ShowTab(string tab)
        {
            _tab = tab;
            Visible.Clear();
            foreach (var item in _all.Where(item => Matches(item, tab))) Visible.Add(item);
            Refresh();
        }

        private static bool Matches(DeepCleanItem item, string tab) => tab switch
        {
            "leftovers" => item.Kind == DeepCleanKind.Leftover,
            "programs"  => item.Kind == DeepCleanKind.Program,
            _           => item.Kind == DeepCleanKind.File
        };

        public void SetAllSelected(bool selected)
        {
            // Only rows on the current tab are changed; ticks on other tabs stay as they were.
            foreach (var item in Visible.Where(item => item.CanDelete)) item.Selected = selected;
        }

        /// <summary>
        /// Returns a snapshot array, so AfterRemove can remove items from _all while iterating a
        /// list from here.
        /// </summary>
        public IReadOnlyList<DeepCleanItem> Selection() =>
            _all.Where(item => item.Selected && item.CanDelete).ToArray();

        public void AfterRemove(IReadOnlyList<DeepCleanItem> attempted, DeepCleanRemoveResult result)
        {
            foreach (var item in attempted)
            {
                // Anything still on disk failed to go; keep the row, unticked, instead of letting it vanish.
                if (File.Exists(item.Path) || Directory.Exists(item.Path)) { item.Selected = false; continue; }
                // Detached before removal, as with any item leaving _all.
                item.PropertyChanged -= ItemChanged;
                _all.Remove(item);
                Visible.Remove(item);
            }
            StatusText = result.Message;

            // Recounted from what remains, since failed items stayed in the list.
            long cleanable = _all.Where(item => item.CanDelete).Sum(item => item.Bytes);
            FoundText = cleanable > 0 ? Lang.T("Осталось к удалению: " + DeepCleanService.FormatBytes(cleanable), "Still removable: " + DeepCleanService.FormatBytes(cleanable))
                                      : Lang.T("Список пуст", "The list is empty");
            Refresh();
        }

        private void ItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Selected affect the summaries; other property changes are ignored.
            if (e.PropertyName == nameof(DeepCleanItem.Selected)) Refresh();
        }

        private void Refresh()
        {
            OnPropertyChanged(nameof(SelectionText));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(CanSelect));
            OnPropertyChanged(nameof(TabHintText));
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }
}
