namespace AlveRex.Models;

/// <summary>Один подключённый монитор и его активный режим.</summary>
public sealed class DisplayInfo
{
    /// <summary>Короткое имя монитора, например <c>DISPLAY1</c>.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>Человекочитаемое имя монитора.</summary>
    public string Name { get; init; } = "Монитор";

    /// <summary>
    /// Width or Height of 0 or below makes ModeText fall back to the "mode not determined" label.
    /// </summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>Активная частота в Гц; 0 — частота неизвестна.</summary>
    public int RefreshRate { get; init; }

    /// <summary>
    /// Position of the monitor's top-left corner on the virtual desktop; a secondary monitor can
    /// have negative coordinates.
    /// </summary>
    public int PositionX { get; init; }

    public int PositionY { get; init; }

    /// <summary>
    /// Only adds the "primary" tag in DisplayText; nothing here stops two monitors from both being
    /// marked primary.
    /// </summary>
    public bool IsPrimary { get; init; }

    /// <summary>Краткая подпись активного режима, например <c>1920 × 1080 · 144 Гц</c>.</summary>
    public string ModeText => Width <= 0 || Height <= 0
        ? "Режим не определён"
        : RefreshRate > 0 ? $"{Width} × {Height} · {RefreshRate} Гц" : $"{Width} × {Height}";

    /// <summary>Подпись для списка мониторов: имя, режим и отметка основного.</summary>
    public string DisplayText => IsPrimary ? $"{Name} · {ModeText} · основной" : $"{Name} · {ModeText}";
}
