using System.Windows.Media;

namespace AlveRex.Core;

/// <summary>
/// One colour theme of <see cref="ThemeManager"/>: its palette is the base palette turned by
/// <see cref="HueShift"/> degrees, and <see cref="Banner"/> names its hero image in Assets/UI.
/// </summary>
public sealed record ThemeOption(string Id, string Name, string Description, int HueShift, string Banner)
{
    /// <summary>The theme's accent: the base accent turned by the theme's hue shift.</summary>
    public string AccentHex => ThemeManager.ToHex(ThemeManager.Rotate(ThemeManager.BaseAccent, HueShift));

    /// <summary>Swatch brushes that the theme picker in Settings draws for this theme.</summary>
    public ThemeSwatch Brush => new(ThemeManager.BuildPalette(Id));
}

public sealed class ThemeSwatch(IReadOnlyDictionary<string, Color> palette)
{
    public Brush Background { get; } = Solid(palette["Color.Background"]);
    public Brush Primary { get; } = Solid(palette["Color.Accent"]);
    public Brush Accent { get; } = Solid(palette["Color.Magenta"]);
    public Brush Accent2 { get; } = Solid(palette["Color.Cyan"]);

    private static Brush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
