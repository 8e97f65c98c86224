/*
 * Drives the license hub screen from the shared App.Services.State. On load it marks the page as
 * seen, refreshes community data outside smoke tests, then rebuilds every tier-dependent text,
 * button and list. The access tier decides what shows: Free gets a value report and score ceiling,
 * Plus its own two-row feature list, and Premium those rows plus its own and a deep-tuning button.
 * The activation and online-check handlers call the license service and then rerun RefreshState,
 * so the screen follows the new tier.
 */
using AlveRex.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Models;

namespace AlveRex.Views;

public partial class ProHubView
{
    /// <summary>
    /// Immutable row bound into ProFeaturesList. Icon is a short key string such as "game", and the
    /// same key can repeat across rows.
    /// </summary>
    private sealed record ProFeature(string Icon, string Title, string Detail);

    /// <summary>
    /// Builds a new list on every call. The english flag chooses one of two literal strings for
    /// each field.
    /// </summary>
    private static IReadOnlyList<ProFeature> BuildPlusFeatures(bool english) =>
    [
        new("game", english ? "Manual game settings" : "Ручные игровые настройки",
            english ? "Apply the ordinary optimization plan and save settings for individual games."
                    : "Применение обычного плана оптимизации и сохранение настроек отдельных игр."),
        new("input", english ? "Input latency tools" : "Инструменты задержки ввода",
            english ? "Manual input-latency measurements and settings."
                    : "Ручные измерения и настройки задержки ввода.")
    ];

    /// <summary>
    /// Spreads the Plus list first, so Premium always lists the two Plus rows followed by its own
    /// eight rows, ten in all.
    /// </summary>
    private static IReadOnlyList<ProFeature> BuildProFeatures(bool english) =>
    [
        .. BuildPlusFeatures(english),
        new("optimize", english ? "Deep Windows tuning" : "Глубокая настройка Windows",
            english ? "Advanced registry, service, scheduled task and component tweaks beyond the free pass, each with capture and rollback."
                    : "Расширенные твики реестра, служб, задач и компонентов сверх бесплатного набора — каждый с сохранением и откатом."),
        new("spark", english ? "Extreme mode" : "Экстрим",
            english ? "Session-scoped actions require explicit, versioned consent and are restored when the session ends."
                    : "Действия действуют только в игровой сессии, требуют отдельного подтверждения и возвращаются при её завершении."),
        new("game", english ? "Premium game automation" : "Автоматизация игровых сессий Premium",
            english ? "Per-game profiles, live session monitoring and background priority control while you play."
                    : "Профили под конкретную игру, мониторинг живой сессии и контроль фоновых приоритетов во время игры."),
        new("network", english ? "Network tuning" : "Сетевая настройка",
            english ? "Adapter, RSS, interrupt moderation and MTU controls on top of the Network Lab diagnostics."
                    : "Настройка адаптера, RSS, модерации прерываний и MTU поверх диагностики Network Lab."),
        new("shield", english ? "Privacy and telemetry" : "Приватность и телеметрия",
            english ? "Extended privacy controls for Windows telemetry, background apps and data collection."
                    : "Расширенный контроль телеметрии Windows, фоновых приложений и сбора данных."),
        new("restore", english ? "Full restore points" : "Полный откат",
            english ? "Every Premium change is captured before it is applied, so the whole profile can be reverted."
                    : "Каждое изменение Premium сохраняется до применения, поэтому профиль можно вернуть назад."),
        new("tools", english ? "Future Premium tools" : "Будущие инструменты Premium",
            english ? "New labs and automation ship into Premium without an extra purchase."
                    : "Новые лаборатории и автоматизация попадают в Premium без доплаты."),
        new("game", english ? "CS2 Verified Profile · experimental A/B" : "Проверенный профиль CS2 · эксперимент A/B",
            english ? "Experimental; compares an eligible profile against baseline in measured runs. Results depend on the PC and game build."
                    : "Экспериментальная функция: сравнивает подходящий профиль с базой в измеряемых запусках. Результат зависит от ПК и версии игры.")
    ];

    public ProHubView()
    {
        InitializeComponent();
        // XAML bindings read the shared state object, while the code-behind below also writes
        // control properties directly.
        DataContext = App.Services.State;
    }

