using System.Linq;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed record ProValueItem(string Title, string Detail, int Points);

public sealed class ProValueReport
{
    public bool Measured { get; init; }

    public int LockedActions { get; init; }

    public int ScoreNow { get; init; }

    public int ScoreWithPro { get; init; }

    /// <summary>
    /// This never goes negative, even if ScoreWithPro is below ScoreNow.
    /// </summary>
    public int ScoreGain => Math.Max(0, ScoreWithPro - ScoreNow);

    public string Headline
    {
        get
        {
            if (!Measured)
                return Lang.T(
                    "Запустите анализ — и здесь появится расчёт по этому компьютеру, а не общий список возможностей.",
                    "Run a scan and this will show what PRO does on this computer, instead of a list of features.");

            if (LockedActions == 0)
                return Lang.T(
                    "На этом компьютере бесплатной версии хватает: платных действий, которые здесь применимы, не нашлось.",
                    "The free version covers this computer: no paid actions apply here.");

            // This branch is reached when actions are locked but the score is already at its
            // ceiling, so the headline gives the action count without a score promise.
            if (ScoreGain <= 0)
                return Lang.T(
                    $"На этом компьютере PRO применит ещё {LockedActions} действий.",
                    $"On this computer PRO applies {LockedActions} more actions.");

            return Lang.T(
                $"На этом компьютере PRO применит ещё {LockedActions} действий и поднимет EternalScore с {ScoreNow} до {ScoreWithPro}.",
                $"On this computer PRO applies {LockedActions} more actions and raises EternalScore from {ScoreNow} to {ScoreWithPro}.");
        }
    }

    public IReadOnlyList<ProValueItem> Items { get; init; } = Array.Empty<ProValueItem>();
}

/// <summary>
/// Страница Pro раньше показывала общий список возможностей — одинаковый для любого
/// компьютера. Этот сервис превращает её в расчёт по именно этой машине: сколько
/// действий PRO применит, чего из них не умела бесплатная версия, и каким станет
/// локальный EternalScore. Модель остаётся офлайн-правдоподобием, как и сам EternalScore.
/// </summary>
public static class ProValueService
{
    private const int MaxItems = 6;

    public static ProValueReport Build(AppState state, Func<string, bool> isFreeAction)
    {
        BulkObservableCollection<OptimizationItem> plan = state.OptimizationPlan;
        // With an empty plan the report stays unmeasured with zero scores, and Headline then asks
        // the user to run a scan.
        if (plan.Count == 0)
            return new ProValueReport();

        // Only selected, non-destructive items count, so the same subset feeds both the locked
        // count and the denominator in Score.
        List<OptimizationItem> applicable = plan.Where(item => item.IsSelected && !item.IsDestructive).ToList();
        if (applicable.Count == 0)
            return new ProValueReport { Measured = true, ScoreNow = state.EternalScore.Total, ScoreWithPro = state.EternalScore.Total };

        List<OptimizationItem> locked = applicable.Where(item => !isFreeAction(item.Id)).ToList();
        // Items that need elevation are listed first, then items are ordered by title. At most
        // MaxItems are shown, but LockedActions still counts every locked item.
        List<ProValueItem> items = locked
            .OrderByDescending(item => item.RequiresElevation)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxItems)
            .Select(item => new ProValueItem(item.Title, item.Description, 0))
            .ToList();
        (int now, int withPro) = Score(state, applicable.Count, locked.Count);

        return new ProValueReport
        {
            Measured = true,
            LockedActions = locked.Count,
            ScoreNow = now,
            ScoreWithPro = withPro,
            Items = items
        };
    }

    /// <summary>
    /// Чистое правило страницы: PRO не рисует потолку машины, пустому плану или
    /// отсутствующему расчёту. Ему остаются только действия, которые должны изменить
    /// модель состояния; после применения анализ и EternalScore нужно заново измерить.
    /// Значение 20 — округление к +20 пунктам на полный план PRO, а не измеренная
    /// производительность на железе пользователя.
    /// </summary>
    internal static (int now, int withPro) Score(AppState state, int applicable, int locked)
    {
        int now = state.EternalScore.Total;
        // An empty plan or a plan with nothing locked promises no growth, and this also guards the
        // division below against zero.
        if (applicable <= 0 || locked <= 0)
            return (now, now);

        // Gain is the locked share of the applicable actions times 20, rounded. For example, 8 of
        // 12 locked gives round(13.33) = 13, so a score of 60 becomes 73.
        int gain = (int)Math.Round(locked / (double)applicable * 20);
        // A Reachable value of zero or less means no machine ceiling was read, so 100 is used as
        // the cap instead.
        int ceiling = state.EternalScore.Reachable > 0 ? state.EternalScore.Reachable : 100;
        // The clamp keeps the promise from ever falling below the current score or rising above
        // what the machine can reach. For example, 70 plus 20 with a reachable score of 73 gives
        // 73.
        return (now, Math.Clamp(now + gain, now, ceiling));
    }

    /// <summary>Самопроверка чистого правила.</summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var fell = new List<string>();

        // 1. Считанный домом потолок → 73, не 100: обещание не дотягивает до ceiling.
        var state = new AppState { EternalScore = new EternalScoreResult { Total = 60, Reachable = 100 } };
        var (now, withPro) = Score(state, applicable: 12, locked: 8);
        if (now != 60) fell.Add("текущий балл искажён расчётом");
        if (withPro != 73) fell.Add($"балл с PRO посчитан как {withPro} вместо 73");

        // 2. Прибавка не выше потолка машины, даже когда 20 уносит дальше.
        state.EternalScore = new EternalScoreResult { Total = 70, Reachable = 73, CeilingNote = "проба" };
        var (_, clipped) = Score(state, applicable: 12, locked: 12);
        if (clipped != 73) fell.Add("расчёт обещает больше потолка машины");

        // 3. PRO, который уже всё применил, ничего не обещает — балл не растёт.
        state.EternalScore = new EternalScoreResult { Total = 80, Reachable = 100 };
        if (Score(state, 12, 0).withPro != 80) fell.Add("без платных действий обещан рост");

        // 4. Пустой план — нечего измерять, PRO не рисует цифр.
        if (Score(state, 0, 0).withPro != 80) fell.Add("при пустом плане обещан рост");

        // 5. На пустом состоянии экран честно говорит о незнании, а не о цифрах.
        var empty = Build(new AppState(), _ => false);
        if (empty.Measured) fell.Add("расчёт объявлен сделанным на пустом плане");
        if (string.IsNullOrWhiteSpace(empty.Headline)) fell.Add("без расчёта не сказано, что делать");

        return fell;
    }
}
