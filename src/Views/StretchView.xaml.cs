/*
 * Shows Fortnite stretched-resolution choices for the monitor, writes the chosen one into the
 * game's settings and can roll it back. Refresh works out the monitor's native size, builds the
 * preset list for it and reads the resolution and window mode currently saved by the game. A
 * preset click refuses to write while Fortnite runs, then takes a snapshot and only after that
 * applies the resolution. The snapshot in _undo is the state shared between the apply and undo
 * handlers, and it decides whether the Undo button is shown.
 */
using AlveRex.Core;
using AlveRex.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlveRex.Views;

/// <summary>
/// Раздел «Растянуть картинку». Записывает в настройки Fortnite разрешение уже монитора
/// при родной высоте. Перед записью делается снимок файлов, чтобы правку можно было вернуть.
/// Пока игра запущена, запись не выполняется: при выходе она перезапишет файл настроек.
/// </summary>
public partial class StretchView : UserControl {
    /// <summary>
    /// Snapshot taken before the last write; null means there is nothing to roll back. A new preset
    /// click replaces it, so Undo returns only to the state before the latest write.
    /// </summary>
    private FortniteConfigSnapshot? _undo;

    /// <summary>Вариант разрешения в списке.</summary>
    public sealed record StretchPreset(int Width, int Height, string Title, string Detail, string Badge);

    public StretchView() {
        InitializeComponent();
        DataContext = App.Services.State;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        App.Services.Localization.Apply(this);
        Refresh();
    }

    /// <summary>
    /// Every preset keeps the native height and narrows the width, and the unstretched native
    /// resolution is always added last. For 1920x1080 the list is 1350 (5:4), 1440 (4:3), 1620
    /// (3:2), 1728 (16:10), then 1920.
    /// </summary>
    private static IReadOnlyList<StretchPreset> BuildPresets(int nativeWidth, int nativeHeight) {
        List<StretchPreset> presets = [];
        Append(4, 3, "4:3");
        Append(3, 2, "3:2");
        Append(16, 10, "16:10");
        Append(5, 4, "5:4");
        // от самого узкого к шире — ряд читается как «насколько растянуть»
        presets.Sort((left, right) => left.Width.CompareTo(right.Width));
        presets.Add(new StretchPreset(
            nativeWidth,
            nativeHeight,
            $"{nativeWidth} × {nativeHeight}",
            Lang.T("Родное разрешение монитора, без растяжения", "The monitor's native resolution, no stretching"),
            Lang.T("как было", "original")));
        return presets;

        void Append(int numerator, int denominator, string shape) {
            // высота остаётся родной, а ширина берётся из нужной пропорции
            // и округляется до чётной.
            var width = (int)Math.Round(nativeHeight * (double)numerator / denominator / 2d) * 2;
            // On a 16:10 monitor such as 1920x1200, the 16:10 width comes out at 1920 and is
            // dropped, so that shape is not listed twice.
            if (width >= nativeWidth || width < 640) {
                return; // не уже монитора или слишком узко — это не вариант растяжения
            }
            // The percentage uses width over native width, because the heights cancel. Example:
            // 1440 of 1920 is 75%, so the badge shows 25% fewer pixels.
            var saving = 100 - (int)Math.Round(100d * width * nativeHeight / ((double)nativeWidth * nativeHeight));
            presets.Add(new StretchPreset(
                width,
                nativeHeight,
                $"{width} × {nativeHeight}",
                Lang.T($"{shape} · пикселей меньше на {saving}%", $"{shape} · {saving}% fewer pixels"),
                Lang.T("растянуто", "stretched")));
        }
    }

