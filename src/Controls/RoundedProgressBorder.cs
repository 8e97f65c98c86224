using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AlveRex.Controls;

/// <summary>
/// Скруглённая полоса прогресса оптимизации (0–100): дорожка и заливка до значения, которая плавно
/// доезжает до нового счёта.
/// </summary>
public sealed class RoundedProgressBorder : FrameworkElement
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(RoundedProgressBorder),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public RoundedProgressBorder() => Height = 10;

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    /// <summary>Ведёт заливку от текущего положения к значению; смок-тест ставит его сразу.</summary>
    public void AnimateTo(double value)
    {
        value = Math.Clamp(value, 0, 100);
        if (App.IsSmokeTest)
        {
            BeginAnimation(ProgressProperty, null);
            Progress = value;
            return;
        }
        // From is left unset, so a new target continues from wherever a running animation is now.
        BeginAnimation(ProgressProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(900))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        });
    }

    protected override void OnRender(DrawingContext dc)
    {
        var (width, height) = (ActualWidth, ActualHeight);
        if (width <= 0 || height <= 0) return;
        var radius = height / 2;
        var accent = TryFindResource("Color.Accent") is Color color ? color : Color.FromRgb(53, 222, 255);
        var track = new SolidColorBrush(Color.FromArgb(46, accent.R, accent.G, accent.B));
        track.Freeze();
        dc.DrawRoundedRectangle(track, null, new Rect(0, 0, width, height), radius, radius);
        var fill = Math.Clamp(Progress, 0, 100) / 100 * width;
        if (fill <= 0) return;
        var brush = TryFindResource("Brush.PrimaryGradient") as Brush ?? new SolidColorBrush(accent);
        // A fill narrower than the bar's height keeps the full height, so its rounded ends never fold.
        dc.DrawRoundedRectangle(brush, null, new Rect(0, 0, Math.Max(fill, Math.Min(height, width)), height), radius, radius);
    }
}
