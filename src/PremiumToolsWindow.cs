/*
 * Builds a premium-gated tool window in one of three modes: an on-screen crosshair editor, a
 * performance HUD editor, or a list of open applications that can be asked to close. Editor
 * controls write straight into one shared OverlayOptions instance and then call SettingsChanged,
 * which redraws the previews, re-places any live overlay and restarts a short debounce timer that
 * persists the options. While an overlay is on, a 200 ms timer finds the foreground window, then
 * hides the overlay or positions it over that window, and for the HUD feeds CPU, RAM, GPU and ping
 * readings into the preview and live views. Closing the window tears down the overlays and flushes
 * unsaved settings.
 */
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex;

public sealed class PremiumToolsWindow : AlveRex.Controls.ToolWindow
{
    /// <summary>
    /// Drives UpdateOverlay while an overlay is on; it is started in ToggleOverlay and stopped
    /// first thing in CloseOverlays, so no tick touches a closed overlay window.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Debounce for persisting options: SettingsChanged restarts it on every edit, so dragging a
    /// slider writes the file once, 450 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Checked on load, on each button click, after the close confirmation and on every overlay
    /// tick; when the caller passes none, it defaults to the app-wide premium flag.
    /// </summary>
    private readonly Func<bool> _premium;
    private readonly OverlayOptions _options;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private Window? _crosshair, _hud;
    /// <summary>
    /// Both start null despite the null! initializer. The preview exists only in crosshair mode and
    /// the on-screen copy only while the crosshair overlay is open, which is why SettingsChanged
    /// reaches them through null-conditional calls.
    /// </summary>
    private AlveRex.Controls.CrosshairPreview _crosshairPreview = null!, _crosshairOnScreen = null!;
    private Button? _overlayButton;
    private StackPanel? _crosshairControls;
    /// <summary>
    /// Process id that the game-window target locks onto. It is cleared whenever the overlay is
    /// switched on or the target mode changes, so the next qualifying foreground window is picked
    /// afresh.
    /// </summary>
    private int? _trackedProcess;
    /// <summary>
    /// Handle of the window the overlay was last placed over, compared on each tick to tell Place
    /// whether the foreground window changed.
    /// </summary>
    private nint? _lastForeground;
    /// <summary>
    /// Set by SettingsChanged and cleared only after a successful save, so a failed write is
    /// retried on the next debounce or on close.
    /// </summary>
    private bool _settingsDirty;
    /// <summary>
    /// Multiple mode lets each click toggle an item, matching the per-row check boxes built in
    /// BuildMemory.
    /// </summary>
    private readonly ListBox _processes = new() { MinHeight = 160, MaxHeight = 345, SelectionMode = SelectionMode.Multiple };
    private readonly TextBlock _selection = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The preview view exists in HUD mode from the start; the live view exists only while the HUD
    /// overlay window is open.
    /// </summary>
    private HudView? _hudPreview, _hudLive;
    private GpuCounterProbe? _hudGpu;
    /// <summary>
    /// True while a GPU sample runs off the UI thread; it blocks a second sample and tells
    /// StopHudMetrics not to dispose the probe that sample is using.
    /// </summary>
    private bool _samplingHud;
    /// <summary>
    /// Stopwatch timestamp of the last CPU/RAM sample; zero means none yet, which lets the next
    /// tick sample at once.
    /// </summary>
    private long _lastHudSample;
    private SystemMetricsService.CpuTimes _previousCpu;
    /// <summary>
    /// Latest HUD readings; null prints as a dash in UpdateHudText.
    /// </summary>
    private double? _cpu, _gpu, _ram, _ping;

    public string Mode { get; }