    /// <summary>Разрешение монитора: из профиля железа, иначе размеры основного экрана.</summary>
    private (int Width, int Height) NativeResolution() {
        // Hardware-profile values below 640x480 count as unknown.
        var hardware = App.Services.State.Hardware;
        var width = hardware.ScreenWidth;
        var height = hardware.ScreenHeight;
        if (width < 640 || height < 480) {
            // WPF reports these sizes in device-independent units, so with display scaling they
            // can be smaller than the physical pixel size.
            width = (int)Math.Round(SystemParameters.PrimaryScreenWidth);
            height = (int)Math.Round(SystemParameters.PrimaryScreenHeight);
        }
        // The clamp keeps the result at 640x480 or more even when the fallback is smaller, so
        // BuildPresets always gets a usable size.
        return (Math.Max(width, 640), Math.Max(height, 480));
    }

    /// <summary>
    /// Called on load and after every apply or undo, so the list, the Undo button and the
    /// current-state text always reflect the latest file contents.
    /// </summary>
    private void Refresh() {
        var (nativeWidth, nativeHeight) = NativeResolution();
        PresetList.ItemsSource = BuildPresets(nativeWidth, nativeHeight);
        UndoButton.Visibility = _undo is null ? Visibility.Collapsed : Visibility.Visible;

        var current = App.Services.Fortnite.ReadResolution();
        if (current is null) {
            CurrentText.Text = Lang.T("Файл настроек не найден", "Settings file not found");
            CurrentDetail.Text = Lang.T(
                "Запустите Fortnite хотя бы один раз — игра создаст файл, и разрешение можно будет записать.",
                "Start Fortnite at least once so it creates the file, then the resolution can be written.");
            ModeWarning.Visibility = Visibility.Collapsed;
            // With no settings file there is no window mode to report, so the warning is hidden.
            return;
        }

        CurrentText.Text = $"{current.Value.Width} × {current.Value.Height}";
        // This counts as stretched only when the height matches the monitor and the width is
        // narrower, which is the shape BuildPresets produces.
        var stretched = current.Value.Width < nativeWidth && current.Value.Height == nativeHeight;
        CurrentDetail.Text = stretched
            ? Lang.T($"Растянуто: монитор {nativeWidth} × {nativeHeight}, игра рисует уже.", $"Stretched: the monitor is {nativeWidth} × {nativeHeight} and the game renders narrower.")
            : Lang.T($"Растяжения нет: монитор {nativeWidth} × {nativeHeight}.", $"No stretching: the monitor is {nativeWidth} × {nativeHeight}.");

        // от режима окна зависит, кто выполняет растяжение
        ModeWarning.Text = current.Value.FullscreenMode switch {
            0 => Lang.T("Режим игры — полноэкранный. Растяжение выполняет видеокарта, и без настройки масштабирования в панели NVIDIA по краям останутся чёрные полосы.", "The game is in exclusive fullscreen. The GPU does the stretching, and without the NVIDIA scaling setting you will get black bars."),
            1 => Lang.T("Режим игры — оконный во весь экран. Картинка раскрывается на окно самой игрой, отдельная настройка драйвера обычно не нужна.", "The game is in windowed fullscreen. The game itself stretches to the window, so a driver setting is usually unnecessary."),
            _ => Lang.T("Режим игры — оконный. В окне растяжения не будет: переключите игру в оконный во весь экран или полноэкранный.", "The game is in windowed mode. There is no stretching in a window: switch it to windowed fullscreen or exclusive fullscreen."),
        };
        // A known mode always gets a message, so the warning is visible whenever the file was
        // read.
        ModeWarning.Visibility = Visibility.Visible;
    }

