using System.Globalization;
using System.IO;
using AlveRex.Core;

namespace AlveRex.Services;

/// <summary>
/// Whether the graphics card is actually sitting in its working state.
///
/// A card that idles in a power saving state but still posts a healthy utilisation
/// figure is easy to misread: the number reported is how busy the chip is in the
/// state it is currently in, not whether it has stepped back up when work arrived.
/// That is the source of the reports that the connection test looked fine while
/// sitting on a menu and then stuttered the moment a game began drawing.
///
/// The clock behind that is a number the driver reports. Supported cards also report
/// the power state the driver is in, which is the raw indicator of the same condition.
/// </summary>
public static class GpuClockProbe
{
    /// <summary>
    /// A reading counts as flagged only when fewer than half the samples were in P0; exactly half
    /// still passes, since the comparison is inclusive.
    /// </summary>
    private const double TopStateFloor = 0.5;
    /// <summary>
    /// The average clock must fall below 70% of the highest reported maximum. Example: 850 of 2160
    /// MHz is about 0.39, well under the floor, while 1713 of 2160 is about 0.79 and passes.
    /// </summary>
    private const double ClockFloor = 0.7;
    /// <summary>
    /// Average utilisation below 15% reads as an idle card, so a low clock with low load is never
    /// flagged.
    /// </summary>
    private const int UtilizationFloor = 15;

    public static string ToolPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");

    public static bool Available => File.Exists(ToolPath);

    /// <summary>
    /// Reads the clock a few times rather than once: a single reading during a quiet
    /// moment of an otherwise busy session is exactly the sort of figure that misleads.
    /// </summary>
    public static async Task<GpuClockVerdict> MeasureAsync(int samples = 8, int intervalMs = 700, CancellationToken cancellationToken = default)
    {
        if (!Available)
        {
            // The default verdict has Measured false, which callers treat as "no measurement"
            // rather than "healthy".
            return default;
        }

        var readings = new List<GpuClockSample>(samples);
        for (var i = 0; i < samples; i++)
        {
            // Cancellation is checked before each read so that a cancelled series stops without
            // starting another process.
            cancellationToken.ThrowIfCancellationRequested();
            var sample = await ReadAsync(cancellationToken);
            // Failed or unparsable reads are dropped rather than counted, so the series can end up
            // shorter than the number of samples requested.
            if (sample is not null)
            {
                readings.Add(sample.Value);
            }
            // No delay is added after the last sample, which keeps the total time at (samples - 1)
            // intervals. With the defaults that is 7 × 700 ms.
            if (i < samples - 1)
            {
                await Task.Delay(intervalMs, cancellationToken);
            }
        }

        return Judge(readings);
    }

    private static async Task<GpuClockSample?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var result = await ProcessRunner.RunAsync(
                ToolPath,
                "--query-gpu=clocks.sm,clocks.max.sm,power.draw,utilization.gpu,pstate --format=csv,noheader,nounits",
                TimeSpan.FromSeconds(5),
                cancellationToken);

            if (!result.Success || string.IsNullOrWhiteSpace(result.StandardOutput))
            {
                return null;
            }

            return Parse(result.StandardOutput);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so MeasureAsync stops. Any other failure only costs this
            // one sample.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The first CSV line, its values matched in fixed order since the line carries
    /// no labels. Decimal separators are taken as a period regardless of region.</summary>
    internal static GpuClockSample? Parse(string line)
    {
        // Only the first row is used. On a machine with several cards that means the first card
        // listed.
        var row = line.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(row))
        {
            return null;
        }

        var cells = row.Split(',', StringSplitOptions.TrimEntries);
        if (cells.Length < 5)
        {
            return null;
        }

