using System.Collections.Generic;
using System.Windows.Media;

namespace AlveRex.Controls;

/// <summary>One labelled series drawn inside the frame-time graph.</summary>
public sealed record FrametimeSeries(
    string Title,
    IReadOnlyList<double> Typical,
    IReadOnlyList<double> Worst,
    double SpikeThresholdMs,
    Color Accent);
