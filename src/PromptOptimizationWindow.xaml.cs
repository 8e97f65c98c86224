/*
 * Hosts a tool window whose header and footer texts come from Russian/English pairs passed to
 * Lang.T, and whose background animations run only while the window is visible and not minimized.
 * Visibility, state and close events go through RefreshAmbient or SetAmbient into SetAmbientCore.
 * In SetAmbientCore, the _ambientRunning flag makes a repeated call with the same value do nothing
 * beyond HeaderCore.SetRunning. SetAmbient keeps the animations off when App.IsSmokeTest is true,
 * while SetAmbientForCheck ignores that flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AlveRex.Controls;
using AlveRex.Core;

namespace AlveRex;

/// <summary>
/// Экран плана «превращение слов в конфиг».
/// Логика экрана сознательно тонкая: окно лишь связывает заголовок/подвал с локализацией и
/// показывает <see cref="PromptOptimizationCard"/>.
/// </summary>
public partial class PromptOptimizationWindow : ToolWindow
{
    // Живой фон окна (аврора + орб-кольцо + линия).
    // Запускается только пока окно видно на экране.
    private bool _ambientRunning;

    public PromptOptimizationWindow()
    {
        InitializeComponent();
        DataContext = App.Services.State;
        HeaderSubtitle = Lang.T("Настройки собираются из ваших слов", "Settings assembled from your own words");

        // Texts are filled on Loaded, and then RefreshAmbient starts the background if the window
        // is already showing.
        Loaded += (_, _) =>
        {
            HeadTitle.Text    = Lang.T("Опишите задачу своими словами", "Describe the task in your own words");
            HeadSubtitle.Text = Lang.T(
                "Карточка соберётся из запроса и покажет, что именно программа поняла, — до того как что-то менять.",
                "The card is assembled from your request and shows what the app understood before anything changes.");
            FooterNote.Text   = Lang.T(
                "Разбор идёт на этом компьютере: запрос никуда не отправляется, и ни одна команда из него не выполняется. Прирост кадров карточка не обещает — его проверяет Proof Engine.",
                "Parsing happens on this PC: the request is never sent anywhere and no command from it is executed. The card promises no FPS gain — Proof Engine verifies that.");
            CloseButton.Content = Lang.T("Закрыть", "Close");
            App.Services.Localization.Apply(this);
            RefreshAmbient();
        };

        // Minimizing, hiding and closing each stop the animations, and restoring or showing the
        // window starts them again.
        StateChanged   += (_, _) => RefreshAmbient();
        IsVisibleChanged += (_, _) => RefreshAmbient();
        Closed         += (_, _) => SetAmbient(false);
    }

    /// <summary>
    /// For example, a visible but minimized window yields false, so everything stops.
    /// </summary>
    private void RefreshAmbient() => SetAmbient(IsVisible && WindowState != WindowState.Minimized);

    /// <summary>Аврора, орб-кольцо и бегущая линия — все бесконечные.</summary>
    internal IReadOnlyList<IAnimatable> AmbientParts =>
        [AuroraOne, AuroraTwo, AuroraThree, OrbRingSpin, ScanShift, ScanBand];

    /// <summary>
    /// Unlike SetAmbient, this ignores App.IsSmokeTest, so a caller can force the animations on or
    /// off directly.
    /// </summary>
    internal void SetAmbientForCheck(bool run) => SetAmbientCore(run);

    private void SetAmbient(bool run) => SetAmbientCore(run && !App.IsSmokeTest);

    private void SetAmbientCore(bool run)
    {
        // This runs before the early return, so HeaderCore receives every request even when the
        // flag is unchanged.
        HeaderCore.SetRunning(run);
        if (_ambientRunning == run)
        {
            return;
        }

        _ambientRunning = run;
        if (!run)
        {
            // Passing null to BeginAnimation removes the running animation, so each property
            // returns to its base value.
            foreach (TranslateTransform aurora in new[] { AuroraOne, AuroraTwo, AuroraThree })
            {
                aurora.BeginAnimation(TranslateTransform.XProperty, null);
                aurora.BeginAnimation(TranslateTransform.YProperty, null);
            }
            OrbRingSpin.BeginAnimation(RotateTransform.AngleProperty, null);
            ScanShift.BeginAnimation(TranslateTransform.YProperty, null);
            ScanBand.BeginAnimation(UIElement.OpacityProperty, null);
            // Setting a local value of 0 keeps the scan band hidden once its opacity animation is
            // removed.
            ScanBand.Opacity = 0;
            return;
        }

        // The arguments are the X offset, the Y offset and the one-way seconds, so AuroraOne
        // drifts to (92, -58) over 41 s and back, an 82 s round trip.
        Apt(AuroraOne, 92, -58, 41);
        Apt(AuroraTwo, -118, 74, 57);
        Apt(AuroraThree, 74, -96, 47);

        OrbRingSpin.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, -360, TimeSpan.FromSeconds(54)) { RepeatBehavior = RepeatBehavior.Forever });
        StartScan();
    }

    /// <summary>
    /// Тонкая горизонтальная линия сверху вниз:
    /// короткая прогонка раз в ~11c и пауза — читается как скан проверки, а не мигание.
    /// </summary>
    private void StartScan()
    {
        var cycle = TimeSpan.FromSeconds(11);
        var shift = new DoubleAnimationUsingKeyFrames { Duration = cycle, RepeatBehavior = RepeatBehavior.Forever };
        // Over an 11 s cycle the line waits at -200 until 72% (7.92 s), moves linearly to 1200 by
        // 78% (8.58 s), and holds there until the cycle restarts at -200.
        shift.KeyFrames.Add(new DiscreteDoubleKeyFrame(-200, KeyTime.FromPercent(0)));
        shift.KeyFrames.Add(new DiscreteDoubleKeyFrame(-200, KeyTime.FromPercent(0.72)));
        shift.KeyFrames.Add(new LinearDoubleKeyFrame(1200, KeyTime.FromPercent(0.78)));
        ScanShift.BeginAnimation(TranslateTransform.YProperty, shift);

        var opacity = new DoubleAnimationUsingKeyFrames { Duration = cycle, RepeatBehavior = RepeatBehavior.Forever };
        opacity.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        // Opacity jumps to 0.90 at 7.92 s as the sweep starts and fades to 0 by 78.5% (about 8.64
        // s), just after the line stops.
        opacity.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.90, KeyTime.FromPercent(0.72)));
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.785)));
        ScanBand.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Плавный дрейф пятна авроры туда-обратно по X и Y.</summary>
    internal static void Apt(TranslateTransform transform, double x, double y, double seconds)
    {
        var duration = TimeSpan.FromSeconds(seconds);
        // One ease instance serves both axes, so X and Y speed up and slow down in step.
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // AutoReverse plays each leg forward and then back, and both animations start from 0
        // whatever the current offset is.
        transform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, x, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, y, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }
}