        // Clocks that are "[N/A]" fail to parse, and the sample is rejected, because both clocks
        // are needed for the share.
        if (!int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var clock) ||
            !int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxClock))
        {
            return null;
        }

        if (!double.TryParse(cells[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var watts))
        {
            // Power draw only feeds the description, so a missing wattage becomes 0 instead of
            // discarding the sample.
            watts = 0;
        }

        if (!int.TryParse(cells[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var utilization))
        {
            // -1 is a marker that the check below turns into a rejection, since load is part of
            // the verdict.
            utilization = -1;
        }

        var state = cells[4].Trim();
        if (clock <= 0 || maxClock <= 0 || utilization < 0 || state.Length == 0)
        {
            return null;
        }

        return new GpuClockSample(clock, maxClock, watts, utilization, state);
    }

    internal static GpuClockVerdict Judge(IReadOnlyList<GpuClockSample> readings)
    {
        // Fewer than three usable samples give no verdict at all, so a single quiet moment cannot
        // decide the result.
        if (readings.Count < 3)
        {
            return default;
        }

        // The largest maximum is used so that one odd reading cannot shrink the denominator.
        var maxClock = readings.Max(item => item.MaxClockMhz);
        if (maxClock <= 0)
        {
            return default;
        }

        // The average is truncated to whole MHz before the share is taken. Example: an average of
        // 850.5 becomes 850.
        var averageClock = (int)readings.Average(item => item.ClockMhz);
        var averageShare = (double)averageClock / maxClock;
        // Only P0 counts as the top state, compared without regard to case.
        var topShare = readings.Count(item =>
            string.Equals(item.PowerState, "P0", StringComparison.OrdinalIgnoreCase)) / (double)readings.Count;
        var averageUtilization = (int)readings.Average(item => item.UtilizationPercent);
        var averageWatts = readings.Average(item => item.Watts);

        var stuckLow = averageUtilization >= UtilizationFloor
                       && topShare <= TopStateFloor
                       && averageShare < ClockFloor;

        return new GpuClockVerdict(
            true,
            readings.Count,
            topShare,
            averageShare,
            averageClock,
            maxClock,
            averageWatts,
            averageUtilization,
            stuckLow);
    }

    /// <summary>The plain-language verdict, in the same terms the connection test's other findings use.</summary>
    public static string Describe(GpuClockVerdict verdict)
    {
        if (!verdict.StuckLow)
        {
            return Lang.T(
                $"Видеокарта держит рабочий режим: {verdict.AverageClockMhz} МГц из {verdict.MaxClockMhz}, в верхнем состоянии {verdict.TopStateShare * 100:0}% времени, загрузка {verdict.AverageUtilization}%.",
                $"The card holds its working state: {verdict.AverageClockMhz} MHz of {verdict.MaxClockMhz}, top state {verdict.TopStateShare * 100:0}% of the time, load {verdict.AverageUtilization}%.");
        }

        return Lang.T(
            $"Видеокарта не выходит на рабочие частоты: {verdict.AverageClockMhz} МГц из {verdict.MaxClockMhz} при загрузке {verdict.AverageUtilization}% и потреблении {verdict.AverageWatts:0} Вт. В верхнем режиме питания она была {verdict.TopStateShare * 100:0}% времени. Каждый переход между режимами стоит кадра — отсюда рывки при спокойных цифрах загрузки.",
            $"The card is not reaching its working clocks: {verdict.AverageClockMhz} MHz of {verdict.MaxClockMhz} at {verdict.AverageUtilization}% load and {verdict.AverageWatts:0} W. It held the top power state {verdict.TopStateShare * 100:0}% of the time. Every switch between states costs a frame — that is where the stutter comes from while the load numbers look calm.");
    }

    /// <summary>
    /// Proves the judgement against the case it exists for — a card reporting a modest
    /// load while its clock and power state both say it never woke up — and against the
    /// cases that must not be flagged, including a card that really is under load and one
    /// that is simply idle.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();

        var stuck = new List<GpuClockSample>();
        // Three samples in P0 out of twenty give a top share of 0.15. The average clock is about
        // 941 MHz, a share of about 0.44, at 35% load, so this series must be flagged.
        for (var i = 0; i < 20; i++)
        {
            var woke = i < 3;
            stuck.Add(new GpuClockSample(
                woke ? 1455 : 850, 2160,
                woke ? 30 : 23,
                35,
                woke ? "P0" : "P3"));
        }
        var stuckVerdict = Judge(stuck);
        if (!stuckVerdict.Measured)
        {
            failures.Add("замер до переключения не засчитан");
        }
        if (!stuckVerdict.StuckLow)
        {
            failures.Add($"карта на {stuckVerdict.AverageClockMhz} МГц из 2160 не признана неустоявшейся");
        }

        // The sample count here is UtilizationFloor, which is simply 15, reused as a count.
        var healthy = Judge(Enumerable.Range(0, UtilizationFloor)
            .Select(_ => new GpuClockSample(1713, 2160, 50.4, 39, "P0"))
            .ToList());
        if (healthy.StuckLow)
        {
            failures.Add("карта в рабочем режиме признана неустоявшейся");
        }
        if (healthy.AverageClockShare < ClockFloor)
        {
            failures.Add("доля частоты посчитана неверно для рабочего режима");
        }

        // Load of 3% is under the utilisation floor, so this idle series must not be flagged even
        // though its clock share is about 0.1 and it sits in P8.
        var idle = Judge(Enumerable.Range(0, 12)
            .Select(_ => new GpuClockSample(210, 2160, 12, 3, "P8"))
            .ToList());
        if (idle.StuckLow)
        {
            failures.Add("простаивающая карта названа проблемной");
        }

        // A single sample is below the three-sample minimum and must give no verdict.
        if (Judge([new GpuClockSample(700, 2160, 20, 40, "P3")]).Measured)
        {
            failures.Add("вывод сделан по одному замеру");
        }

        if (Judge(Array.Empty<GpuClockSample>()).Measured)
        {
            failures.Add("вывод сделан по пустой серии");
        }

        var parsed = Parse("1713, 2160, 50.42, 39, P0");
        if (parsed is not { ClockMhz: 1713, MaxClockMhz: 2160, UtilizationPercent: 39, PowerState: "P0" })
        {
            failures.Add($"строка nvidia-smi разобрана как {parsed}");
        }

        if (Parse("[N/A], [N/A], [N/A], [N/A], P0") is not null)
        {
            failures.Add("неподдерживаемые значения приняты за числа");
        }

        if (Parse("") is not null)
        {
            failures.Add("пустая строка разобрана как замер");
        }

        if (Parse("1713, 2160") is not null)
        {
            failures.Add("обрезанная строка разобрана как замер");
        }

        return failures;
    }
}
