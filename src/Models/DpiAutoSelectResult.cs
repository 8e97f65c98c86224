using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Итог автоматического подбора режима обхода DPI.</summary>
public sealed class DpiAutoSelectResult
{
    /// <summary>true — для подбора нужны права администратора.</summary>
    public bool RequiresElevation { get; init; }

    /// <summary>Итоговый выбранный режим. null — подходящего режима не нашлось / подбор не удался.</summary>
    public DpiStrategyOption? Strategy { get; init; }

    /// <summary>Всего режимов в каталоге и сколько из них проверено.</summary>
    public int Tried { get; init; }
    /// <summary>
    /// Tried and Total are only set by Found and Partial; Stopped and NeedsElevation leave both at
    /// 0.
    /// </summary>
    public int Total { get; init; }

    /// <summary>
    /// Defaults to an empty check rather than null, so Success and the Partial message can read it
    /// without a null test.
    /// </summary>
    public AccessCheck Check { get; init; } = new();

    /// <summary>Читаемый итог — для строки состояния и лога.</summary>
    public string Message { get; init; } = "";

    /// <summary>Подбор завершился успешно: режим выбран и всё проверенное открылось.</summary>
    public bool Success => Strategy is not null && Check.AllReachable;

    /// <summary>Подошёл режим — все проверенные ресурсы открылись.</summary>
    public static DpiAutoSelectResult Found(DpiStrategyOption strategy, AccessCheck check, int tried, int total) => new()
    {
        Strategy = strategy,
        Check = check,
        Tried = tried,
        Total = total,
        Message = Lang.T(
            $"Подошёл режим {strategy.Name}: открылось всё проверенное. Перебрано режимов: {tried} из {total}.",
            $"Mode {strategy.Name} worked: everything checked opened. Modes tried: {tried} of {total}.")
    };

    /// <summary>Ни один режим не открыл всё проверенное — выбран лучший из испробованных: открылось больше всех.</summary>
    public static DpiAutoSelectResult Partial(DpiStrategyOption strategy, AccessCheck check, int tried, int total) => new()
    {
        Strategy = strategy,
        Check = check,
        Tried = tried,
        Total = total,
        Message = Lang.T(
            $"Полностью не открыл ни один режим. Оставлен лучший — {strategy.Name}: {check.Reachable} из {check.Total}. Это честный частичный результат, а не успех.",
            $"No mode opened everything. The best one was kept — {strategy.Name}: {check.Reachable} of {check.Total}. That is an honest partial result, not a success.")
    };

    /// <summary>Подбор остановлен без выбранного режима.</summary>
    public static DpiAutoSelectResult Stopped(AccessCheck check, string message) => new()
    {
        Check = check,
        Message = message
    };

    /// <summary>Подбор остановлен из-за отсутствия прав администратора.</summary>
    public static DpiAutoSelectResult NeedsElevation() => new()
    {
        RequiresElevation = true,
        Message = Lang.T("Windows попросит подтверждение администратора.", "Windows will ask for administrator confirmation.")
    };
}