    private void Preset_Click(object sender, RoutedEventArgs e) {
        // Each list button carries its preset in Tag; any other sender is ignored.
        if (sender is not Button { Tag: StretchPreset preset }) {
            return;
        }
        if (App.Services.Fortnite.IsFortniteRunning()) {
            // запись при открытой игре бессмысленна: при выходе Fortnite сам перепишет файл
            ApplyStatus.Foreground = (Brush)FindResource("Brush.Warning");
            ApplyStatus.Text = Lang.T("Сначала закройте Fortnite: при выходе он перезапишет файл настроек, и правка пропадёт.", "Close Fortnite first: on exit it rewrites its settings file and the change would be lost.");
            return;
        }

        // снимок перед записью, чтобы «Вернуть» мог откатить правку
        try {
            // The folder name includes the timestamp down to the second, so each apply gets its
            // own backup folder.
            var backupDirectory = Path.Combine(AppPaths.ToolBackups, $"stretch-{DateTime.Now:yyyyMMdd-HHmmss}");
            _undo = App.Services.Fortnite.CreateSnapshot(backupDirectory);
        } catch (Exception exception) {
            // если резервная копия не получилась, файл не трогаем вообще
            ApplyStatus.Foreground = (Brush)FindResource("Brush.Error");
            ApplyStatus.Text = Lang.T("Файл настроек не удалось сохранить, поэтому ничего не менялось: " + exception.Message, "The settings file could not be backed up, so nothing was changed: " + exception.Message);
            return;
        }

        // The snapshot is passed to the write as well.
        var result = App.Services.Fortnite.ApplyResolution(preset.Width, preset.Height, _undo);
        ApplyStatus.Foreground = (Brush)FindResource(result.Success ? "Brush.Success" : "Brush.Error");
        ApplyStatus.Text = result.Message;
        // A failed write that still reports a changed system keeps the snapshot, so Undo can still
        // roll back a partial write.
        if (!result.Success && !result.ChangedSystem) {
            _undo = null; // записи не было, снимок не нужен
        }
        // снимок нужен только если файл действительно менялся: иначе «Вернуть» восстановит
        // его в тот же вид и предложит откат того, чего не делали.

        Refresh();
    }

    private void Undo_Click(object sender, RoutedEventArgs e) {
        if (_undo is null) {
            return;
        }
        // Restore returns a success flag and the message to show, and the message is shown either
        // way.
        var (ok, text) = App.Services.Fortnite.Restore(_undo);
        ApplyStatus.Foreground = (Brush)FindResource(ok ? "Brush.Success" : "Brush.Error");
        ApplyStatus.Text = text;
        if (ok) {
            // On failure the snapshot is kept so the user can try again.
            _undo = null; // откат выполнен; повторное «вернуть» было бы пустым
        }
        Refresh();
    }

    /// <summary>
    /// Проверка подбора вариантов для нескольких типичных мониторов.
    /// </summary>
    internal static IReadOnlyList<string> SelfCheck() {
        // An empty list means every check passed; each entry describes one failure.
        List<string> issues = [];
        foreach (var (nativeWidth, nativeHeight) in new[] { (1920, 1080), (2560, 1440), (3840, 2160), (1366, 768) }) {
            var presets = BuildPresets(nativeWidth, nativeHeight);
            // BuildPresets always appends the native entry, so this branch only fires if that
            // changes.
            if (presets.Count == 0) {
                issues.Add($"нет ни одного варианта для {nativeWidth}x{nativeHeight}");
                continue;
            }
            foreach (var preset in presets) {
                if (preset.Height != nativeHeight) {
                    issues.Add($"вариант {preset.Width}x{preset.Height} меняет высоту вместо ширины");
                }
                if (preset.Width > nativeWidth) {
                    issues.Add($"вариант {preset.Width} шире монитора {nativeWidth}");
                }
                // An odd width here would mean the halve-round-double step in Append was changed.
                if (preset.Width % 2 != 0) {
                    issues.Add($"нечётная ширина {preset.Width}");
                }
            }
            // The native entry must be the last one, after the sorted stretched presets.
            var last = presets[^1];
            if (last.Width != nativeWidth || last.Height != nativeHeight) {
                issues.Add($"для {nativeWidth}x{nativeHeight} нет возврата к родному разрешению");
            }
        }
        // для 1920x1080 вариант 4:3 — это 1440x1080
        var hd = BuildPresets(1920, 1080);
        // Pins one exact value: 4:3 at 1080 high must be 1440 wide.
        if (!hd.Any(item => item is not null && item.Width == 1440 && item.Height == 1080)) {
            issues.Add("для 1920x1080 нет варианта 1440x1080");
        }
        return issues;
    }
}
