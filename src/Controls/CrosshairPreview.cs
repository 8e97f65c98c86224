/*
 * Draws a crosshair centred in the element from the options given to the constructor, clamping
 * every size to a fixed range before use. The local Draw routine strokes the enabled arms and the
 * ring, then fills the dot. When an outline is set, Draw runs first with the background brush and
 * a wider stroke, so the foreground pass lands on top.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace AlveRex.Controls;

/// <summary>Dynamic WPF drawing for the editor's crosshair preview.</summary>
internal sealed class CrosshairPreview : FrameworkElement
{
    private OverlayOptions _options;

    public CrosshairPreview(OverlayOptions options)
    {
        _options = options;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var foreground = new SolidColorBrush(OverlayOptions.ColorOr(_options.Foreground, Colors.Aquamarine));
        var background = new SolidColorBrush(OverlayOptions.ColorOr(_options.Background, Colors.Black));
        var thickness = Math.Clamp(_options.Thickness, 1, 12);
        var outline = Math.Clamp(_options.Outline, 0, 6);
        var gap = Math.Clamp(_options.Gap, 0, 32);
        var length = Math.Clamp(_options.Length, 0, 48);
        var radius = Math.Clamp(_options.Ring, 0, 44);

        void Draw(Brush brush, double stroke, double dotRadius)
        {
            var pen = new Pen(brush, stroke);
            if (length > 0)
            {
                // Each arm starts gap away from the centre and runs length outward; with centre X
                // 50, gap 4 and length 10, the left arm spans 36 to 46.
                if (_options.Left) dc.DrawLine(pen, new Point(center.X - gap - length, center.Y), new Point(center.X - gap, center.Y));
                if (_options.Right) dc.DrawLine(pen, new Point(center.X + gap, center.Y), new Point(center.X + gap + length, center.Y));
                if (_options.Top) dc.DrawLine(pen, new Point(center.X, center.Y - gap - length), new Point(center.X, center.Y - gap));
                if (_options.Bottom) dc.DrawLine(pen, new Point(center.X, center.Y + gap), new Point(center.X, center.Y + gap + length));
            }
            if (radius > 0) dc.DrawEllipse(null, pen, center, radius, radius);
            if (dotRadius > 0) dc.DrawEllipse(brush, null, center, dotRadius, dotRadius);
        }

        var dot = Math.Clamp(_options.Dot, 0, 20) / 2.0;
        // Opacity is clamped to 5–100 percent, so the preview never becomes fully transparent.
        dc.PushOpacity(Math.Clamp(_options.Opacity, 5, 100) / 100.0);
        dc.PushTransform(new RotateTransform(_options.Rotation, center.X, center.Y));
        // The outline widens the stroke by outline on each side; thickness 2 with outline 1 gives
        // 4. The dot grows only when a dot exists.
        if (outline > 0) Draw(background, thickness + outline * 2, dot > 0 ? dot + outline : 0);
        Draw(foreground, thickness, dot);
        // Pops the rotation, then the opacity, in reverse order of the pushes.
        dc.Pop();
        dc.Pop();
    }
}
