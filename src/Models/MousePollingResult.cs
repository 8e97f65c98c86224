/*
 * Holds one polling measurement and derives the nearest standard rate, the mean wait and a display
 * text, giving zero or a dash when nothing was measured.
 */
using System;

namespace AlveRex.Models;

/// <summary>
/// Outcome of a mouse polling rate measurement.
/// </summary>
public sealed record MousePollingResult(int Samples, double MedianIntervalMs, int Hz, bool Measured)
{
    public int NearestStandardHz
    {
        get
        {
            if (!Measured || Hz <= 0)
                return 0;
            int[] standardRates = { 125, 250, 500, 1000, 2000, 4000, 8000 };
            var nearest = standardRates[0];
            foreach (var rate in standardRates)
            {
                // The strict less-than keeps the lower rate on a tie, so 950 Hz maps to 1000 and
                // 375 Hz maps to 250.
                if (Math.Abs(rate - Hz) < Math.Abs(nearest - Hz))
                    nearest = rate;
            }
            return nearest;
        }
    }

    /// <summary>
    /// Half the median interval, so a 1 ms interval gives 0.5 ms.
    /// </summary>
    public double AverageWaitMs => Measured ? MedianIntervalMs / 2d : 0d;

    public string Text => Measured ? $"{Hz} Гц" : "—";

    public static MousePollingResult NotMeasured { get; } = new(0, 0d, 0, false);
}
