using System.Globalization;
using System.Windows;
using System.Windows.Media;
using AlveRex.Core;

namespace AlveRex.Controls;

/// <summary>
/// Живой график скорости теста интернета: последние Capacity замеров (бит/с) слева направо,
/// шкала от нуля до пика, рядом подпись пика в Мбит/с.
/// </summary>
public sealed class LatencyGraph : FrameworkElement
{
    private readonly Queue<double> _samples = new();
    private int _capacity = 400;

    public LatencyGraph()
    {
        Height = 120;
        ClipToBounds = true;
        IsHitTestVisible = false;
    }

    /// <summary>Сколько последних замеров держит график; лишние старые отбрасываются.</summary>
    public int Capacity
    {
        get => _capacity;
        set
        {
            _capacity = Math.Max(2, value);
            while (_samples.Count > _capacity) _samples.Dequeue();
            InvalidateVisual();
        }
    }

    public void Add(double bitsPerSecond)
    {
        // A NaN or negative reading is not a speed; it is dropped rather than drawn as a dive.
        if (!double.IsFinite(bitsPerSecond) || bitsPerSecond < 0) return;
        _samples.Enqueue(bitsPerSecond);
        while (_samples.Count > _capacity) _samples.Dequeue();
        InvalidateVisual();
    }

    public void Clear()
    {
        _samples.Clear();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var (width, height) = (ActualWidth, ActualHeight);
        if (width <= 4 || height <= 4) return;
        var accent = TryFindResource("Color.Accent") is Color color ? color : Color.FromRgb(53, 222, 255);
        var line = new SolidColorBrush(accent);
        line.Freeze();
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B)), 1);
        grid.Freeze();
        const double top = 16;
        for (var step = 0; step <= 2; step++)
        {
            var y = Math.Round(top + (height - top) * step / 2) - 0.5;
            dc.DrawLine(grid, new Point(0, y), new Point(width, y));
        }
        if (_samples.Count < 2) return;
        var peak = _samples.Max();
        var ceiling = Math.Max(peak * 1.1, 1);
        // Points fill the width by capacity, so a fresh test grows from the left instead of
        // stretching its first few samples over the whole graph.
        var stepX = width / (_capacity - 1);
        var geometry = new StreamGeometry();
        var area = new StreamGeometry();
        using (var stroke = geometry.Open())
        using (var fill = area.Open())
        {
            var index = 0;
            var last = 0d;
            foreach (var value in _samples)
            {
                var point = new Point(index * stepX, height - value / ceiling * (height - top));
                if (index == 0)
                {
                    stroke.BeginFigure(point, false, false);
                    fill.BeginFigure(new Point(0, height), true, true);
                }
                else stroke.LineTo(point, true, true);
                fill.LineTo(point, false, false);
                last = point.X;
                index++;
            }
            fill.LineTo(new Point(last, height), false, false);
        }
        geometry.Freeze();
        area.Freeze();
        var shade = new LinearGradientBrush(Color.FromArgb(90, accent.R, accent.G, accent.B), Color.FromArgb(6, accent.R, accent.G, accent.B), 90);
        shade.Freeze();
        dc.DrawGeometry(shade, null, area);
        dc.DrawGeometry(null, new Pen(line, 1.8) { LineJoin = PenLineJoin.Round }, geometry);
        var label = new FormattedText(Lang.T($"пик {peak / 1_000_000:0.#} Мбит/с", $"peak {peak / 1_000_000:0.#} Mbps"), CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, line, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(label, new Point(Math.Max(0, width - label.Width - 2), 0));
    }
}
