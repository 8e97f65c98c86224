/*
 * Shows a premium tweak catalog built once per view from the detected hardware. The user filters
 * it by category or search text and picks tweaks by hand or through presets; apply and restore go
 * through the Pro service. _allTweaks holds every item and its IsSelected flag, while
 * _visibleTweaks is the bound subset that FilterTweaks rebuilds, so selections survive filtering.
 * Each load re-runs the hardware gates and the already-applied marking before recounting. Apply
 * and restore set the shared IsBusy flag around the awaited service call and clear it in finally.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Views;

public partial class ProOptimizationView
{
    /// <summary>
    /// Full catalog and the single holder of selection state; the selection count and Apply both
    /// read this list, not the visible subset.
    /// </summary>
    private readonly List<ProTweakItem> _allTweaks;
    /// <summary>
    /// Bound to TweaksList and filled with the same item instances as _allTweaks, so ticking a row
    /// changes the catalog item itself.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProTweakItem> _visibleTweaks = [];
    /// <summary>
    /// Lets the first load pick the first category, while later loads keep whatever category is
    /// already selected.
    /// </summary>
    private bool _loadedOnce;

    public ProOptimizationView()
    {
        InitializeComponent();
        // ToList materializes the catalog once, so the same item instances live for the whole life
        // of the view.
        _allTweaks = App.Services.Pro.CreateCatalog(App.Services.State.Hardware).ToList();
        CategoryList.ItemsSource = App.Services.Pro.Categories;
        TweaksList.ItemsSource = _visibleTweaks;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Outside smoke tests, a locked premium state redirects to the "pro" page and skips gating
        // and marking.
        if (!App.IsSmokeTest && !App.Services.State.IsPremiumUnlocked)
        {
            (Window.GetWindow(this) as MainWindow)?.Navigate("pro");
            return;
        }

        // Gates and applied marks are recomputed on every load, not only once in the constructor.
        ProOptimizationService.ApplyHardwareGates(_allTweaks, App.Services.State.Hardware);
        App.Services.Pro.MarkAlreadyApplied(_allTweaks);
        // Setting SelectedIndex raises CategoryList_SelectionChanged, which fills the visible list
        // for the first time.
        if (!_loadedOnce) { _loadedOnce = true; CategoryList.SelectedIndex = 0; }
        RefreshSelectionCount();
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a null or non-category selection, leaving title, subtitle and list unchanged.
        if (CategoryList.SelectedItem is not ProCategory category) return;
        CategoryTitle.Text = category.DisplayName;
        CategorySubtitle.Text = category.DisplaySubtitle;
        FilterTweaks();
        RefreshSelectionCount();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent runs, before TweaksList and _allTweaks
        // are assigned, hence the null checks.
        if (TweaksList is not null && _allTweaks is not null) FilterTweaks();
    }

    private void FilterTweaks()
    {
        var query = SearchBox?.Text.Trim() ?? "";
        var category = CategoryList.SelectedItem as ProCategory;
        _visibleTweaks.Clear();
        // A non-empty query searches every category and ignores the selected one, matching title
        // and description joined by a space, case-insensitively. An empty query shows all items
        // for the "all" category, or items whose CategoryId equals the category Id ignoring case,
        // and nothing when no category is selected. Example: query "nagle" lists a tweak titled
        // with "Nagle" even while an unrelated category is selected.
        foreach (var item in _allTweaks.Where(item => query.Length > 0
            ? (item.DisplayTitle + " " + item.DisplayDescription).Contains(query, StringComparison.OrdinalIgnoreCase)
            : category is not null && (category.Id == "all" || item.CategoryId.Equals(category.Id, StringComparison.OrdinalIgnoreCase))))
            _visibleTweaks.Add(item);
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag must parse, ignoring case, to a ProPreset name; any other Tag makes the
        // click do nothing.
        if (sender is not Button { Tag: string tag } || !Enum.TryParse<ProPreset>(tag, true, out var preset)) return;
        App.Services.Pro.ApplyPreset(_allTweaks, preset);
        // Items.Refresh makes the list re-read the IsSelected values on the shared items.
        TweaksList.Items.Refresh();
        RefreshSelectionCount();
        // Every preset not matched by an earlier arm falls into the last message.
        ResultText.Text = preset switch
        {
            ProPreset.Base => Lang.T("Базовый набор выбран: низкий риск и минимальное вмешательство.",
                "Base set selected: low risk and minimal intervention."),
            ProPreset.Optimal => Lang.T("Оптимальный набор выбран: баланс FPS, задержки и совместимости.",
                "Optimal set selected: a balance of FPS, latency and compatibility."),
            ProPreset.Maximum => Lang.T("Максимум выбран: агрессивные игровые, сетевые и фоновые настройки.",
                "Maximum selected: aggressive game, network and background settings."),
            ProPreset.Network => Lang.T("Сетевой профиль выбран: Nagle, ACK, троттлинг, резерв QoS и параметры адаптера — только то, что влияет на задержку.",
                "Network profile selected: Nagle, ACK, throttling, the QoS reserve and adapter settings — only what affects latency."),
            _ => Lang.T("Экстрим Premium выбран: включены высокорисковые системные настройки. Проверьте список перед применением.",
                "Extreme Premium selected: high-risk system settings are enabled. Review the list before applying.")
        };
    }

    private void ClearCategory_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the tweaks now shown, so with a search query active it clears the search
        // matches across categories, not the selected category.
        foreach (var item in _visibleTweaks) item.IsSelected = false;
        TweaksList.Items.Refresh();
        RefreshSelectionCount();
    }

    /// <summary>
    /// The checkbox already changed the shared item, so only the count and the Apply button state
    /// need updating.
    /// </summary>
    private void TweakSelectionChanged_Click(object sender, RoutedEventArgs e) => RefreshSelectionCount();

    private void Linked_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Services.State.IsPremiumUnlocked) return;
        // The Tag picks the target. "action:" selects one plan item and opens "basic"; "settings:"
        // hands the rest to the shell; "maintenance" opens a Control Panel page; two vendor tags
        // start a GPU control panel; any other value is passed to MainWindow.Navigate as a page
        // name.
        if (sender is not Button { Tag: string target }) return;
        // Any exception from starting a process or navigating is swallowed here and reported as a
        // short message in ResultText.
        try
        {
            if (target.StartsWith("action:", StringComparison.Ordinal))
            {
                // Example: "action:x" yields the id "x".
                var actionId = target["action:".Length..];
                // Every plan item is assigned, so all other items are deselected and only the
                // matching id stays selected.
                foreach (var item in App.Services.State.OptimizationPlan) item.IsSelected = item.Id == actionId;
                (Window.GetWindow(this) as MainWindow)?.Navigate("basic");
            }
            else if (target.StartsWith("settings:", StringComparison.Ordinal))
                Process.Start(new ProcessStartInfo(target["settings:".Length..]) { UseShellExecute = true });
            else if (target == "maintenance")
                Process.Start(new ProcessStartInfo("control.exe", "/name Microsoft.ActionCenter") { UseShellExecute = true });
            else if (target is "nvidia" or "amd")
            {
                // The second vendor's executable is built under the Program Files folder, while
                // nvcplui.exe is given by bare name for the shell to resolve.
                var executable = target == "nvidia"
                    ? "nvcplui.exe"
                    : Path.Combine([
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "AMD", "CNext", "CNext", "RadeonSoftware.exe"
                    ]);
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            }
            else (Window.GetWindow(this) as MainWindow)?.Navigate(target);
        }
        catch { ResultText.Text = "Панель недоступна"; }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshSelectionCount();
        ResultText.Text = Lang.T("Состояние Premium-профиля обновлено.", "Premium profile state refreshed.");
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The shared IsBusy flag ignores a click while an apply or restore is already running.
        if (!App.Services.State.IsPremiumUnlocked || App.Services.State.IsBusy) return;
        // Taken from the full catalog, so selected tweaks hidden by the current filter are still
        // counted.
        var selected = _allTweaks.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(Lang.T("Выберите хотя бы одну настройку.", "Select at least one tweak."),
                Lang.T("MelbeVel Premium", "MelbeVel Premium"), MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        // Checked after the empty-selection case, so the "select at least one" message takes
        // precedence.
        if (!App.Services.Admin.IsAdministrator)
        {
            MessageBox.Show(Lang.T("Premium-сборка должна быть запущена с правами администратора.",
                "The Premium build must be run as administrator."), Lang.T("MelbeVel Premium", "MelbeVel Premium"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Tweaks whose Id starts with "service_" are listed by title for confirmation, and any
        // answer but Yes cancels the whole apply.
        var imaging = selected.Where(x => x.Id.StartsWith("service_", StringComparison.Ordinal))
            .Select(x => x.DisplayTitle).ToArray();
        if (imaging.Length > 0 && MessageBox.Show(
                "Остановить до конца сессии?\n" + string.Join(", ", imaging),
                "Службы", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // IsBusy is raised only after every dialog, so a cancelled confirmation leaves the shared
        // state untouched.
        App.Services.State.IsBusy = true;
        App.Services.State.BusyMessage = Lang.T("Применяем Premium-настройки и сохраняем снимок",
            "Applying Premium tweaks and saving a snapshot");
        // The finally clears IsBusy even if ApplyAsync throws, but the exception itself is not
        // caught here.
        try
        {
            // The full catalog is passed rather than the selected list built above.
            var result = await App.Services.Pro.ApplyAsync(_allTweaks);
            // Recounted after the await so the label matches the item state once the service
            // returns.
            RefreshSelectionCount();
            var restartLine = result.RestartRecommended
                ? Lang.T(" · рекомендуется перезагрузка", " · a restart is recommended")
                : string.Empty;
            // Example: 7 requested with 5 applied, 1 failed and 1 skipped shows "Applied 5/7 ·
            // failed 1 · skipped 1".
            ResultText.Text = Lang.T(
                $"Применено {result.Applied}/{result.Requested} · ошибок {result.Failed} · пропущено {result.Skipped}{restartLine}",
                $"Applied {result.Applied}/{result.Requested} · failed {result.Failed} · skipped {result.Skipped}{restartLine}");
            App.Services.State.StatusMessage = result.Failed == 0
                ? Lang.T($"Premium: применено {result.Applied} настроек", $"Premium: {result.Applied} tweaks applied")
                : Lang.T($"Premium: применено {result.Applied}, ошибок {result.Failed}", $"Premium: {result.Applied} applied, {result.Failed} failed");

            // Failures take precedence over the restart notice, and the dialog lists at most the
            // first eight failure messages, each with a bullet.
            if (result.Failed > 0)
            {
                var failed = string.Join("\n", result.Results.Where(r => !r.Success).Take(8).Select(r => "• " + r.Message));
                MessageBox.Show(Lang.T("Premium применён частично.\n\n" + failed, "Premium applied partially.\n\n" + failed),
                    Lang.T("MelbeVel Premium", "MelbeVel Premium"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else if (result.RestartRecommended)
            {
                MessageBox.Show(Lang.T("Premium-настройки применены. Для части системных изменений рекомендуется перезагрузка Windows.",
                    "Premium tweaks applied. Some system changes need a Windows restart."), Lang.T("MelbeVel Premium", "MelbeVel Premium"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally { App.Services.State.IsBusy = false; }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Restore runs only after an explicit Yes, because the file cleanup it warns about cannot
        // be undone.
        if (MessageBox.Show(Lang.T("Вернуть сохранённые Premium-настройки к состоянию до первого применения?\n\nОчистка файлов необратима, остальные сохранённые параметры будут восстановлены.",
                "Return the saved Premium settings to the state before the first apply?\n\nFile cleanup cannot be undone; the other saved values will be restored."), Lang.T("MelbeVel Premium — восстановление", "MelbeVel Premium — restore"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        App.Services.State.IsBusy = true;
        App.Services.State.BusyMessage = Lang.T("Восстанавливаем Premium-снимок", "Restoring the Premium snapshot");
        try
        {
            var result = await App.Services.Pro.RestoreAsync();
            // The restart note is appended to the service message, and the same text is reused for
            // the dialog, whose icon depends on Success.
            ResultText.Text = result.Message + (result.RestartRecommended
                ? Lang.T(" Требуется перезагрузка.", " A restart is required.") : string.Empty);
            App.Services.State.StatusMessage = result.Message;
            MessageBox.Show(ResultText.Text, Lang.T("MelbeVel Premium", "MelbeVel Premium"),
                MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally { App.Services.State.IsBusy = false; }
    }

    private void RefreshSelectionCount()
    {
        // Counts over the full catalog, for example "3 selected · 40 total", and Apply is disabled
        // while the count is zero.
        var selected = _allTweaks.Count(item => item.IsSelected);
        SelectionCountText.Text = Lang.T($"{selected} выбрано · {_allTweaks.Count} всего",
            $"{selected} selected · {_allTweaks.Count} total");
        ApplyButton.IsEnabled = selected > 0;
    }
}