    /// <summary>
    /// Sets the bridge flag on every non-test call but saves settings only on the first visit. A
    /// failed save is swallowed, so the flag stays true in memory even if it was never written.
    /// </summary>
    private static void MarkProPageSeen()
    {
        // Smoke-test runs skip both the flag and the settings write.
        if (App.IsSmokeTest)
            return;
        MelbeVelCloudBridge.ProPageSeen = true;
        // Returning early here stops the settings file from being rewritten on every visit.
        if (App.Services.State.Settings.ProPageSeen)
            return;
        App.Services.State.Settings.ProPageSeen = true;
        try { App.Services.Settings.Save(App.Services.State.Settings); }
        catch { }
    }

    /// <summary>
    /// Stores the text as given. RefreshState never touches GateMessage, so the message stays until
    /// this is called again.
    /// </summary>
    public void ShowGateMessage(string message)
    {
        GateMessage.Text = message;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The community refresh is awaited before RefreshState, so the user count and Discord link
        // are current when drawn. Localization.Apply runs last, over the texts just set.
        MarkProPageSeen();
        if (!App.IsSmokeTest)
            await App.Services.RefreshCommunityAsync();
        RefreshState();
        App.Services.Localization.Apply(this);
    }

    public void RefreshState()
    {
        var english = App.Services.Localization.IsEnglish;
        var state = App.Services.State;
        var tier = state.AccessTier;
        // True for any tier other than Free.
        var isActive = tier != AccessTier.Free;
        RoleText.Text = english
            ? "Plus unlocks manual game settings. Premium adds Настройки, Extreme and automation."
            : "Plus открывает ручные игровые настройки. Premium добавляет Настройки, Экстрим и автоматизацию.";
        // Any tier other than Plus or Premium, including Free, shows "FREE" in both languages.
        ManageStatusText.Text = tier switch
        {
            AccessTier.Plus => english ? "Plus active" : "Plus активно",
            AccessTier.Premium => english ? "Premium active" : "Premium активно",
            _ => "FREE"
        };
        // While a license is active, the button shows the tier text and both it and the key box
        // are disabled. A new key can therefore be entered only on Free.
        ActivateButton.Content = isActive
            ? App.Services.State.AccessTierText
            : english ? "Activate license" : "Активировать лицензию";
        ActivateButton.IsEnabled = !isActive;
        LicenseKeyBox.IsEnabled = !isActive;
        BenefitsButton.Content = isActive
            ? (english ? "Open Premium optimization" : "Открыть оптимизацию Premium")
            : (english ? "Benefits" : "Преимущества");
        var users = App.Services.State.Community.ActivatedUsers;
        // A count of zero or less clears the text. N0 adds digit grouping from the current
        // culture, for example 12345 becomes "12,345" under en-US.
        ProUsersText.Text = users > 0
            ? (english ? $"{users:N0} people use MelbeVel" : $"Программой пользуются {users:N0} чел.")
            : "";
        // Interpolating the enum prints its name, such as "Premium". On Free this clears
        // StatusText.
        StatusText.Text = isActive
            ? (english ? $"This PC has {state.AccessTier} access." : $"На этом компьютере активирован уровень {state.AccessTier}.")
            : "";
        // Free gets a null source, which empties the list. Its card is collapsed as well.
        ProFeaturesList.ItemsSource = tier == AccessTier.Premium
            ? BuildProFeatures(english)
            : (tier == AccessTier.Plus ? BuildPlusFeatures(english) : null);
        ProFeaturesCard.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        TierFeatureSummary.Text = tier == AccessTier.Plus
            ? (english
                ? "Plus features are active. Premium includes the capabilities listed separately in its plan."
                : "Активен Plus. Возможности Premium перечислены отдельно в описании тарифа.")
            : (english
                ? "All capabilities included in the active Premium tier are enabled."
                : "Возможности активного тарифа Premium доступны.");
        DeepTuningButton.Visibility = tier == AccessTier.Premium ? Visibility.Visible : Visibility.Collapsed;
        RefreshProValue(isActive);
    }

