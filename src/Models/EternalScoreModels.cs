using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Уровень проблемы по одному показателю.</summary>
public enum ScoreSeverity
{
    /// <summary>Показатель в порядке — он приносит очки без оговорок.</summary>
    Good,

    /// <summary>Показатель отстаёт — можно лучше, но это не мешает играть.</summary>
    Notice,

    /// <summary>Показатель заметно мешает игре — это резонно проверить первым.</summary>
    Problem
}

/// <summary>Один показатель внутри EternalScore с пояснением простыми словами.</summary>
public sealed class ScoreFactor
{
    /// <summary>Стабильный код показателя для тестов и диагностики. Обязательный параметр, чтобы calculator явно задавал его.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// required forces the calculator to set Title, Points and MaxPoints, so a factor can't be
    /// built with silent zeros.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Points above MaxPoints still counts as Good, and Gain clamps at 0 so it never goes negative.
    /// </summary>
    public required int Points { get; init; }

    public required int MaxPoints { get; init; }

    /// <summary>Как именно этот показатель мешает игре. Пусто, когда всё в порядке.</summary>
    public string Problem { get; init; } = "";

    /// <summary>Что сделать, чтобы закрыть отставание.</summary>
    public string Fix { get; init; } = "";

    /// <summary>Какие ресурсы от этого улучшаются. Пусто, если показатель не про сеть.</summary>
    public string Target { get; init; } = "";

    /// <summary>Оценка показателя тремя значениями: что он в порядке, можно лучше, или мешает.</summary>
    public ScoreSeverity Severity
    {
        get
        {
            // A MaxPoints of 0 or less is treated as Good, which also keeps the division below
            // from hitting zero.
            if (MaxPoints <= 0 || Points >= MaxPoints)
            {
                return ScoreSeverity.Good;
            }

            // Integer percentage, truncated: 26/45 gives 57, a Problem; 27/45 gives 60, only a
            // Notice.
            return Points * 100 / MaxPoints < 60 ? ScoreSeverity.Problem : ScoreSeverity.Notice;
        }
    }

    /// <summary>Есть ли пояснение проблемы: в порядке ничего советовать не нужно.</summary>
    public bool HasProblem => !string.IsNullOrWhiteSpace(Problem);

    /// <summary>Оценка показателя, уже собранная: 32/45. Без неё пользователь не видит, сколько очков утеряно здесь.</summary>
    public string PointsText => $"{Points}/{MaxPoints}";

    /// <summary>Сколько очков вернёт устранение отставания.</summary>
    public int Gain => Math.Max(0, MaxPoints - Points);

    /// <summary>Сколько очков вернётся: пустая строка, если вернуть нечего.</summary>
    public string GainText => Gain <= 0
        ? ""
        : Lang.T($"вернёт\u00A0{Gain}", $"returns\u00A0{Gain}");

    /// <summary>Подпись уровня словами: «в порядке», «можно лучше» или «мешает игре».</summary>
    public string SeverityText => Severity switch
    {
        ScoreSeverity.Good => Lang.T("в порядке", "fine"),
        ScoreSeverity.Notice => Lang.T("можно лучше", "could be better"),
        _ => Lang.T("мешает игре", "hurting your game")
    };

    /// <summary>Цвет бейджа уровня.</summary>
    public string AccentHex => Severity switch
    {
        ScoreSeverity.Good => "#4FE8C4",
        ScoreSeverity.Notice => "#FFC861",
        _ => "#FF6B8A"
    };
}

/// <summary>Итоговый EternalScore: одна оценка готовности системы к игре.</summary>
public sealed class EternalScoreResult
{
    /// <summary>
    /// A fresh instance on every read, so callers never share one mutable list or one timestamp.
    /// </summary>
    public static EternalScoreResult Empty => new()
    {
        Total = 0,
        Factors = Array.Empty<ScoreFactor>()
    };

