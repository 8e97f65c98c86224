using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace AlveRex.Controls;

/// <summary>
/// Живое ядро в шапке окна: дышащий шар, бегущая по орбите искра и короткий «сбой» раз в несколько
/// секунд, когда полосы ядра рвутся вбок. Всё зависит только от времени, поэтому кадр можно
/// заморозить на любом моменте и получить те же пиксели.
/// </summary>
public sealed class CoreOrb : FrameworkElement
{
    /// <summary>Сбой повторяется раз в GlitchPeriod секунд и длится первые GlitchWindow секунд цикла.</summary>
    private const double GlitchPeriod = 9, GlitchWindow = 0.45;
    private readonly Stopwatch _clock = new();
    private bool _running;
    private (double Time, double Glitch)? _frozen;

    public CoreOrb()
    {
        MinWidth = MinHeight = 24;
        IsHitTestVisible = false;
    }

    /// <summary>Запускает или останавливает анимацию; запуск снимает заморозку.</summary>
    public void SetRunning(bool run)
    {
        if (run) _frozen = null;
        if (run == _running) return;
        _running = run;
        if (run)
        {
            _clock.Start();
            CompositionTarget.Rendering += OnFrame;
        }
        else
        {
            _clock.Stop();
            CompositionTarget.Rendering -= OnFrame;
        }
        InvalidateVisual();
    }

    /// <summary>Останавливает ядро на моменте <paramref name="seconds"/> с часами сбоя <paramref name="glitchClock"/> (0 — без сбоя).</summary>
    public void FreezeAt(int seconds, double glitchClock)
    {
        SetRunning(false);
        _frozen = (seconds, glitchClock);
        InvalidateVisual();
    }

    /// <summary>Из <paramref name="samples"/> равных шагов по окну сбоя — момент, где разрыв сильнее всего.</summary>
    public static double LoudestGlitchClock(int samples)
    {
        samples = Math.Max(1, samples);
        return Enumerable.Range(0, samples).Select(index => GlitchWindow * index / samples).MaxBy(GlitchStrength);
    }

    /// <summary>Сила сбоя 0..1: синусный всплеск в начале цикла с неровным дрожанием внутри.</summary>
    internal static double GlitchStrength(double clock)
    {
        var phase = (clock % GlitchPeriod + GlitchPeriod) % GlitchPeriod;
        if (phase >= GlitchWindow) return 0;
        return Math.Sin(Math.PI * phase / GlitchWindow) * (0.55 + 0.45 * Math.Abs(Math.Sin(phase * 97)));
    }

    private void OnFrame(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 2) return;
        var (time, glitchClock) = _frozen ?? (_clock.Elapsed.TotalSeconds, _clock.Elapsed.TotalSeconds);
        var glitch = GlitchStrength(glitchClock);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = size / 2;
        var accent = TryFindResource("Color.Accent") is Color color ? color : Color.FromRgb(58, 91, 217);
        var breath = 0.92 + 0.08 * Math.Sin(Math.Tau * time / 4.2);

        var glow = new RadialGradientBrush(Color.FromArgb(110, accent.R, accent.G, accent.B), Color.FromArgb(0, accent.R, accent.G, accent.B));
        glow.Freeze();
        dc.DrawEllipse(glow, null, center, radius, radius);

        var core = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.38, 0.34),
            GradientStops = { new(Colors.White, 0), new(accent, 0.55), new(Color.FromRgb((byte)(accent.R / 4), (byte)(accent.G / 4), (byte)(accent.B / 4)), 1) }
        };
        core.Freeze();
        var coreRadius = radius * 0.62 * breath;
        if (glitch <= 0) dc.DrawEllipse(core, null, center, coreRadius, coreRadius);
        else
        {
            // The core is cut into horizontal bands, each pushed sideways by its own share of the
            // glitch, with a magenta ghost behind: it reads as a torn signal, not a wobble.
            var ghost = new SolidColorBrush(Color.FromArgb((byte)(150 * glitch), 255, 60, 200));
            ghost.Freeze();
            dc.DrawEllipse(ghost, null, new Point(center.X - glitch * radius * 0.18, center.Y), coreRadius, coreRadius);
            const int bands = 5;
            for (var band = 0; band < bands; band++)
            {
                var top = center.Y - coreRadius + 2 * coreRadius * band / bands;
                var shift = glitch * radius * 0.3 * Math.Sin(band * 2.7 + glitchClock * 41);
                dc.PushClip(new RectangleGeometry(new Rect(0, top, ActualWidth, 2 * coreRadius / bands + 0.5)));
                dc.PushTransform(new TranslateTransform(shift, 0));
                dc.DrawEllipse(core, null, center, coreRadius, coreRadius);
                dc.Pop();
                dc.Pop();
            }
        }

        var angle = Math.Tau * time / 6;
        var spark = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
        spark.Freeze();
        dc.DrawEllipse(spark, null, new Point(center.X + Math.Cos(angle) * radius * 0.84, center.Y + Math.Sin(angle) * radius * 0.84), radius * 0.07, radius * 0.07);
    }
}
