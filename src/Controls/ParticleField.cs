using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace AlveRex.Controls;

/// <summary>
/// Вспышка частиц, когда счёт вырос: искры разлетаются из центра и гаснут за секунду с небольшим.
/// Кадры рисуются только пока вспышка идёт.
/// </summary>
public sealed class ParticleField : FrameworkElement
{
    private const double LifeSeconds = 1.3;
    private readonly List<(double Angle, double Speed, double Size)> _particles = [];
    private readonly Stopwatch _clock = new();
    private bool _rendering;

    public ParticleField() => IsHitTestVisible = false;

    public void PlayBurst()
    {
        if (App.IsSmokeTest) return;
        _particles.Clear();
        for (var i = 0; i < 48; i++)
            _particles.Add((Random.Shared.NextDouble() * Math.Tau, 60 + Random.Shared.NextDouble() * 170, 1.5 + Random.Shared.NextDouble() * 2.5));
        _clock.Restart();
        if (!_rendering)
        {
            _rendering = true;
            CompositionTarget.Rendering += OnFrame;
        }
        // Unloading mid-burst ends it, so the frame hook never outlives the view.
        Unloaded -= OnUnloaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Stop();

    private void OnFrame(object? sender, EventArgs e)
    {
        if (_clock.Elapsed.TotalSeconds >= LifeSeconds) Stop();
        InvalidateVisual();
    }

    private void Stop()
    {
        _particles.Clear();
        _clock.Reset();
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_particles.Count == 0) return;
        var t = _clock.Elapsed.TotalSeconds;
        var fade = Math.Clamp(1 - t / LifeSeconds, 0, 1);
        var accent = TryFindResource("Color.Accent") is Color color ? color : Color.FromRgb(53, 222, 255);
        var brush = new SolidColorBrush(Color.FromArgb((byte)(230 * fade), accent.R, accent.G, accent.B));
        brush.Freeze();
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Ease-out travel: sparks leave fast and slow down as they fade.
        var travel = 1 - Math.Pow(1 - Math.Min(1, t / LifeSeconds), 3);
        foreach (var (angle, speed, size) in _particles)
        {
            var distance = speed * travel;
            dc.DrawEllipse(brush, null, new Point(center.X + Math.Cos(angle) * distance * 1.6, center.Y + Math.Sin(angle) * distance * 0.7), size * fade + 0.5, size * fade + 0.5);
        }
    }
}
