using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Состояние привода с игрой — подпись и цвет индикатора на дашборде.</summary>
public sealed class StorageInsight
{
    /// <summary>
    /// When false, the text properties show placeholders and the other fields are ignored.
    /// </summary>
    public bool Available { get; init; }

    /// <summary>Буква или имя тома, например <c>D:</c>.</summary>
    public string Drive { get; init; } = "—";

    /// <summary>
    /// Sizes are shown with "0" format, so 12.6 GB reads as 13.
    /// </summary>
    public double FreeSpaceGb { get; init; }

    public double TotalSpaceGb { get; init; }

    /// <summary>
    /// LowSpace is set by the producer, not derived here from FreeSpaceGb, so the two can disagree.
    /// </summary>
    public bool LowSpace { get; init; }

    public string MediaType { get; init; } = "";

    public string BusType { get; init; } = "";

    /// <summary>Строка для пары «Носитель · Интерфейс» — тип носителя плюс шина, если она известна.</summary>
    public string TypeText => Available
        ? string.IsNullOrWhiteSpace(BusType) ? MediaTypeText : $"{MediaTypeText} · {BusType}"
        : Lang.T("Определится после выбора игры", "Detected once a game is selected");

    /// <summary>Строка для пары «Диск» — свободное и полное место в ГБ.</summary>
    public string SpaceText => Available
        ? Lang.T($"Свободно {FreeSpaceGb:0} из {TotalSpaceGb:0} ГБ", $"{FreeSpaceGb:0} GB free of {TotalSpaceGb:0} GB")
        : "—";

    /// <summary>Строка под метриками — общий вывод: что со свободным местом до начала игры.</summary>
    public string StatusText => Available
        ? LowSpace
            ? Lang.T("Мало свободного места — загрузки могут стать медленнее", "Low free space — loading may get slower")
            : Lang.T("Места достаточно для стабильной загрузки", "There is enough space for steady loading")
        : Lang.T("Выберите или запустите игру", "Select or start a game");

    /// <summary>
    /// An empty MediaType falls back to the generic "Storage" label, so TypeText is never blank.
    /// </summary>
    private string MediaTypeText => string.IsNullOrWhiteSpace(MediaType) ? Lang.T("Накопитель", "Storage") : MediaType;

    /// <summary>Цвет индикатора (HEX для <see cref="System.Windows.Media.SolidColorBrush"/>): зелёный — места хватает,
    ///        янтарный — почти не осталось, серый — привод ещё не распознан и проверять рано.</summary>
    public string AccentHex => Available ? LowSpace ? "#FFD56A" : "#35E6AE" : "#8B96B4";
}