    /// <summary>
    /// Options are loaded for this mode before any builder reads them. An unknown mode throws
    /// ArgumentOutOfRangeException after the header and size have already been set.
    /// </summary>
    public PremiumToolsWindow(string mode, Func<bool>? premium = null)
    {
        Mode = mode;
        _premium = premium ?? (() => App.Services.State.IsPremiumUnlocked);
        _options = OverlayOptions.Load(mode);
        HeaderTitle = mode switch { "crosshair" => "Прицел", "hud" => "Performance HUD", _ => "Память" };
        HeaderSubtitle = "Premium";
        Width = 760;
        Height = mode == "memory-apps" ? 570 : 660;
        MinWidth = 585;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 22) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        switch (mode)
        {
            case "crosshair": BuildCrosshair(panel); break;
            case "hud": BuildHud(panel); break;
            case "memory-apps": BuildMemory(panel); break;
            default: throw new ArgumentOutOfRangeException(nameof(mode));
        }
        _timer.Tick += (_, _) => UpdateOverlay();
        _saveTimer.Tick += (_, _) => SaveOptions();
        // This check on Loaded only sets the status text; the action buttons re-check premium on
        // every click.
        Loaded += (_, _) => { if (!_premium()) _status.Text = "Нужен Premium"; };
        // Any overlay is torn down first, then options still waiting on the debounce timer are
        // flushed.
        Closed += (_, _) => { CloseOverlays(); SaveOptions(); };
    }

    private void BuildCrosshair(StackPanel panel)
    {
        AddOverlayBar(panel);
        _crosshairPreview = NewCrosshair();
        // Scale the crosshair drawing.
        _crosshairPreview.LayoutTransform = new ScaleTransform(0.8, 0.8);
        _crosshairPreview.HorizontalAlignment = HorizontalAlignment.Center;
        _crosshairPreview.VerticalAlignment = VerticalAlignment.Center;
        var backdrop = new LinearGradientBrush(Color.FromRgb(27, 37, 66), Color.FromRgb(43, 20, 60), 30);
        var grid = new Grid { Children = { _crosshairPreview, new TextBlock { Text = "Предпросмотр", FontSize = 11, Margin = new Thickness(12), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Top } } };
        panel.Children.Add(new Border { Child = grid, Background = backdrop, CornerRadius = new CornerRadius(16), Height = 155, Margin = new Thickness(0, 0, 0, 12), ClipToBounds = true });
        _crosshairControls = new StackPanel();
        panel.Children.Add(_crosshairControls);
        BuildCrosshairControls();
    }

    /// <summary>
    /// Rebuilds every crosshair editor from the current options, clearing the old controls first;
    /// ApplyPreset calls it so the sliders and check boxes show the preset's values. Each control
    /// gets its initial value before its change handler is attached, so a rebuild does not itself
    /// mark settings dirty.
    /// </summary>
    private void BuildCrosshairControls()
    {
        var panel = _crosshairControls!;
        panel.Children.Clear();
        var colors = Fields();
        colors.Children.Add(ColorField("Цвет", _options.Foreground, value => _options.Foreground = value));
        colors.Children.Add(ColorField("Обводка", _options.Background, value => _options.Background = value));
        var lines = Fields();
        lines.Children.Add(Number("Длина", 0, 48, _options.Length, n => _options.Length = n));
        lines.Children.Add(Number("Толщина", 1, 12, _options.Thickness, n => _options.Thickness = n));
        lines.Children.Add(Number("Зазор", 0, 32, _options.Gap, n => _options.Gap = n));
        lines.Children.Add(Number("Точка", 0, 20, _options.Dot, n => _options.Dot = n));
        lines.Children.Add(Number("Радиус кольца", 0, 44, _options.Ring, n => _options.Ring = n));
        lines.Children.Add(Number("Обводка", 0, 6, _options.Outline, n => _options.Outline = n));
        var placement = Fields();
        placement.Children.Add(Number("Непрозрачность, %", 5, 100, _options.Opacity, n => _options.Opacity = n));
        placement.Children.Add(Number("Поворот, °", -180, 180, _options.Rotation, n => _options.Rotation = n));
        placement.Children.Add(Number("Смещение X", -250, 250, _options.X, n => _options.X = n));
        placement.Children.Add(Number("Смещение Y", -250, 250, _options.Y, n => _options.Y = n));
        // These four check boxes switch individual crosshair arms on or off.
        var marks = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        marks.Children.Add(Toggle("Левая", _options.Left, x => _options.Left = x));
        marks.Children.Add(Toggle("Правая", _options.Right, x => _options.Right = x));
        marks.Children.Add(Toggle("Верхняя", _options.Top, x => _options.Top = x));
        marks.Children.Add(Toggle("Нижняя", _options.Bottom, x => _options.Bottom = x));
        panel.Children.Add(Card(colors, lines));
        // The Expander starts collapsed by WPF default, so at first only the colours and the line
        // sizes are visible.
        panel.Children.Add(new Expander { Header = "Линии и положение", Content = Card(marks, placement) });
    }

    /// <summary>
    /// Records the chosen preset index and, for any index but 0, overwrites the shape options;
    /// index 0 keeps the current values. Example: index 3 gives all four arms, length 0, dot 2,
    /// ring 12 and rotation 0. Index 5 is the same as index 1 except that the top arm is off. Index
    /// 2 has length 0 and a dot of 5.
    /// </summary>
    private void ApplyPreset(int index)
    {
        _options.Preset = index;
        if (index == 0) return;
        _options.Left = _options.Right = _options.Bottom = true;
        _options.Top = index != 5;
        _options.Length = index is 2 or 3 ? 0 : 11;
        _options.Thickness = 2;
        _options.Gap = 5;
        _options.Dot = index == 2 ? 5 : 2;
        _options.Ring = index == 3 ? 12 : 0;
        _options.Outline = 1;
        _options.Rotation = index == 4 ? 45 : 0;
        // This runs inside the preset Choice handler before it calls SettingsChanged, so the
        // rebuilt controls and the redraw both see the new values.
        BuildCrosshairControls();
    }

    /// <summary>
    /// Both crosshair copies receive this window's shared options object when they are constructed.
    /// </summary>
    private AlveRex.Controls.CrosshairPreview NewCrosshair() => new(_options) { Width = 180, Height = 180 };

    /// <summary>
    /// Shared top bar for crosshair and HUD modes: the on/off button, the target-mode choice, the
    /// preset choice (crosshair only) and the status text.
    /// </summary>
    private void AddOverlayBar(StackPanel panel)
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        _overlayButton = ActionButton(Mode == "hud" ? "Включить HUD" : "Включить прицел", ToggleOverlay, true);
        _overlayButton.VerticalAlignment = VerticalAlignment.Bottom;
        bar.Children.Add(_overlayButton);
        // Target index 0 follows one game process, 1 follows whatever window is in front, and 2
        // covers a display. Changing it drops the tracked process, so mode 0 relocks on the next
        // tick.
        bar.Children.Add(Choice("Режим", ["Окно игры", "Активное окно", "Монитор"], _options.Target, index => { _options.Target = index; _trackedProcess = null; }));
        if (Mode == "crosshair") bar.Children.Add(Choice("Пресет", ["Свой", "Классика", "Точка", "Кольцо", "Диагональ", "Т-образный"], _options.Preset, ApplyPreset));
        bar.Children.Add(_status);
        panel.Children.Add(bar);
        var instructions = new TextBlock { Text = "Для игры используйте оконный или безрамочный режим.", FontSize = 11, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
        instructions.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        panel.Children.Add(instructions);
    }

    /// <summary>
    /// Acts as an on/off switch. If either overlay window exists, it closes everything. Otherwise
    /// it creates the overlay for the current mode, places it at once instead of waiting for the
    /// first 200 ms tick, and starts the timer.
    /// </summary>
    private void ToggleOverlay()
    {
        if (_crosshair is not null || _hud is not null)
        {
            CloseOverlays();
            return;
        }

        _trackedProcess = null;
        if (Mode == "hud")
        {
            _hud = AlveRex.Controls.GameOverlayHost.Create(CreateHudView(out _hudLive));
            // Styles the new live view and fills in its text straight away.
            RefreshHudViews();
        }
        else
        {
            _crosshairOnScreen = NewCrosshair();
            _crosshair = AlveRex.Controls.GameOverlayHost.Create(_crosshairOnScreen);
        }

        _overlayButton!.Content = Mode == "hud" ? "Выключить HUD" : "Выключить прицел";
        UpdateOverlay();
        _timer.Start();
    }

    /// <summary>
    /// Runs on every timer tick, and after each settings change while an overlay is open. It first
    /// drops everything if premium is no longer available. It then works out the rectangle to
    /// cover: the selected display or the primary screen in monitor mode, otherwise the foreground
    /// window's bounds.
    /// </summary>
    private void UpdateOverlay()
    {
        if (!_premium())
        {
            CloseOverlays();
            _status.Text = "Нужен Premium";
            return;
        }

        var overlay = _crosshair ?? _hud;
        if (overlay is null) return;
        var target = AlveRex.Controls.GameOverlayHost.Foreground();
        Int32Rect bounds;
        int anchor;
        if (_options.Target == 2)
        {
            var display = App.Services.State.SelectedDisplay;
            // A display without a positive width and height falls back to the primary screen.
            bounds = display is { Width: > 0, Height: > 0 } ? new Int32Rect(display.PositionX, display.PositionY, display.Width, display.Height) : AlveRex.Controls.GameOverlayHost.PrimaryScreen();
        }
        else
        {
            // Locks onto the first foreground window that is not this app and passes
            // IsApplicationWindow; until then nothing is tracked and the status asks the user to
            // switch to the game.
            if (_options.Target == 0 && _trackedProcess is null && target is { } startTarget && startTarget.ProcessId != Environment.ProcessId && IsApplicationWindow(startTarget))
                _trackedProcess = startTarget.ProcessId;
            // Hides the overlay when there is no foreground window, or, in game-window mode, when
            // the front process is not the tracked one. With no tracked process yet, every window
            // fails this test, because an int never equals a null int?.
            if (target is not { } t || (_options.Target == 0 && t.ProcessId != _trackedProcess))
            {
                if (overlay.IsVisible) overlay.Hide();
                // Cleared so that when the game comes back, its handle differs from the stored one
                // and Place is told the foreground changed.
                _lastForeground = null;
                _status.Text = _trackedProcess is null ? "Переключитесь на игру" : "Ожидание окна игры";
                return;
            }
            bounds = t.Bounds;
        }
        // The crosshair passes -1 as its anchor while the HUD uses its chosen corner; the X and Y
        // options are passed in both cases.
        anchor = Mode == "crosshair" ? -1 : _options.Anchor;
        // The last argument is true when the foreground handle differs from the previous
        // placement, which includes the first placement after the overlay is opened or hidden.
        AlveRex.Controls.GameOverlayHost.Place(overlay, bounds, anchor, _options.X, _options.Y, target?.Handle != _lastForeground);
        _lastForeground = target?.Handle;
        _status.Text = "Включено";
        // Metrics run fire-and-forget; the foreground process id decides whether ping is shown.
        if (_hud is not null) _ = UpdateHudMetricsAsync(target?.ProcessId);
    }

    /// <summary>
    /// Rejects windows narrower than 200 or shorter than 140, as well as the listed Windows shell
    /// processes. A process that has exited or cannot be queried counts as not an application.
    /// </summary>
    private static bool IsApplicationWindow(AlveRex.Controls.GameOverlayHost.Target target)
    {
        if (target.Bounds.Width < 200 || target.Bounds.Height < 140) return false;
        try
        {
            using var process = Process.GetProcessById(target.ProcessId);
            var name = process.ProcessName;
            return name is not ("explorer" or "SearchHost" or "StartMenuExperienceHost" or "ShellExperienceHost" or "TextInputHost");
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// Process id the app currently treats as the game: an active session's positive id first, then
    /// the selected game process, else null.
    /// </summary>
    private static int? PreferredGameProcess()
    {
        var state = App.Services.State;
        if (state.GameSession is { Active: true } session && session.ProcessId > 0) return session.ProcessId;
        return state.SelectedGameProcess?.ProcessId;
    }

    /// <summary>
    /// Stops the timer before closing the windows, then clears the live HUD state and resets the
    /// button label and status. With no overlay open, it only resets state and labels.
    /// </summary>
    private void CloseOverlays()
    {
        _timer.Stop();
        _lastForeground = null;
        _crosshair?.Close();
        _crosshair = null;
        _crosshairOnScreen = null;
        _hud?.Close();
        _hud = null;
        StopHudMetrics();
        if (_overlayButton is not null) _overlayButton.Content = Mode == "hud" ? "Включить HUD" : "Включить прицел";
        _status.Text = "";
    }
    /// <summary>
    /// Common sink for every editor change. It redraws both crosshairs, restyles both HUD views,
    /// marks the options dirty and restarts the 450 ms debounce; calling Stop before Start restarts
    /// the interval rather than letting an earlier one fire. An open overlay is re-placed at once,
    /// so offset and anchor changes show without waiting for a tick.
    /// </summary>
    private void SettingsChanged()
    {
        _crosshairPreview?.InvalidateVisual();
        _crosshairOnScreen?.InvalidateVisual();
        RefreshHudViews();
        _settingsDirty = true;
        _saveTimer.Stop();
        _saveTimer.Start();
        if (_crosshair is not null || _hud is not null) UpdateOverlay();
    }

    /// <summary>
    /// Persists options only when something changed since the last successful save. IO and
    /// permission failures leave the dirty flag set and show a status message instead of throwing.
    /// </summary>
    private void SaveOptions()
    {
        _saveTimer.Stop();
        if (!_settingsDirty) return;
        try { _options.Save(Mode); _settingsDirty = false; }
        catch (IOException) { _status.Text = "Настройки не сохранены"; }
        catch (UnauthorizedAccessException) { _status.Text = "Настройки не сохранены"; }
    }

    /// <summary>
    /// Each action button gates its click on the premium check, so losing premium after the window
    /// opened blocks the action and shows a status message instead.
    /// </summary>
    private Button ActionButton(string label, Action action, bool primary = false)
    {
        var button = new Button { Content = label, Tag = "tool-action", Margin = new Thickness(0, 0, 10, 8), MinHeight = 38, Padding = new Thickness(15, 0, 15, 0) };
        button.SetResourceReference(StyleProperty, primary ? "PrimaryButton" : "SecondaryButton");
        button.Click += (_, _) => { if (_premium()) action(); else _status.Text = "Нужен Premium"; };
        return button;
    }

    /// <summary>
    /// Wraps any number of elements in a vertically stacked, card-styled border.
    /// </summary>
    private static Border Card(params UIElement[] contents)
    {
        var stack = new StackPanel();
        foreach (var content in contents) stack.Children.Add(content);
        var border = new Border { Child = stack, Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
        border.SetResourceReference(StyleProperty, "CardBorder");
        return border;
    }

    /// <summary>
    /// Two-column grid used to pair editors side by side.
    /// </summary>
    private static UniformGrid Fields() => new() { Columns = 2 };
    /// <summary>
    /// Builds a labelled combo box. The stored index is clamped into range, so a saved 7 with four
    /// choices selects the last entry, and an unknown font (IndexOf gives -1) selects the first.
    /// The handler is attached after SelectedIndex is set, so construction does not mark settings
    /// dirty, and a -1 selection is ignored.
    /// </summary>
    private FrameworkElement Choice(string name, string[] choices, int selected, Action<int> apply)
    {
        var combo = new ComboBox { ItemsSource = choices, SelectedIndex = Math.Clamp(selected, 0, choices.Length - 1), MinWidth = 120 };
        combo.SetResourceReference(StyleProperty, "DarkComboBox");
        AutomationProperties.SetName(combo, name);
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { apply(combo.SelectedIndex); SettingsChanged(); } };
        return Field(name, combo);
    }

    /// <summary>
    /// Builds a labelled slider that snaps to step and shows its value in the title with at most
    /// one decimal, e.g. 12 as "12" and 12.5 as "12.5". The stored value is clamped into min..max
    /// for display only; the option changes only when the user moves the slider.
    /// </summary>
    private FrameworkElement Number(string name, double min, double max, double value, Action<double> apply, double step = 1)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), TickFrequency = step, IsSnapToTickEnabled = true };
        AutomationProperties.SetName(slider, name);
        var title = new TextBlock { Text = $"{name} · {slider.Value:0.#}", Margin = new Thickness(0, 0, 0, 4) };
        slider.ValueChanged += (_, _) => { title.Text = $"{name} · {slider.Value:0.#}"; apply(slider.Value); SettingsChanged(); };
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
        panel.Children.Add(title);
        panel.Children.Add(slider);
        return panel;
    }

    /// <summary>
    /// Builds a hex colour editor made of a text box, an RGB popup and six preset swatches. All
    /// three routes end in the text box's TextChanged handler. That handler applies the value only
    /// when OverlayOptions.TryColor accepts it; otherwise the box turns orange and the option keeps
    /// its last valid colour.
    /// </summary>
    private FrameworkElement ColorField(string name, string value, Action<string> apply)
    {
        // A MaxLength of 9 fits the longest form in the tooltip: a hash plus eight hex digits.
        var box = new TextBox { Text = value, MaxLength = 9, MinWidth = 95, ToolTip = "#RRGGBB / #AARRGGBB" };
        AutomationProperties.SetName(box, name);
        var row = new WrapPanel { Children = { box } };
        var current = new Button { Content = "RGB", MinWidth = 38, Margin = new Thickness(4, 0, 0, 0), ToolTip = "Выбрать цвет" };
        current.SetResourceReference(StyleProperty, "SecondaryButton");
        var channels = new StackPanel { Width = 180 };
        var picker = new Popup { PlacementTarget = current, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = Card(channels) };
        // The three channel sliders are rebuilt on each click from the current text, falling back
        // to white when that text does not parse; the starting alpha is kept.
        current.Click += (_, _) =>
        {
            var initial = OverlayOptions.ColorOr(box.Text, Colors.White);
            byte red = initial.R, green = initial.G, blue = initial.B;
            channels.Children.Clear();
            void Add(string label, byte initialValue, Action<byte> set)
            {
                channels.Children.Add(new TextBlock { Text = label });
                var channel = new Slider { Minimum = 0, Maximum = 255, Value = initialValue, TickFrequency = 1, IsSnapToTickEnabled = true };
                AutomationProperties.SetName(channel, label);
                channel.ValueChanged += (_, _) =>
                {
                    set((byte)channel.Value);
                    // Writes six digits when the starting alpha is opaque, otherwise eight with
                    // that alpha first. For example, starting from an opaque white and moving red
                    // to 128 gives #80FFFF.
                    box.Text = initial.A == 255 ? $"#{red:X2}{green:X2}{blue:X2}" : $"#{initial.A:X2}{red:X2}{green:X2}{blue:X2}";
                };
                channels.Children.Add(channel);
            }
            Add("Красный", red, n => red = n);
            Add("Зелёный", green, n => green = n);
            Add("Синий", blue, n => blue = n);
            picker.IsOpen = true;
        };
        row.Children.Add(current);
        foreach (var hex in new[] { "#FFFFFF", "#61F5D4", "#F878C4", "#FBCB70", "#17102D", "#000000" })
        {
            var button = new Button { Width = 20, Height = 20, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(4, 0, 0, 0), Background = new SolidColorBrush(OverlayOptions.ColorOr(hex, Colors.White)), BorderThickness = new Thickness(1), ToolTip = hex };
            AutomationProperties.SetName(button, hex);
            // A swatch only sets the text, so it goes through the same validation and apply path
            // as typing.
            button.Click += (_, _) => box.Text = hex;
            row.Children.Add(button);
        }
        // Attached after Text is initialised, so only later edits are validated, applied and
        // saved.
        box.TextChanged += (_, _) =>
        {
            if (!OverlayOptions.TryColor(box.Text, out _)) { box.BorderBrush = Brushes.Orange; return; }
            box.ClearValue(BorderBrushProperty);
            apply(box.Text);
            SettingsChanged();
        };
        return Field(name, row);
    }

    /// <summary>
    /// The check box state is set before its handlers are attached, so only user toggles apply and
    /// mark settings dirty.
    /// </summary>
    private CheckBox Toggle(string name, bool enabled, Action<bool> apply)
    {
        var checkBox = new CheckBox { Content = name, IsChecked = enabled, Margin = new Thickness(0, 0, 12, 8) };
        checkBox.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
        checkBox.Checked += (_, _) => { apply(true); SettingsChanged(); };
        checkBox.Unchecked += (_, _) => { apply(false); SettingsChanged(); };
        return checkBox;
    }

    private static StackPanel Field(string name, UIElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
        panel.Children.Add(new TextBlock { Text = name, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Builds the application list. Each row is a check box whose IsChecked is two-way bound to the
    /// owning ListBoxItem's IsSelected, so ticking a row and selecting it are the same thing. The
    /// close and clear buttons are enabled only while something is selected, and the list is filled
    /// once when the window opens.
    /// </summary>
    private void BuildMemory(StackPanel panel)
    {
        _processes.SetResourceReference(BackgroundProperty, "Brush.Field");
        _processes.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
        _processes.SetResourceReference(BorderBrushProperty, "Brush.Border");
        var itemTemplate = new FrameworkElementFactory(typeof(CheckBox));
        itemTemplate.SetBinding(ContentProperty, new Binding(nameof(AppProcess.Caption)));
        // FindAncestor at level 1 climbs from the check box to the nearest ListBoxItem that hosts
        // it.
        itemTemplate.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ListBoxItem.IsSelected))
        {
            Mode = BindingMode.TwoWay,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1),
        });
        itemTemplate.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
        itemTemplate.SetValue(MarginProperty, new Thickness(5));
        _processes.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
        var header = new TextBlock { Text = "Открытые приложения", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(Card(header, _processes));
        var actions = new WrapPanel();
        Button stop = ActionButton("Закрыть выбранные", CloseSelected, true);
        Button clear = ActionButton("Снять выбор", _processes.UnselectAll);
        // Keeps the button states and the count text in step with the selection. The final call in
        // this method makes the buttons start disabled when nothing is selected.
        void UpdateSelection()
        {
            int count = _processes.SelectedItems.Count;
            stop.IsEnabled = clear.IsEnabled = count > 0;
            _selection.Text = $"Выбрано: {count}";
        }
        _processes.SelectionChanged += (_, _) => UpdateSelection();
        actions.Children.Add(stop);
        actions.Children.Add(ActionButton("Обновить", RefreshProcesses));
        actions.Children.Add(clear);
        actions.Children.Add(_selection);
        panel.Children.Add(actions);
        panel.Children.Add(_status);
        RefreshProcesses();
        UpdateSelection();
    }

    /// <summary>
    /// A process is protected when it is this app, the selected game, an active session's process
    /// or any game candidate. Such processes are left out of the list, and are skipped again when
    /// closing in case the state changed after the list was built.
    /// </summary>
    private static bool ProtectedProcess(int id)
    {
        var state = App.Services.State;
        return id == Environment.ProcessId || id == state.SelectedGameProcess?.ProcessId
            || (state.GameSession is { Active: true } session && id == session.ProcessId)
            || state.GameCandidates.Any(candidate => candidate.ProcessId == id);
    }
    /// <summary>
    /// Lists processes in this app's session that own a main window with a non-blank title,
    /// excluding protected processes and explorer, sorted by working set descending and then by
    /// name. Replacing ItemsSource drops the selection, so the selection is first captured as (Id,
    /// StartTicks) pairs. It is then re-applied only to entries whose start time still matches,
    /// which keeps a reused process id from being reselected.
    /// </summary>
    private void RefreshProcesses()
    {
        using var current = Process.GetCurrentProcess();
        int sessionId = current.SessionId;
        var selection = _processes.SelectedItems.Cast<AppProcess>().Select(p => (p.Id, p.StartTicks)).ToHashSet();
        var processes = new List<AppProcess>();
        // Each Process object is disposed after its check; processes that exit or deny access
        // while being read throw and are skipped.
        foreach (var process in Process.GetProcesses())
        using (process)
        {
            try
            {
                if (!ProtectedProcess(process.Id) && process.SessionId == sessionId && process.MainWindowHandle != nint.Zero && !string.IsNullOrWhiteSpace(process.MainWindowTitle) && process.ProcessName != "explorer")
                    processes.Add(new AppProcess(process.Id, process.StartTime.ToUniversalTime().Ticks, process.ProcessName, process.WorkingSet64));
            }
            catch (InvalidOperationException) { continue; }
            catch (System.ComponentModel.Win32Exception) { continue; }
        }
        _processes.ItemsSource = processes.OrderByDescending(x => x.MemoryBytes).ThenBy(x => x.Name).ToList();
        // Re-adding items raises SelectionChanged, which updates the count and the button states.
        foreach (var process in processes.Where(p => selection.Contains((p.Id, p.StartTicks)))) _processes.SelectedItems.Add(process);
    }

    /// <summary>
    /// Asks for confirmation with No as the default, then re-checks premium and asks each selected
    /// process to close its main window. A process counts as requested only if it is not protected,
    /// still exists, has the same start time as when it was listed, and accepts the close request;
    /// errors are ignored. For example, eight distinct names show the first six plus an ellipsis,
    /// and a result of 2 / 3 means one process was skipped or refused.
    /// </summary>
    private void CloseSelected()
    {
        // Copied to an array because the selection is cleared and the list rebuilt afterwards.
        var snapshots = _processes.SelectedItems.Cast<AppProcess>().ToArray();
        if (snapshots.Length == 0) return;
        string targets = string.Join(", ", snapshots.Select(p => p.Name).Distinct().Take(6));
        if (snapshots.Select(p => p.Name).Distinct().Count() > 6) targets += "…";
        if (MessageBox.Show(this, $"Запросить закрытие ({snapshots.Length})?\n{targets}", "Память", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes || !_premium()) return;
        int requested = 0;
        foreach (var snapshot in snapshots)
        {
            if (ProtectedProcess(snapshot.Id)) continue;
            try
            {
                using var process = Process.GetProcessById(snapshot.Id);
                // A started-at token proves the snapshotted process is still the selected one.
                if (process.StartTime.ToUniversalTime().Ticks == snapshot.StartTicks && process.CloseMainWindow()) requested++;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
        _processes.UnselectAll();
        _status.Text = $"Запрошено закрытие: {requested} / {snapshots.Length}";
        RefreshProcesses();
    }

    private sealed record AppProcess(int Id, long StartTicks, string Name, long MemoryBytes)
    {
        /// <summary>
        /// Integer division by 1048576 bytes truncates, e.g. 157286400 bytes shows as 150.
        /// </summary>
        public string Caption => $"{Name}  ·  {MemoryBytes / 1048576:N0} МБ";
    }

    /// <summary>
    /// Values holds four text blocks in the fixed order CPU, GPU, RAM, ping, and StyleHud and
    /// UpdateHudText index them in that same order.
    /// </summary>
    private sealed record HudView(Border Box, StackPanel Metrics, TextBlock[] Values);

    /// <summary>
    /// Builds the HUD editor around a preview bubble that goes through the same StyleHud code as
    /// the live overlay, so the preview follows every option change.
    /// </summary>
    private void BuildHud(StackPanel panel)
    {
        AddOverlayBar(panel);
        var bubble = CreateHudView(out _hudPreview);
        bubble.HorizontalAlignment = HorizontalAlignment.Center;
        bubble.VerticalAlignment = VerticalAlignment.Center;
        var previewBackdrop = new Grid { MinHeight = 120, ClipToBounds = true, Background = new LinearGradientBrush(Color.FromRgb(26, 28, 58), Color.FromRgb(57, 23, 63), 35) };
        previewBackdrop.Children.Add(bubble);
        previewBackdrop.Children.Add(new TextBlock { Text = "Предпросмотр", FontSize = 11, Margin = new Thickness(9), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Top });
        panel.Children.Add(Card(previewBackdrop));
        var metrics = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        metrics.Children.Add(Toggle("CPU", _options.Cpu, on => _options.Cpu = on));
        metrics.Children.Add(Toggle("GPU", _options.Gpu, on => _options.Gpu = on));
        metrics.Children.Add(Toggle("RAM", _options.Ram, on => _options.Ram = on));
        metrics.Children.Add(Toggle("Пинг игры", _options.Ping, on => _options.Ping = on));
        var placement = Fields();
        placement.Children.Add(Choice("Положение", ["Слева сверху", "Справа сверху", "Слева снизу", "Справа снизу"], _options.Anchor, n => _options.Anchor = n));
        // Index 0 maps to a horizontal row and 1 to a column.
        placement.Children.Add(Choice("Раскладка", ["В строку", "В столбец"], _options.Vertical == false ? 0 : 1, n => _options.Vertical = n == 1));
        var colors = Fields();
        colors.Children.Add(ColorField("Текст", _options.Foreground, value => _options.Foreground = value));
        colors.Children.Add(ColorField("Фон", _options.Background, value => _options.Background = value));
        panel.Children.Add(Card(metrics, placement, colors));
        var style = Fields();
        style.Children.Add(Number("Размер текста", 10, 28, _options.FontSize, n => _options.FontSize = n));
        style.Children.Add(Number("Интервал, с", 1, 10, _options.RefreshSeconds, n => _options.RefreshSeconds = n));
        style.Children.Add(Number("Непрозрачность HUD, %", 10, 100, _options.Opacity, n => _options.Opacity = n));
        style.Children.Add(Number("Непрозрачность фона, %", 0, 100, _options.BackgroundOpacity, n => _options.BackgroundOpacity = n));
        style.Children.Add(Number("Отступ X", 0, 300, _options.X, n => _options.X = n));
        style.Children.Add(Number("Отступ Y", 0, 300, _options.Y, n => _options.Y = n));
        style.Children.Add(Number("Поля", 4, 24, _options.Padding, n => _options.Padding = n));
        style.Children.Add(Number("Скругление", 0, 24, _options.Radius, n => _options.Radius = n));
        // The font choice indexes this array; a saved font that is not in it shows as the first
        // entry.
        string[] fonts = ["Segoe UI", "Consolas", "Bahnschrift"];
        var textStyle = new WrapPanel();
        textStyle.Children.Add(Choice("Шрифт", fonts, Array.IndexOf(fonts, _options.Font), n => _options.Font = fonts[n]));
        textStyle.Children.Add(Toggle("Жирный", _options.Bold, on => _options.Bold = on));
        textStyle.Children.Add(Toggle("Тень текста", _options.Shadow, on => _options.Shadow = on));
        panel.Children.Add(new Expander { Header = "Оформление и отступы", Content = Card(textStyle, style) });
        RefreshHudViews();
    }

    /// <summary>
    /// Creates an unstyled bubble with four empty text blocks and returns its parts through view;
    /// StyleHud and UpdateHudText fill them in later.
    /// </summary>
    private static Border CreateHudView(out HudView view)
    {
        var stack = new StackPanel();
        var bubble = new Border { Child = stack };
        var values = new TextBlock[4];
        for (int i = 0; i < values.Length; i++) { values[i] = new TextBlock(); stack.Children.Add(values[i]); }
        view = new(bubble, stack, values);
        return bubble;
    }
    /// <summary>
    /// Restyles whichever HUD views exist and refreshes their text; in crosshair mode neither view
    /// exists, so nothing is written.
    /// </summary>
    private void RefreshHudViews()
    {
        if (_hudPreview is not null) StyleHud(_hudPreview);
        if (_hudLive is not null) StyleHud(_hudLive);
        UpdateHudText();
    }

    /// <summary>
    /// Applies the options to one view, clamping each numeric value to the range its slider offers;
    /// an opacity of 60 becomes 0.6. Background alpha is the colour's own alpha scaled by the
    /// background opacity, e.g. alpha 255 at 50% gives round(127.5) = 128. The last enabled stat
    /// gets no trailing margin: with CPU and RAM enabled, CPU gets the gap and RAM none.
    /// </summary>
    private void StyleHud(HudView view)
    {
        view.Box.Opacity = Math.Clamp(_options.Opacity, 10, 100) / 100;
        view.Box.Padding = new Thickness(Math.Clamp(_options.Padding, 4, 24));
        view.Box.CornerRadius = new CornerRadius(Math.Clamp(_options.Radius, 0, 24));
        var background = OverlayOptions.ColorOr(_options.Background, Colors.Black);
        background.A = (byte)Math.Round(background.A * Math.Clamp(_options.BackgroundOpacity, 0, 100) / 100);
        view.Box.Background = new SolidColorBrush(background);
        view.Metrics.Orientation = _options.Vertical ? Orientation.Vertical : Orientation.Horizontal;
        var foreground = new SolidColorBrush(OverlayOptions.ColorOr(_options.Foreground, Colors.White));
        var family = new FontFamily(string.IsNullOrWhiteSpace(_options.Font) ? "Segoe UI" : _options.Font);
        bool[] enabled = [_options.Cpu, _options.Gpu, _options.Ram, _options.Ping];
        int lastEnabled = Array.FindLastIndex(enabled, enabled => enabled);
        for (int i = 0; i < view.Values.Length; i++)
        {
            view.Values[i].Visibility = enabled[i] ? Visibility.Visible : Visibility.Collapsed;
            view.Values[i].Foreground = foreground;
            view.Values[i].FontSize = Math.Clamp(_options.FontSize, 10, 28);
            view.Values[i].FontFamily = family;
            view.Values[i].FontWeight = _options.Bold ? FontWeights.SemiBold : FontWeights.Normal;
            // A new shadow effect is created for each text block while shadows are on.
            view.Values[i].Effect = _options.Shadow ? new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = .8 } : null;
            view.Values[i].Margin = i == lastEnabled ? new Thickness(0) : _options.Vertical ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 14, 0);
        }
        // With no enabled stat the bubble is hidden rather than shown empty.
        view.Box.Visibility = lastEnabled < 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Writes each label and its value into the HUD views. Readings are rounded to whole numbers
    /// and null shows as a dash, e.g. a CPU reading of 37.6 shows as 38%.
    /// </summary>
    private void UpdateHudText()
    {
        string Format(double? value, string unit) => value is { } number ? $"{number:0}{unit}" : "—";
        var values = new[] { Format(_cpu, "%"), Format(_gpu, "%"), Format(_ram, "%"), Format(_ping, " мс") };
        var labels = new[] { "CPU", "GPU", "RAM", "Пинг" };
        // Keep the settings preview deliberately static; only the real overlay starts hardware/network sampling.
        var samplePreview = new[] { "37%", "63%", "49%", "28 мс" };
        for (int i = 0; i < labels.Length; i++)
        {
            // The preview shows the fixed sample values while no HUD overlay is open, and mirrors
            // the live readings while one is.
            if (_hudPreview is not null) _hudPreview.Values[i].Text = labels[i] + "  " + (_hud is null ? samplePreview[i] : values[i]);
            if (_hudLive is not null) _hudLive.Values[i].Text = labels[i] + "  " + values[i];
        }
    }

    /// <summary>
    /// Called on every overlay tick. Ping is updated each time, but is shown only when the
    /// foreground process is the preferred game process and the latency reading is game-related and
    /// at most 8 seconds old. CPU and RAM are sampled at most once per refresh interval, e.g. every
    /// 2 s despite the 200 ms timer. GPU is sampled afterwards on a thread-pool task, only when it
    /// is enabled and no other GPU sample is running.
    /// </summary>
    private async Task UpdateHudMetricsAsync(int? foregroundProcess)
    {
        var latency = App.Services.State.LiveLatency;
        double? ping = foregroundProcess is > 0 && foregroundProcess == PreferredGameProcess() &&
                       (latency.IsGameEndpoint || latency.IsGameReportedMetric) &&
                       DateTime.UtcNow - latency.ObservedUtc <= TimeSpan.FromSeconds(8)
            ? latency.CurrentMs : null;
        if (ping != _ping)
        {
            _ping = ping;
            UpdateHudText();
        }
        // A zero timestamp skips the interval check, so the first tick after StopHudMetrics
        // samples at once.
        if (_samplingHud || (_lastHudSample != 0 && Stopwatch.GetElapsedTime(_lastHudSample).TotalSeconds < _options.RefreshSeconds)) return;
        _lastHudSample = Stopwatch.GetTimestamp();
        // Captures the current overlay window so the GPU result can be matched against it after
        // the await.
        var window = _hud;
        (_cpu, _ram) = SystemMetricsService.SampleCpuAndMemory(ref _previousCpu);
        UpdateHudText();
        if (!_options.Gpu) return;
        _samplingHud = true;
        var probe = _hudGpu;
        // The existing probe is reused, or one is created on the worker thread for the first
        // sample. ConfigureAwait(false) leaves the continuation off the UI thread, hence the
        // dispatcher call below.
        var sample = await Task.Run(() => { var gpu = probe ?? new GpuCounterProbe(); return (gpu, Percent: gpu.Sample().Utilization); }).ConfigureAwait(false);
        // If the dispatcher call is cancelled, the sampled probe is disposed instead of being
        // stored.
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _samplingHud = false;
                // The view can close while GPU counters settle; never recreate GPU state or revive that stale sample.
                if (!ReferenceEquals(window, _hud)) { sample.gpu.Dispose(); return; }
                _hudGpu = sample.gpu;
                _gpu = sample.Percent;
                UpdateHudText();
            });
        }
        catch (TaskCanceledException) { sample.gpu.Dispose(); }
    }

    /// <summary>
    /// Resets all live HUD state and the CPU baseline passed by ref to SampleCpuAndMemory. The GPU
    /// probe is disposed here only when no sample is running; otherwise the running sample's
    /// continuation finds the overlay gone and disposes it. CloseOverlays clears _hud before
    /// calling this, so the final text update returns the preview to its sample values.
    /// </summary>
    private void StopHudMetrics()
    {
        if (!_samplingHud) _hudGpu?.Dispose();
        _hudGpu = null;
        _hudLive = null;
        _lastHudSample = 0;
        _previousCpu = default;
        _cpu = _gpu = _ram = _ping = null;
        UpdateHudText();
    }
}