    /// <summary>Общая оценка 0–100.</summary>
    public int Total { get; init; }

    /// <summary>Показатели с расшифровкой, в том же порядке, в котором суммируются очки в расчёте.</summary>
    public IReadOnlyList<ScoreFactor> Factors { get; init; } = Array.Empty<ScoreFactor>();

    /// <summary>Когда рассчитана оценка.</summary>
    public DateTimeOffset CalculatedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Наибольшая достижимая оценка для этой машины; по умолчанию 100.</summary>
    public int Reachable { get; init; } = StandardCeiling;

    /// <summary>Первопричина потолка словами — пусто, когда его нет.</summary>
    public string CeilingNote { get; init; } = "";

    /// <summary>Потолок «по умолчанию» — 100.</summary>
    public const int StandardCeiling = 100;

    /// <summary>Есть ли потолок вообще — есть, пока Reachable меньше 100.</summary>
    public bool HasCeiling => Reachable < StandardCeiling && !string.IsNullOrWhiteSpace(CeilingNote);

    /// <summary>Машина уже выжала всё, что достижимо: Total == Reachable, но потолок ниже 100 — это не сбой.</summary>
    public bool AtCeiling => Total >= Reachable && Reachable < StandardCeiling;

    /// <summary>Подпись потолка в одно предложение для карточки оценки. Пусто, когда потолка нет.</summary>
    public string CeilingText
    {
        get
        {
            // A low Reachable with an empty CeilingNote shows no ceiling text, so the note must be
            // filled for the label to appear.
            if (!HasCeiling)
            {
                return "";
            }

            // AtCeiling uses >=, so a Total above Reachable also reads as "this is the maximum".
            return AtCeiling
                ? Lang.T(
                    $"Это максимум для этой машины: {Reachable} из 100. {CeilingNote}",
                    $"This is the maximum for this machine: {Reachable} of 100. {CeilingNote}")
                : Lang.T(
                    $"Максимум для этой машины — {Reachable} из 100. {CeilingNote}",
                    $"The maximum for this machine is {Reachable} of 100. {CeilingNote}");
        }
    }

    /// <summary>Показатели, расшифровка которых непуста — в порядке убывания потерянных очков, то есть «главное сверху».</summary>
    public IReadOnlyList<ScoreFactor> Problems =>
        Factors.Where(factor => factor.HasProblem)
               .OrderByDescending(factor => factor.MaxPoints - factor.Points)
               .ToList();

    /// <summary>Подпись на большом кругу: как пользователь понимает оценку без чтения расшифровки.</summary>
    public string Grade => Total switch
    {
        >= 90 => Lang.T("Отлично", "Excellent"),
        >= 75 => Lang.T("Хорошо", "Good"),
        >= 60 => Lang.T("Средне", "Fair"),
        >= 40 => Lang.T("Слабо", "Weak"),
        _ => Lang.T("Требует внимания", "Needs attention")
    };

    /// <summary>Подпись рядом с оценкой — о готовности системы к игре.</summary>
    public string Headline => Total switch
    {
        >= 90 => Lang.T("Система готова к игре", "The system is ready to play"),
        >= 75 => Lang.T("Всё хорошо, есть мелкие улучшения", "In good shape, with minor improvements left"),
        >= 60 => Lang.T("Есть что исправить перед игрой", "There is something to fix before playing"),
        >= 40 => Lang.T("Несколько вещей заметно мешают", "A few things are noticeably in the way"),
        _ => Lang.T("Система не готова — начните с главного", "The system is not ready — start with the top item")
    };

    /// <summary>Цвет круга: низкие баллы — заметный акцент, а не серый, чтобы бросалось в глаза.</summary>
    public string AccentHex => Total switch
    {
        >= 90 => "#4FE8C4",
        >= 75 => "#7C5CFF",
        >= 60 => "#FFC861",
        _ => "#FF6B8A"
    };
}
