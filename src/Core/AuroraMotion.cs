using static System.Math;

namespace AlveRex.Core;

public readonly record struct AuroraDrift(
    double RadiusX,
    double RadiusY,
    double Seconds,
    double BreathSeconds,
    double Breath);

/// <summary>
/// Чистая математика Ауроры без WPF: замкнутый эллипс и дыхание вычисляются и проверяются здесь,
/// а окно только отдаёт готовую точку.
/// </summary>
public static class AuroraMotion
{
    /// <summary>Углы выборки на один полный оборот.</summary>
    public const int Steps = 24;

    /// <summary>Смещение между осями эллипса: четверть оборота, остальное делает неравенство радиусов.</summary>
    private const double QuarterTurn = 0.25;

    /// <summary>
    /// Позиции по одной оси за период. Последний угол повторяет первый, поэтому цикл встаёт в ноль
    /// без скачка даже при зацикленной анимации.
    /// </summary>
    public static double[] Cycle(double radius, double phaseTurns)
    {
        // Steps + 1 samples: index Steps gives angle Tau plus the phase, which equals index 0, so
        // a looped animation closes without a jump.
        var values = new double[Steps + 1];
        for (var index = 0; index <= Steps; index++)
            values[index] = radius * Sin(Tau * (index / (double)Steps + phaseTurns));
        return values;
    }

    /// <summary>Пара осей со сдвигом на четверть оборота. См. значение фазы у <see cref="Drifts" />.</summary>
    public static (double[] X, double[] Y) Orbit(AuroraDrift drift, double phaseTurns)
        => (Cycle(drift.RadiusX, phaseTurns), Cycle(drift.RadiusY, phaseTurns + QuarterTurn));

    /// <summary>Фаза каждого пятна: равные доли полного круга, чтобы один не шёл следом за другим.</summary>
    public static double StartPhase(int index) => index / (double)Drifts.Count;

    /// <summary>Контракт того же цикла, но для <c>Opacity</c>: плавный вдох в долях от базовой прозрачности.</summary>
    public static double[] BreathCycle(double amount)
    {
        var values = new double[Steps + 1];
        for (var index = 0; index <= Steps; index++)
            values[index] = 1.0 + amount * Sin(Tau * index / Steps);
        return values;
    }

    /// <summary>
    /// Численная проверка амбиента: циклы замкнуты, точки лежат на своих эллипсах, радиусы, дыхание и
    /// периоды в разумных пределах, а пятна и дыхание не в резонансе. Возвращает список найденных нарушений.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();
        for (var index = 0; index < Drifts.Count; index++)
        {
            var drift = Drifts[index];
            var (x, y) = Orbit(drift, StartPhase(index));

            if (Abs(x[0] - x[^1]) > 0.001) failures.Add($"горизонталь не замыкается: {x[0]:0.###} → {x[^1]:0.###}");
            if (Abs(y[0] - y[^1]) > 0.001) failures.Add($"вертикаль не замыкается: {y[0]:0.###} → {y[^1]:0.###}");

            // Оси в одной фазе вырождают кривую в ОТРЕЗОК: на пике X вертикаль оказывается у края,
            // а не около нуля, — пятно ездит вдоль одной прямой туда и обратно по тому же следу.
            var peak = Array.IndexOf(x, x.Max());
            if (Abs(y[peak]) > drift.RadiusY * 0.1)
                failures.Add($"оси в одной фазе — движение вырождается в прямую: на пике X вертикаль {y[peak]:0.#}");

            // Эллипс: каждая точка периода обязана лежать на своём эллипсе, то есть сумма квадратов
            // координат, делённых на свои полуоси, равна единице.
            for (var sample = 0; sample < x.Length; sample++)
            {
                // This equals sin² + cos² for the samples, so any value that drifts from 1 means
                // the two axes lost their quarter-turn offset.
                var ellipse = (x[sample] * x[sample]) / (drift.RadiusX * drift.RadiusX)
                              + (y[sample] * y[sample]) / (drift.RadiusY * drift.RadiusY);
                if (Abs(ellipse - 1.0) > 0.001)
                {
                    failures.Add($"точка {sample} вне эллипса: {ellipse:0.###}");
                    break;
                }
            }
            if (x.Max() > drift.RadiusX + 0.001 || y.Max() > drift.RadiusY + 0.001)
                failures.Add("траектория выходит за свои полуоси");
            if (drift.RadiusX is < 60 or > 320 || drift.RadiusY is < 60 or > 320)
                failures.Add($"радиус {drift.RadiusX}x{drift.RadiusY} вне разумного: пятно либо стоит, либо уходит из-под окна");

            var breath = BreathCycle(drift.Breath);
            if (Abs(breath[0] - breath[^1]) > 0.001) failures.Add("дыхание не замыкается");
            if (breath.Max() > 1.0 + drift.Breath + 0.001 || breath.Min() < 1.0 - drift.Breath - 0.001)
                failures.Add("дыхание выходит за свою долю");
            if (drift.Breath is < 0.03 or > 0.2)
                failures.Add($"дыхание {drift.Breath:0.##} — его либо не видно, либо пятно скачет");
            // Breath periods within 5 seconds of the orbit period would pulse in step with the
            // motion. The shown values, 23 against 37, pass.
            if (Abs(drift.BreathSeconds - drift.Seconds) < 5) failures.Add($"дыхание идёт в такт обходу: {drift.BreathSeconds} против {drift.Seconds}");

            if (drift.Seconds is < 15 or > 120 || drift.BreathSeconds is < 15 or > 120)
                failures.Add("период вне разумного: движение либо мельтешит, либо стоит");
        }

        var phases = Enumerable.Range(0, Drifts.Count).Select(StartPhase).ToArray();
        if (phases.Distinct().Count() != phases.Length) failures.Add("два пятна стартуют с одной точки оборота");

        // Seconds are truncated to int before the GCD test, so fractional periods are judged by
        // their whole part only.
        var seconds = Drifts.Select(drift => (int)drift.Seconds).ToArray();
        for (var left = 0; left < seconds.Length; left++)
            for (var right = left + 1; right < seconds.Length; right++)
                if (Gcd(seconds[left], seconds[right]) != 1)
                    failures.Add($"периоды {seconds[left]} и {seconds[right]} соизмеримы — рисунок будет повторяться");

        // Слишком мало точек на оборот делает склейку последнего шага с первым видимой как многоугольник.
        var npoints = Cycle(100d, 0d).Length;
        // Cycle returns Steps + 1 points, so this demands at least 12 segments per turn; 24
        // passes.
        if (npoints < 13)
            failures.Add($"{npoints - 1} точек на оборот — склейка станет видна как многоугольник");
        return failures;
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        // Abs keeps the result positive when an input is negative, since C# % takes the sign of
        // the dividend.
        return Abs(a);
    }

    /// <summary>Радиусы подобраны не равными: у эллипса две полуоси, поэтому так пятно и ходит по кривой.</summary>
    public static IReadOnlyList<AuroraDrift> Drifts { get; } =
    [
        new(RadiusX: 130, RadiusY: 90, Seconds: 37, BreathSeconds: 23, Breath: 0.10),
        new(RadiusX: 170, RadiusY: 110, Seconds: 53, BreathSeconds: 31, Breath: 0.08),
        new(RadiusX: 110, RadiusY: 140, Seconds: 43, BreathSeconds: 29, Breath: 0.12),
    ];
}