    /// <summary>
    /// Free users: value report and the EternalScore ceiling.
    /// Active licensed users see the capability view instead.
    /// </summary>
    private void RefreshProValue(bool proActive)
    {
        // Licensed users never build the value report. The card is just collapsed.
        if (proActive)
        {
            ProValueCard.Visibility = Visibility.Collapsed;
            return;
        }
        // IsFreeOptimizationAction is passed as a method group, so the service does its own
        // classification of each action.
        var report = ProValueService.Build(App.Services.State, App.Services.IsFreeOptimizationAction);
        ProValueHeadline.Text = report.Headline;
        ProValueList.ItemsSource = report.Items;
        var score = App.Services.State.EternalScore;
        // With no ceiling, the line is both emptied and collapsed.
        ProValueCeiling.Text = score.HasCeiling ? score.CeilingText : "";
        ProValueCeiling.Visibility = score.HasCeiling ? Visibility.Visible : Visibility.Collapsed;
        ProValueCard.Visibility = Visibility.Visible;
    }

    private void OpenProOptimization_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if the control is not hosted in a MainWindow.
        if (Window.GetWindow(this) is MainWindow main)
            main.Navigate("proopt");
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Trimming first means a whitespace-only entry counts as empty and is rejected before any
        // service call.
        var key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText.Text = App.Services.Localization.IsEnglish ? "Enter a license key." : "Введите ключ лицензии.";
            return;
        }
        // Disabling before the await stops a second click from starting a parallel activation.
        // Only the failure path below re-enables it.
        ActivateButton.IsEnabled = false;
        StatusText.Text = App.Services.Localization.IsEnglish ? "Checking key…" : "Проверяем ключ…";
        var result = await App.Services.License.ActivateAsync(key);
        // On failure the service's own message is shown unchanged.
        if (!result.Success)
        {
            ActivateButton.IsEnabled = true;
            StatusText.Text = result.Message;
            return;
        }
        ((App)Application.Current).NotifyProActivated();
        // RefreshState rewrites StatusText, so the success message is set afterwards to keep it
        // visible.
        RefreshState();
        StatusText.Text = App.Services.Localization.IsEnglish
            ? App.Services.State.AccessTierText + " activated. Features are unlocked."
            : "Уровень " + App.Services.State.AccessTierText + " активирован.";
    }

    private async void Manage_Click(object sender, RoutedEventArgs e)
    {
        // This local check avoids an online call when no license is registered.
        if (!App.Services.License.IsActivated)
        {
            StatusText.Text = App.Services.Localization.IsEnglish
                ? "No active license is registered on this PC."
                : "На этом компьютере нет активной лицензии.";
            return;
        }
        // The result message is shown whatever the outcome. RefreshAccessState then recomputes the
        // tier before RefreshState redraws.
        var result = await App.Services.License.CheckCurrentLicenseOnlineAsync();
        StatusText.Text = result.Message;
        App.Services.RefreshAccessState();
        RefreshState();
    }

    private void Discord_Click(object sender, RoutedEventArgs e)
    {
        var url = App.Services.State.Community.DiscordUrl;
        // An empty or whitespace link shows a status message instead of opening anything.
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusText.Text = App.Services.Localization.IsEnglish
                ? "Discord link is not configured on the server yet."
                : "Ссылка Discord пока не настроена на сервере.";
            return;
        }
        App.Services.Shell.Open(url);
    }

    /// <summary>
    /// Each plan button opens a fixed pricing page, and the two differ only in their tier query
    /// value.
    /// </summary>
    private void PlusPlan_Click(object sender, RoutedEventArgs e) => App.Services.Shell.Open("https://pricing-portal.example/?tier=plus#pricing");
    private void PremiumPlan_Click(object sender, RoutedEventArgs e) => App.Services.Shell.Open("https://pricing-portal.example/?tier=premium#pricing");
    private void Benefits_Click(object sender, RoutedEventArgs e)
    {
        // Premium behaves like OpenProOptimization_Click. Any other tier only sees a plan summary
        // in StatusText.
        if (App.Services.State.IsPremiumUnlocked)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.Navigate("proopt");
            return;
        }
        StatusText.Text = App.Services.Localization.IsEnglish
            ? "Plus: manual game settings. Premium: Настройки, Extreme and automation."
            : "Plus: ручные игровые настройки. Premium: Настройки, Экстрим и автоматизация.";
    }
}
