using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Снимок реальной нагрузки: ЦП, ОЗУ, фон, задержка и потери.</summary>
public sealed class SystemMetricsSnapshot
{
    /// <summary>
    /// Backing field so PowerMode can return a localized fallback when it was never set.
    /// </summary>
    private readonly string? _powerMode;

    /// <summary>
    /// When false, the CPU, RAM and background labels all show "—"; ping, jitter and loss don't
    /// depend on it.
    /// </summary>
    public bool Available { get; init; }

    public double CpuUsagePercent { get; init; }

    /// <summary>Занятая память в ГБ — числитель подписи «использовано / всего».</summary>
    public double UsedRamGb { get; init; }

    /// <summary>Памяти установлено, в ГБ — знаменатель подписи «использовано / всего».</summary>
    public double TotalRamGb { get; init; }

    /// <summary>Число фоновых процессов — для блока «Нагрузка фона».</summary>
    public int BackgroundProcessCount { get; init; }

    /// <summary>Синоним <see cref="BackgroundProcessCount"/>: одно и то же значение.</summary>
    public int ProcessCount => BackgroundProcessCount;

    /// <summary>null — пинг не измерен.</summary>
    public double? PingMs { get; init; }

    /// <summary>null — джиттер не измерен.</summary>
    public double? JitterMs { get; init; }

    /// <summary>
    /// Always formatted even without data: an unset value shows as "0%".
    /// </summary>
    public double PacketLossPercent { get; init; }

    /// <summary>Текущая схема питания Windows; если значение не задано — запасной текст.</summary>
    public string PowerMode
    {
        // Only null triggers the fallback; an empty string set through init is shown as is.
        get => _powerMode ?? Lang.T("Обычный режим", "Normal mode");
        init => _powerMode = value;
    }

    /// <summary>
    /// Stamped at construction, so it marks when the snapshot object was created.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Defaults to an unavailable drive, so a snapshot without storage data still shows
    /// placeholders.
    /// </summary>
    public StorageInsight Storage { get; init; } = new();

    /// <summary>Подпись ЦП в дашборде, например <c>38%</c>; данных нет — выведется <c>—</c>.</summary>
    public string CpuText => Available ? $"{CpuUsagePercent:0}%" : "—";

    /// <summary>Подпись ОЗУ в дашборде вида <c>12.4 / 32 ГБ</c>, потому что нужны обе цифры сразу;
    ///        данных нет — выведется <c>—</c>.</summary>
    public string RamText => Available && TotalRamGb > 0
        ? Lang.T($"{UsedRamGb:0.0} / {TotalRamGb:0.0} ГБ", $"{UsedRamGb:0.0} / {TotalRamGb:0.0} GB")
        : "—";

    /// <summary>Число фоновых процессов в дашборде; данных нет — выведется <c>—</c>.</summary>
    public string BackgroundText => Available ? BackgroundProcessCount.ToString() : "—";

    /// <summary>Подпись пинга в дашборде вида <c>24 мс</c>; замера пинга ещё нет — выведется <c>—</c>.</summary>
    public string PingText => PingMs is { } ping ? Lang.T($"{ping:0} мс", $"{ping:0} ms") : "—";

    /// <summary>Подпись джиттера в дашборде с одной цифрой после запятой; данных ещё нет — выведется <c>—</c>.</summary>
    public string JitterText => JitterMs is { } jitter ? Lang.T($"{jitter:0.0} мс", $"{jitter:0.0} ms") : "—";

    /// <summary>Подпись потерь в дашборде, например <c>0%</c> или <c>1.5%</c>.</summary>
    public string LossText => $"{PacketLossPercent:0.#}%";
}
