namespace AlveRex.Services;

/// <summary>
/// Счёт одного раунда тренировки прицела. Время даёт окно по своему секундомеру: реакция — это
/// путь от появления цели до попадания, и одна показанная цель засчитывается не больше одного раза.
/// </summary>
public sealed class AimTrainerSession
{
    private TimeSpan? _shownAt;
    private double _reactionTotalMs;

    public bool IsRunning { get; private set; }
    public int DurationSeconds { get; private set; } = 30;
    public int TargetSize { get; private set; } = 48;
    public int Hits { get; private set; }
    public int Misses { get; private set; }

    /// <summary>Доля попаданий среди всех выстрелов, в процентах; без выстрелов 0.</summary>
    public double Accuracy => Hits + Misses == 0 ? 0 : Hits * 100d / (Hits + Misses);

    public double? AverageReactionMs => Hits == 0 ? null : _reactionTotalMs / Hits;

    /// <summary>Новый раунд начинается с чистого счёта.</summary>
    public void Start(int durationSeconds, int targetSize)
    {
        Reset();
        DurationSeconds = durationSeconds;
        TargetSize = targetSize;
        IsRunning = true;
    }

    /// <summary>Останавливает раунд; счёт остаётся для итогов.</summary>
    public void Stop()
    {
        IsRunning = false;
        _shownAt = null;
    }

    public void Reset()
    {
        Stop();
        Hits = Misses = 0;
        _reactionTotalMs = 0;
    }

    public void TargetShown(TimeSpan at)
    {
        if (IsRunning) _shownAt = at;
    }

    /// <summary>
    /// True только для принятого попадания: раунд идёт и цель показана после прошлого попадания.
    /// Промах считается, пока идёт раунд.
    /// </summary>
    public bool RecordShot(bool hit, TimeSpan at)
    {
        if (!IsRunning) return false;
        if (!hit)
        {
            Misses++;
            return false;
        }
        if (_shownAt is not { } shown) return false;
        Hits++;
        _reactionTotalMs += Math.Max(0, (at - shown).TotalMilliseconds);
        _shownAt = null;
        return true;
    }
}
