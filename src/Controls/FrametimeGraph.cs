/*
 * Draws a live frame-time chart in WPF: a faint band of each series' worst frames under a bright
 * line of typical frames. The shared vertical scale comes from ComputeScale, which uses ordinary
 * frames rather than the single maximum. Frames that rise above the scale become markers and a
 * counted note. OnRender runs grid, series, note, time axis and hover tooltip in that order.
 * Changing Series resets the hover position and replays the left-to-right reveal animation through
 * the Reveal property, which clips the series while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AlveRex.Core;
namespace AlveRex.Controls;

/// Небольшой живой график истории кадров: быстрые кадры тихо, хитчи выше линии,
/// рядом остаётся число. Подсказка под мышью показывает кадр и время с начала захвата.
public sealed class FrametimeGraph : FrameworkElement
{
    /// <summary>
    /// Candidate horizontal guides, in ascending fps and so descending milliseconds; DrawGrid
    /// relies on this order to space labels going down the plot.
    /// </summary>
    private static readonly int[] GridFps = [24, 30, 45, 60, 75, 90, 120, 144, 165, 180, 240, 360, 480];
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<FrametimeSeries>), typeof(FrametimeGraph), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSeriesChanged));
    public static readonly DependencyProperty SecondsProperty = DependencyProperty.Register(nameof(Seconds), typeof(double), typeof(FrametimeGraph), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(FrametimeGraph), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LabelBrushProperty = DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(FrametimeGraph), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RevealProperty = DependencyProperty.Register(nameof(Reveal), typeof(double), typeof(FrametimeGraph), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Cursor X in element coordinates; -1 means no hover, and it falls left of the plot, so
    /// DrawHover draws nothing.
    /// </summary>
    private double _hoverX = -1;

    /// <summary>
    /// Public so that SelfCheck can render hover states without a real mouse.
    /// </summary>
    public double HoverX { get => _hoverX; set { _hoverX = value; InvalidateVisual(); } }

    public FrametimeGraph() { ClipToBounds = true; Focusable = false; }

    public IReadOnlyList<FrametimeSeries>? Series { get => (IReadOnlyList<FrametimeSeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public double Seconds { get => (double)GetValue(SecondsProperty); set => SetValue(SecondsProperty, value); }
    public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush? LabelBrush { get => (Brush?)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
    public double Reveal { get => (double)GetValue(RevealProperty); set => SetValue(RevealProperty, value); }

    private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A new series list invalidates the old hover point, because indices may no longer match
        // the data.
        if (d is not FrametimeGraph graph) return;
        graph._hoverX = -1;
        graph.PlayReveal();
    }

    /// График вычерчивается слева направо один раз — чтобы замер «вдруг ожил».
    public void PlayReveal()
    {
        // Removing the animation with null is needed before setting 1, otherwise a held animation
        // value would keep overriding the local value.
        if (App.IsSmokeTest || Series is null || Series.Count == 0)
        {
            BeginAnimation(RevealProperty, null);
            Reveal = 1;
            return;
        }
        // Animates 0 to 1 over 650 ms; HoldEnd keeps the final 1, so the chart stays fully shown
        // after the animation ends.
        BeginAnimation(RevealProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        });
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var x = e.GetPosition(this).X;
        // Moves under 1.5 px are ignored to avoid redrawing the whole chart on every tiny mouse
        // jitter.
        if (Math.Abs(x - _hoverX) < 1.5) return;
        _hoverX = x;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverX = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Потолок графика нельзя брать прямо от максимума: наблюдался фриз на 694 мс,
    /// и он прижал игру к нулю, где остальные кадры умещались в пиксель. Поэтому шкала
    /// строится от рядовых кадров, а редкие хитчи выше потолка помечаются числом — число
    /// не даёт исказить картинку. Это чистый метод без UI, чтобы его можно было проверить отдельно.
    /// </summary>
    internal readonly record struct GraphScale(double CeilingMs, int ClippedPoints, double PeakMs);

    /// <summary>
    /// Per series, keeps finite positive values only and takes the median of typical, the 90th
    /// percentile of typical, the 95th percentile of worst and the largest value. The best of each
    /// across series feeds the ceiling. Example: 200 frames at 10 ms with one 400 ms worst gives
    /// median 10, p90 10, p95 10. That yields max(32, 11.5, min(11, 65), 1) = 32, which rounds to
    /// 40. The peak of 400 exceeds it, so one point is counted as clipped.
    /// </summary>
    internal static GraphScale ComputeScale(IReadOnlyList<FrametimeSeries>? series)
    {
        var typicalBest = 0d;
        var p90Best = 0d;
        var hitchBest = 0d;
        var peak = 0d;
        var any = false;
        foreach (var item in series ?? [])
        {
            var typical = item.Typical.Where(value => double.IsFinite(value) && value > 0).ToList();
            var worst = item.Worst.Where(value => double.IsFinite(value) && value > 0).ToList();
            if (typical.Count == 0 && worst.Count == 0) continue;
            any = true;
            typical.Sort();
            worst.Sort();
            // A series with only worst values still contributes a typical level, from the median
            // of worst.
            typicalBest = Math.Max(typicalBest, typical.Count > 0 ? Percentile(typical, 50) : Percentile(worst, 50));
            var p90 = typical.Count > 0 ? Percentile(typical, 90) : 0;
            p90Best = Math.Max(p90Best, p90);
            hitchBest = Math.Max(hitchBest, worst.Count > 0 ? Percentile(worst, 95) : 0);
            // Peak prefers worst, since the worst frame should never be below typical; both lists
            // are sorted, so the last element is the maximum.
            peak = Math.Max(peak, worst.Count > 0 ? worst[^1] : typical[^1]);
        }
        // With no usable data the scale falls back to NiceCeiling(1) = 1 ms, which keeps later
        // divisions by the ceiling finite.
        if (!any) return new GraphScale(NiceCeiling(1), 0, 0);
        // Hitch room is capped at 6.5 times the typical frame, so a dense hitch band cannot push
        // ordinary frames toward zero. The floor of 1 keeps the ceiling positive.
        var ceiling = NiceCeiling(Math.Max(Math.Max(typicalBest * 3.2, p90Best * 1.15), Math.Max(Math.Min(hitchBest * 1.1, typicalBest * 6.5), 1)));
        if (ceiling >= peak) return new GraphScale(ceiling, 0, peak);
        var clipped = 0;
        // Clipped points are counted over raw worst values of every series; only values strictly
        // above the ceiling count.
        foreach (var item in series ?? [])
            foreach (var value in item.Worst)
                if (double.IsFinite(value) && value > ceiling) clipped++;
        return new GraphScale(ceiling, clipped, peak);
    }

    private static double Percentile(List<double> sortedAscending, double percent)
    {
        if (sortedAscending.Count == 0) return 0;
        // Nearest-rank index by rounding, and Math.Round uses banker's rounding. With 200 values,
        // p95 gives round(189.05) = 189, and p50 on 2 values gives round(0.5) = 0.
        var index = (int)Math.Round(percent / 100.0 * (sortedAscending.Count - 1));
        return sortedAscending[Math.Clamp(index, 0, sortedAscending.Count - 1)];
    }

    /// Круглый потолок: кратные 1, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 8 на разряде.
    internal static double NiceCeiling(double value)
    {
        // Zero, negative, NaN or infinite input returns 1, so callers always get a positive finite
        // ceiling.
        if (!double.IsFinite(value) || value <= 0) return 1;
        // Splits the value into a power of ten and a mantissa from 1 to under 10. For example, 11
        // becomes magnitude 10 and mantissa 1.1, which rounds up to step 1.2, giving 12.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        var normalized = value / magnitude;
        foreach (var step in new[] { 1d, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 8 })
            if (normalized <= step + 0.0001) return step * magnitude;
        // Mantissas above 8 round up to the next power of ten.
        return 10 * magnitude;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 5 px in either direction the margins leave no plot, so nothing is drawn.
        if (width <= 4 || height <= 4) return;
        // Filling the whole area with a transparent brush makes every pixel hit-testable, so mouse
        // move and leave events arrive over empty chart space too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        // Series with fewer than two typical points are skipped; this also guarantees
        // BuildPolyline and BuildArea get a first point.
        var active = (Series ?? []).Where(item => item.Typical.Count >= 2).ToList();
        var scale = ComputeScale(active);
        // Top margin holds the ceiling caption, clipped note and overflow markers; bottom holds
        // the time axis; right holds the fps labels.
        const double top = 22, bottom = 18, right = 44;
        var plot = new Rect(0, top, Math.Max(1, width - right), Math.Max(1, height - top - bottom));
        DrawGrid(dc, plot, scale.CeilingMs);
        if (active.Count == 0) return;
        var reveal = Math.Clamp(Reveal, 0, 1);
        // During the reveal only the series are clipped to a growing width; the grid, note, axis
        // and hover stay fully visible.
        if (reveal < 1) dc.PushClip(new RectangleGeometry(new Rect(0, 0, width * reveal, height)));
        foreach (var item in active) DrawSeries(dc, plot, item, scale);
        if (reveal < 1) dc.Pop();
        DrawClippedNote(dc, plot, scale);
        DrawTimeAxis(dc, plot);
        DrawHover(dc, plot, active, scale);
    }

    private void DrawGrid(DrawingContext dc, Rect plot, double ceiling)
    {
        // Without a grid brush the ceiling caption is skipped too.
        if (GridBrush is not { } gridBrush) return;
        var pen = MakePen(gridBrush, 1, 0.55);
        var label = LabelBrush;
        var drawn = double.NegativeInfinity;
        foreach (var fps in GridFps)
        {
            var ms = 1000d / fps;
            // Guides above 97% of the ceiling are dropped so none sits on the top edge.
            if (ms > ceiling * 0.97) continue;
            // Rounding then adding 0.5 centres a 1 px line on a device pixel for a sharp stroke.
            var y = Math.Round(plot.Bottom - ms / ceiling * plot.Height) + 0.5;
            if (y < plot.Top + 6 || y > plot.Bottom - 9) continue;
            // y grows as fps rises, so comparing with the last drawn y keeps labels at least 16 px
            // apart.
            if (y - drawn < 16) continue;
            drawn = y;
            dc.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y));
            var text = Text($"{fps} fps", 9.5, label, 0.75);
            dc.DrawText(text, new Point(plot.Right + 6, y - text.Height / 2));
        }
        var caption = Text($"{ceiling:0.#} мс", 9.5, label, 0.55);
        dc.DrawText(caption, new Point(plot.Left + 2, plot.Top - caption.Height - 2));
    }

    private void DrawSeries(DrawingContext dc, Rect plot, FrametimeSeries item, GraphScale scale)
    {
        // Values beyond the ceiling are clamped to the plot top; their overflow is shown by
        // markers below.
        double ToY(double ms) => plot.Bottom - Math.Clamp(ms, 0, scale.CeilingMs) / scale.CeilingMs * plot.Height;
        var count = item.Typical.Count;
        var step = count > 1 ? plot.Width / (count - 1) : plot.Width;
        var accent = item.Accent;
        var accentBrush = new SolidColorBrush(accent);
        if (accentBrush.CanFreeze) accentBrush.Freeze();
        var worstPoints = new Point[count];
        for (var i = 0; i < count; i++)
        {
            // When Worst is shorter than Typical, the typical value stands in for the worst one at
            // that index.
            var worst = i < item.Worst.Count ? item.Worst[i] : item.Typical[i];
            worstPoints[i] = new Point(plot.Left + i * step, ToY(worst));
        }
        // Vertical gradient from alpha 74 at the top to 8 at the bottom, in the series' own
        // colour.
        var area = new LinearGradientBrush(Color.FromArgb(74, accent.R, accent.G, accent.B), Color.FromArgb(8, accent.R, accent.G, accent.B), new Point(0, 0), new Point(0, 1));
        area.Freeze();
        dc.DrawGeometry(area, null, BuildArea(worstPoints, plot.Bottom));
        dc.DrawGeometry(null, MakePen(accentBrush, 1, 0.45), BuildPolyline(worstPoints));
        // The dashed threshold is drawn only when positive and below the ceiling, so it always
        // falls inside the plot.
        if (item.SpikeThresholdMs > 0 && item.SpikeThresholdMs < scale.CeilingMs)
        {
            var y = Math.Round(ToY(item.SpikeThresholdMs)) + 0.5;
            var spikePen = new Pen(SolidFrom(accentBrush, 0.30), 1) { DashStyle = new DashStyle([4, 4], 0) };
            if (spikePen.CanFreeze) spikePen.Freeze();
            dc.DrawLine(spikePen, new Point(plot.Left, y), new Point(plot.Right, y));
        }
        var typicalPoints = new Point[count];
        for (var i = 0; i < count; i++) typicalPoints[i] = new Point(plot.Left + i * step, ToY(item.Typical[i]));
        var line = BuildPolyline(typicalPoints);
        // The same line is stroked twice: a wide faint halo first, then a thin opaque line on top.
        dc.DrawGeometry(null, MakePen(accentBrush, 5.5, 0.13), line);
        dc.DrawGeometry(null, MakePen(accentBrush, 1.7, 1), line);
        for (var i = 0; i < count && i < item.Worst.Count; i++)
        {
            // Each worst value above the ceiling gets a short tick and dot in the top margin at
            // its x position.
            if (item.Worst[i] <= scale.CeilingMs) continue;
            var x = plot.Left + i * step;
            dc.DrawLine(MakePen(accentBrush, 1.6, 0.9), new Point(x, plot.Top - 7), new Point(x, plot.Top));
            dc.DrawEllipse(SolidFrom(accentBrush, 0.95), null, new Point(x, plot.Top - 8), 2.4, 2.4);
        }
    }

    /// <summary>
    /// Честность о выбросах: число всё равно в таблице, но если фриз ушёл выше шкалы и
    /// теперь висит в колонке «худший» только как цифра, график об этом молчал — то есть
    /// врал молча.
    /// </summary>
    private void DrawClippedNote(DrawingContext dc, Rect plot, GraphScale scale)
    {
        // Nothing is shown when every value fits under the ceiling.
        if (scale.ClippedPoints <= 0) return;
        var text = Text(Lang.T($"выше шкалы: {scale.ClippedPoints} · до {scale.PeakMs:0} мс", $"above the scale: {scale.ClippedPoints} · up to {scale.PeakMs:0} ms"), 9.5, LabelBrush, 0.85);
        // Right-aligned above the plot; Math.Max keeps it from starting left of the plot when the
        // text is wider.
        dc.DrawText(text, new Point(Math.Max(plot.Left, plot.Right - text.Width), plot.Top - text.Height - 2));
    }

    private void DrawTimeAxis(DrawingContext dc, Rect plot)
    {
        // The time axis appears only when a positive capture length is set.
        if (Seconds <= 0) return;
        var left = Text("0 с", 9.5, LabelBrush, 0.5);
        var right = Text($"{Seconds:0} с", 9.5, LabelBrush, 0.5);
        dc.DrawText(left, new Point(plot.Left, plot.Bottom + 3));
        dc.DrawText(right, new Point(plot.Right - right.Width, plot.Bottom + 3));
    }

    private void DrawHover(DrawingContext dc, Rect plot, List<FrametimeSeries> series, GraphScale scale)
    {
        if (_hoverX < plot.Left || _hoverX > plot.Right || series.Count == 0) return;
        // The cursor becomes a 0 to 1 fraction of plot width and not an index, so series of
        // different lengths line up by position.
        var fraction = plot.Width > 0 ? Math.Clamp((_hoverX - plot.Left) / plot.Width, 0d, 1d) : 0d;
        var x = Math.Round(plot.Left + fraction * plot.Width) + 0.5;
        var cursor = GridBrush ?? LabelBrush;
        dc.DrawLine(MakePen(cursor!, 1, 0.85), new Point(x, plot.Top), new Point(x, plot.Bottom));
        var lines = new List<(FormattedText Text, Color Color)>();
        if (Seconds > 0) lines.Add((Text($"{Seconds * fraction:0.0} с", 10, LabelBrush, 0.75), Colors.Transparent));
        foreach (var item in series)
        {
            // Example: fraction 0.5 on 200 points gives round(99.5) = 100 by banker's rounding.
            var index = Math.Clamp((int)Math.Round(fraction * (item.Typical.Count - 1)), 0, item.Typical.Count - 1);
            var typical = item.Typical[index];
            var worst = index < item.Worst.Count ? item.Worst[index] : typical;
            var fps = typical > 0 ? 1000d / typical : 0;
            var brush = new SolidColorBrush(item.Accent);
            brush.Freeze();
            // The worst value is added only when it exceeds typical by more than 25%, for example
            // typical 10 and worst 13.
            var tail = worst > typical * 1.25 ? Lang.T($"{item.Title}: {typical:0.0} мс · {fps:0} fps · худший {worst:0.0}", $"{item.Title}: {typical:0.0} ms · {fps:0} fps · worst {worst:0.0}") : Lang.T($"{item.Title}: {typical:0.0} мс · {fps:0} fps", $"{item.Title}: {typical:0.0} ms · {fps:0} fps");
            lines.Add((Text(tail, 10, brush, 1), item.Accent));
            var point = new Point(x, plot.Bottom - Math.Clamp(typical, 0, scale.CeilingMs) / scale.CeilingMs * plot.Height);
            dc.DrawEllipse(SolidFrom(brush, 0.25), null, point, 6.5, 6.5);
            dc.DrawEllipse(brush, null, point, 2.6, 2.6);
        }
        var boxWidth = lines.Max(entry => entry.Text.Width) + 20;
        var boxHeight = lines.Sum(entry => entry.Text.Height) + 14;
        // The tooltip flips to the left of the cursor when it would overflow the plot's right
        // edge, then is clamped inside the plot.
        var boxLeft = x + 12 + boxWidth > plot.Right ? x - 12 - boxWidth : x + 12;
        boxLeft = Math.Clamp(boxLeft, plot.Left, Math.Max(plot.Left, plot.Right - boxWidth));
        var box = new Rect(boxLeft, plot.Top + 4, boxWidth, boxHeight);
        var backdrop = new SolidColorBrush(Color.FromArgb(232, 20, 14, 44));
        backdrop.Freeze();
        dc.DrawRoundedRectangle(backdrop, MakePen(cursor!, 1, 0.8), box, 8, 8);
        var lineY = box.Top + 7;
        foreach (var entry in lines)
        {
            dc.DrawText(entry.Text, new Point(box.Left + 10, lineY));
            lineY += entry.Text.Height;
        }
    }

    private FormattedText Text(string value, double size, Brush? brush, double opacity)
    {
        // Uses the inherited text font family when present; the DPI scale keeps text sharp on
        // high-DPI displays.
        var family = TextElement.GetFontFamily(this) ?? new FontFamily("Segoe UI");
        // Opacity below 1 is applied to a frozen clone, so the caller's brush stays unchanged.
        var paint = opacity >= 1 ? brush! : SolidFrom(brush!, opacity);
        return new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), size, paint, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private static StreamGeometry BuildPolyline(Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Open, unfilled figure; it needs at least one point.
            context.BeginFigure(points[0], false, false);
            for (var i = 1; i < points.Length; i++) context.LineTo(points[i], true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static StreamGeometry BuildArea(Point[] points, double bottom)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Starts on the baseline under the first point and is closed back to it. The edges are
            // not stroked, so only the fill is drawn and the outline comes from the separate
            // polyline.
            context.BeginFigure(new Point(points[0].X, bottom), true, true);
            context.LineTo(points[0], false, false);
            for (var i = 1; i < points.Length; i++) context.LineTo(points[i], false, false);
            context.LineTo(new Point(points[^1].X, bottom), false, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush SolidFrom(Brush source, double opacity)
    {
        // CloneCurrentValue gives a modifiable copy, so shared or frozen brushes such as system
        // brushes are never modified.
        var brush = source.CloneCurrentValue();
        brush.Opacity = opacity;
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    private static Pen MakePen(Brush brush, double thickness, double opacity = 1)
    {
        // A fully opaque frozen brush is reused as is; anything else goes through SolidFrom.
        var pen = new Pen(opacity >= 1 && brush.IsFrozen ? brush : SolidFrom(brush, opacity), thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (pen.CanFreeze) pen.Freeze();
        return pen;
    }

    /// Смок: проверяет сам расчёт шкалы и пробует нарисовать график на чистых данных,
    /// без живого замера.
    public static IReadOnlyList<string> SelfCheck()
    {
        static FrametimeSeries Make(IEnumerable<double> typical, IEnumerable<double> worst) =>
            new("test", [.. typical], [.. worst], 20, Colors.White);
        var issues = new List<string>();

        // Один фриз на 400 мс при кадрах 10 мс не должен поднять потолок до фриза.
        var steady = Enumerable.Repeat(10d, 200).ToArray();
        var spiked = steady.ToArray();
        spiked[100] = 400;
        // Traced in ComputeScale: ceiling 40, one clipped point, peak 400.
        var scale = ComputeScale([Make(steady, spiked)]);
        if (scale.CeilingMs > 60) issues.Add($"один выброс поднял потолок до {scale.CeilingMs:0} мс — игра прижата к нулю");
        if (scale.ClippedPoints != 1) issues.Add($"выбросов за шкалой посчитано {scale.ClippedPoints} вместо 1");
        if (Math.Abs(scale.PeakMs - 400) > 0.01) issues.Add($"пик потерян: {scale.PeakMs:0.#} вместо 400");

        // Полоса хитчей: каждый 16-й кадр по 46 мс при обычных 9.6 мс и короткий фриз 260 мс посередине.
        // Рядовые хитчи должны остаться под шкалой, за шкалу уходит только фриз.
        var bandTypical = new double[240];
        var bandWorst = new double[240];
        // Fifteen frames land on multiples of 16 at 46 ms and six at 260 ms, and none overlap. The
        // median is 9.6 and p95 is 46. The ceiling is min(50.6, 62.4) = 50.6, which rounds to 60,
        // so only the six 260 ms frames are clipped.
        for (var i = 0; i < 240; i++)
        {
            var value = i % 16 == 0 ? 46 : 9.6;
            if (i >= 120 && i <= 125) value = 260;
            bandTypical[i] = value;
            bandWorst[i] = value;
        }
        var band = ComputeScale([Make(bandTypical, bandWorst)]);
        if (band.CeilingMs > 67.2)
            issues.Add($"полоса хитчей подняла потолок до {band.CeilingMs:0} мс при обычном кадре 9.6 мс");
        if (band.CeilingMs < 46)
            issues.Add($"потолок {band.CeilingMs:0} мс режет рядовые хитчи 46 мс");
        if (band.ClippedPoints < 1 || band.ClippedPoints > 12)
            issues.Add($"за шкалой оказалось {band.ClippedPoints} точек — ожидался только фриз");

        // Ровный ряд: потолок не ниже кадра, ничего за шкалой.
        var still = Enumerable.Repeat(50d, 200).ToArray();
        // The median of 50 gives 160, which rounds to 200; the peak of 50 fits, so nothing is
        // clipped.
        var flat = ComputeScale([Make(still, still)]);
        if (flat.CeilingMs < 50) issues.Add($"потолок {flat.CeilingMs:0} мс ниже обычного кадра 50 мс");
        if (flat.ClippedPoints != 0) issues.Add("ровный ряд объявлен выбросом за шкалой");

        // Круглый потолок не должен ехать дальше значения.
        var smooth = Enumerable.Repeat(33.3, 200).ToArray();
        // 33.3 times 3.2 is about 106.6, which rounds up to 120, under the limit of 4.2 times the
        // frame.
        var rounded = ComputeScale([Make(smooth, smooth)]);
        if (rounded.CeilingMs > 139.86) issues.Add($"округление подняло потолок до {rounded.CeilingMs:0} мс при кадре 33 мс");

        // Две линии на общей шкале: вторая, медленная линия должна помещаться.
        var both = ComputeScale([Make(steady, steady), Make(still, still)]);
        if (both.CeilingMs < 50) issues.Add($"на общей шкале {both.CeilingMs:0} мс не помещается вторая линия");

        // Пустой и нечисловой вход не должен ронять расчёт делением на ноль или NaN.
        var empty = ComputeScale(null);
        if (!double.IsFinite(empty.CeilingMs) || empty.CeilingMs <= 0) issues.Add("пустой вход дал нечисловой потолок");
        if (!double.IsFinite(NiceCeiling(0)) || NiceCeiling(0) <= 0) issues.Add("нулевое значение дало нечисловой потолок");
        if (NiceCeiling(11) < 11) issues.Add("округление потолка ушло вниз от значения");
        if (NiceCeiling(11) > 20) issues.Add($"округление потолка задрало 11 до {NiceCeiling(11)}");

        // Полная отрисовка на чистых данных с наведением и без него: смок не должен случайно
        // уронить приложение из-за рисования, потому что за ним больше никто не смотрит.
        try
        {
            // Measure and Arrange give the graph a real size outside any window, so OnRender runs
            // during Render.
            var graph = new FrametimeGraph { Width = 820, Height = 220, GridBrush = Brushes.SlateGray, LabelBrush = Brushes.Gainsboro, Seconds = 30, Series = [Make(steady, spiked), Make(still, still)] };
            graph.Measure(new Size(820, 220));
            graph.Arrange(new Rect(0, 0, 820, 220));
            // Covers no hover (-1), the left edge, the middle and 812, which is past the plot's
            // right edge at 820 - 44 = 776.
            foreach (var hoverX in new double[] { -1, 4, 410, 812 })
            {
                graph.HoverX = hoverX;
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(820, 220, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(graph);
            }
        }
        catch (Exception ex)
        {
            issues.Add("отрисовка графика: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Построение фигур на двух и на многих точках не должно бросать исключение.
        try
        {
            // Two points is the smallest input OnRender passes to these builders.
            _ = BuildPolyline([new Point(0, 0), new Point(1, 1)]);
            _ = BuildArea([new Point(0, 0), new Point(1, 1)], 10);
            _ = BuildArea(Enumerable.Range(0, 240).Select(index => new Point(index, 50)).ToArray(), 100);
        }
        catch (Exception ex)
        {
            issues.Add("построение фигуры: " + ex.GetType().Name);
        }
        return issues;
    }
}
