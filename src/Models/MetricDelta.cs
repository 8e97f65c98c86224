/*
 * Compares a metric before and after a change, where a lower value counts as better, and turns the
 * result into a signed percent label and a colour.
 */
using System;
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record MetricDelta(bool Available, double Before, double After, double PercentChange, bool Improved, string Unit)
{
    public static MetricDelta Lower(double before, double after, bool available, string unit = "")
    {
        // A baseline of zero or below would make the percent divide by zero or flip its sign, so
        // the result is marked unavailable with a change of 0.
        if (!available || before <= 0)
            return new MetricDelta(false, before, after, 0, false, unit);

        // before 100, after 80 gives 20, which is an improvement. before 100, after 110 gives -10,
        // which is stored as 10 and not improved.
        var percent = ((before - after) / before) * 100.0;
        // Improved uses the same 0.5 threshold as Text, so a tiny drop is not shown as a gain.
        return new MetricDelta(true, before, after, Math.Abs(percent), percent > 0.5, unit);
    }

    public string Text
    {
        get
        {
            if (!Available) return "—";
            // Any change under 0.5 percent in either direction is shown as no change.
            if (PercentChange < 0.5) return Lang.T("без изменений", "no change");
            // A minus sign marks an improvement, because the metric went down.
            return Improved ? $"−{PercentChange:0.#}%" : $"+{PercentChange:0.#}%";
        }
    }

    /// <summary>
    /// Uses the same rules as Text: teal for an improvement, amber for a worsening, grey for
    /// unavailable or no change.
    /// </summary>
    public string AccentHex => Available && !(PercentChange < 0.5) && Improved ? "#4FE8C4" : Available && !(PercentChange < 0.5) ? "#FFC861" : "#8B96B4";
}
