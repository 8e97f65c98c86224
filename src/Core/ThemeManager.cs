/*
 * Recolours the running WPF application by rewriting entries in the application resource
 * dictionary under fixed key names. BuildPalette turns the two colour tables into one
 * key-to-colour map, rotating only the tinted entries by the chosen theme's hue shift. Apply then
 * writes that map as colours and solid brushes, rebuilds the gradient brushes and glow effects
 * from it, loads the theme banner, and hands card art to ApplyCards. ApplyCards may finish on a
 * background task, and it uses the active theme id to discard results for a theme that is no
 * longer selected. SelfCheck and SelfCheckResources check the palette maths and the applied
 * resources and return readable problem messages, where an empty list means everything passed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlveRex.Core;

/// <summary>
/// Темы перекрашивают приложение во время работы. Экраны берут цвета и кисти
/// из <see cref="Application.Resources"/>, поэтому достаточно подменить эти значения.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Цвета, которые тема поворачивает по оттенку: поверхности, текст, свечение и акцент.
    /// Цвета статусов (успех, предупреждение, ошибка) темой не затрагиваются —
    /// иначе «Оптимально» может оказаться зелёным на одной теме и красным на другой.
    /// </summary>
    private static readonly (string Key, string Hex)[] Tinted =
    {
        // Поверхности
        ("Color.Background", "#0D0920"),
        ("Color.BackgroundRaised", "#141029"),
        ("Color.Sidebar", "#100B25"),
        ("Color.Surface", "#181233"),
        ("Color.SurfaceElevated", "#211946"),
        ("Color.SurfaceRaised", "#2B2056"),
        ("Color.SurfaceHover", "#332664"),
        ("Color.Border", "#3A2C73"),
        ("Color.BorderHover", "#7E62FF"),
        ("Color.Stroke", "#A58DFF"),
        ("Color.StrokeSoft", "#3A2C73"),
        // Текст
        ("Color.TextPrimary", "#FAF8FF"),
        ("Color.TextSecondary", "#D2CAEE"),
        ("Color.TextMuted", "#9C92BE"),
        ("Color.Text", "#FAF8FF"),
        ("Color.TextFaint", "#8A80AE"),
        // Свечение, бренд и акцент
        ("Color.Cyan", "#A9B7FF"),
        ("Color.Blue", "#7B68FF"),
        ("Color.Violet", "#9A66FF"),
        ("Color.Purple", "#9A66FF"),
        ("Color.Magenta", "#D85CFF"),
        ("Color.Warm", "#B972FF"),
        ("Color.Accent", "#765BFF"),
        ("Color.AccentHover", "#8D73FF"),
        ("Color.AccentPressed", "#6045E6"),
        ("Color.Field", "#17102F"),
        ("Color.FieldHover", "#241944"),
        ("Color.Track", "#34275C"),
        ("Color.Selection", "#573EBD"),
        ("Color.SelectionStrong", "#8065F4"),
        ("Color.ProBadge", "#CD62FF"),
        ("Color.AccentSoft", "#33765BFF"),
        ("Color.AccentSurface", "#1C765BFF"),
        ("Color.SelectionSoft", "#32573EBD"),
        ("Color.CardGlow", "#28765BFF"),
        ("Color.GlowPrimary", "#47765BFF"),
        ("Color.GlowSecondary", "#329A66FF"),
        ("Color.GlowTertiary", "#18D85CFF"),
        ("Color.AccentGlow", "#765BFF"),
        ("Color.WarmGlow", "#D85CFF"),
    };

    /// <summary>
    /// Цвета статусов и служебные цвета, которые одинаковы во всех темах.
    /// </summary>
    private static readonly (string Key, string Hex)[] Fixed =
    {
        ("Color.Success", "#55E6C1"),
        ("Color.Warning", "#FFD36B"),
        ("Color.Error", "#FF5F82"),
        ("Color.Green", "#55E6C1"),
        ("Color.Yellow", "#FFD36B"),
        ("Color.Red", "#FF5F82"),
        ("Color.Thumb", "#FFFFFF"),
        ("Color.DangerSoft", "#1CFF5F82"),
    };

    /// <summary>
    /// Бренд-цвета базовой палитры. Акцент служит для проверки обратимости поворота в <see cref="SelfCheck"/>.
    /// </summary>
    internal static readonly Color BaseAccent = Color.FromRgb(118, 91, 255);
    internal static readonly Color BaseGlow = Color.FromRgb(216, 92, 255);

    /// <summary>
    /// The first entry is the fallback for Resolve and has a shift of 0, so its palette reproduces
    /// the tables exactly. HueShift is in degrees and is added to every tinted hue, so -48 moves a
    /// 250° hue to 202°.
    /// </summary>
    public static IReadOnlyList<ThemeOption> Themes { get; } =
    [
        new ThemeOption(
            Id: "eternal-violet",
            Name: "Eternal Violet",
            Description: "Фиолетовая основа MelbeVel.",
            HueShift: 0,
            Banner: "Hero.EternalViolet.jpg"),
        new ThemeOption(
            Id: "arctic-cyan",
            Name: "Arctic Cyan",
            Description: "Холодный голубой.",
            HueShift: -48,
            Banner: "Hero.ArcticCyan.jpg"),
        new ThemeOption(
            Id: "toxic-lime",
            Name: "Toxic Lime",
            Description: "Кислотный зелёный.",
            HueShift: -155,
            Banner: "Hero.ToxicLime.jpg"),
        new ThemeOption(
            Id: "nova-magenta",
            Name: "Nova Magenta",
            Description: "Тёплая пурпурная.",
            HueShift: 58,
            Banner: "Hero.NovaMagenta.jpg"),
    ];

    /// <summary>
    /// Matching ignores case, so "ARCTIC-CYAN" finds the same theme. A null or unknown id matches
    /// nothing, because Equals with null is false, and falls back to Themes[0].
    /// </summary>
    public static ThemeOption Resolve(string? themeId) =>
        Themes.FirstOrDefault(theme => theme.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase))
        ?? Themes[0];

    /// <summary>
    /// Палитра темы: тонированные цвета поворачиваются на угол темы,
    /// фиксированные остаются как есть.
    /// </summary>
    public static IReadOnlyDictionary<string, Color> BuildPalette(string? themeId)
    {
        var theme = Resolve(themeId);
        // Sizing the dictionary to both tables avoids rehashing while filling it. Ordinal
        // comparison makes keys case-sensitive, so lookups must use the exact "Color.*" spelling.
        var palette = new Dictionary<string, Color>(Tinted.Length + Fixed.Length, StringComparer.Ordinal);

        foreach (var (key, hex) in Tinted)
        {
            // Rotate passes alpha through, so eight-digit entries such as the glow colours keep
            // their transparency in every theme.
            palette[key] = Rotate(Parse(hex), theme.HueShift);
        }

        // Fixed is written after Tinted and uses indexer assignment, so a key present in both
        // tables would end up with the Fixed value.
        foreach (var (key, hex) in Fixed)
        {
            palette[key] = Parse(hex);
        }

        return palette;
    }

    /// <summary>
    /// Идентификатор текущей темы. Фоновая сборка эскизов проверяет его
    /// перед тем, как подставить результат: после смены темы он уже не нужен.
    /// </summary>
    private static string? _activeThemeId = "eternal-violet";

    /// <summary>Применяет тему к ресурсам приложения.</summary>
    public static void Apply(string? themeId)
    {
        // Without a running Application there is no resource dictionary to write, for example in
        // unit tests, so the call does nothing.
        if (System.Windows.Application.Current is null)
        {
            return;
        }

        ResourceDictionary resources = System.Windows.Application.Current.Resources;

        // The corner radii are written on every call, so they are set even when Apply is the first
        // thing that touches the resources.
        resources["Metric.CardRadius"] = new CornerRadius(20);
        resources["Metric.ControlRadius"] = new CornerRadius(13);
        resources["Metric.NavRadius"] = new CornerRadius(14);

        IReadOnlyDictionary<string, Color> palette = BuildPalette(themeId);

        // Each colour is stored twice: as a Color under its own key and as a SolidColorBrush under
        // the matching "Brush.*" key.
        foreach (var (colorKey, color) in palette)
        {
            resources[colorKey] = color;

            var brushKey = BrushKey(colorKey);
            // A missing key makes the indexer return null, so only keys that already hold a solid
            // brush are replaced. Gradient brushes sharing a "Brush.*" name are left for
            // ApplyComposites. Assigning a new brush object, instead of editing the old one, also
            // works when the existing brush is frozen.
            if (resources[brushKey] is SolidColorBrush)
            {
                resources[brushKey] = new SolidColorBrush(color);
            }
        }

        // This has to run after BuildPalette, because every composite brush is derived from
        // palette entries rather than from the resources.
        ApplyComposites(resources, palette);

        ThemeOption theme = Resolve(themeId);
        // A failed load stores null here, which SelfCheckResources reports as a banner that did
        // not load.
        resources["Image.HeroBanner"] = LoadBanner(theme.Banner);
        ApplyCards(resources, theme);
    }

    // Ключ кисти выводится из ключа цвета.
    private static string BrushKey(string colourKey) => "Brush." + colourKey["Color.".Length..];

    /// <summary>
    /// Подставляет эскизы карточек для темы. Если кэша на диске ещё нет,
    /// он собирается в фоне и подставляется, только если тема всё ещё выбрана.
    /// </summary>
    private static void ApplyCards(ResourceDictionary resources, ThemeOption theme)
    {
        // The id is recorded before any background work starts, so a build started for an earlier
        // theme already sees the newer id when it reaches its check.
        _activeThemeId = theme.Id;

        // Whatever Load returns is applied right away, so the cards get some art even while a
        // fresh cache is still being built.
        var memory = ThemeArt.Load(theme.Id, theme.HueShift);
        foreach (var (key, art) in memory)
        {
            resources[key] = art;
        }

        // With a cache already on disk, no rebuild is needed and only Forget runs, on a pool
        // thread.
        if (ThemeArt.IsCached(theme.Id, theme.HueShift))
        {
            _ = Task.Run(() => ThemeArt.Forget(theme.Id));
            return;
        }

        // The dispatcher is captured on the calling thread before Task.Run, so the background code
        // can send resource writes back to the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        _ = Task.Run(() =>
        {
            try
            {
                ThemeArt.BuildCache(theme.Id, theme.HueShift);

                Dictionary<string, System.Windows.Media.Imaging.BitmapSource> ready =
                    ThemeArt.Load(theme.Id, theme.HueShift);

                // Invoke is synchronous, so the task waits until the resources are written before
                // it calls Forget. A null dispatcher skips the write, but Forget still runs.
                dispatcher?.Invoke(() =>
                {
                    // Only the newest Apply wins: if another theme was applied while this one was
                    // building, its art is dropped instead of covering the current theme's cards.
                    if (!string.Equals(_activeThemeId, theme.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Пока собирали эту тему, выбрали другую.
                        return;
                    }

                    if (System.Windows.Application.Current is null)
                    {
                        return;
                    }

                    foreach (var (key, art) in ready)
                    {
                        System.Windows.Application.Current.Resources[key] = art;
                    }
                });

                ThemeArt.Forget(theme.Id);
            }
            catch (Exception)
            {
                // Эскизы из памяти уже подставлены выше.
            }
        });
    }

    /// <summary>
    /// Returns null instead of throwing, so a missing or broken asset never stops Apply.
    /// </summary>
    private static BitmapImage? LoadBanner(string fileName)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The pack URI resolves the file name against the application's own Assets/UI
            // resources.
            bitmap.UriSource = new Uri($"pack://application:,,,/Assets/UI/{fileName}", UriKind.Absolute);
            // OnLoad decodes all the pixels during EndInit, so the image no longer depends on the
            // resource stream after this method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and lets it be used from threads other than the
            // one that created it.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Пересобирает составные <c>Brush.*</c> и <c>Effect.*</c> из палитры темы,
    /// чтобы градиенты и свечения брали цвет текущей темы.
    /// </summary>
    private static void ApplyComposites(ResourceDictionary resources, IReadOnlyDictionary<string, Color> palette)
    {
        // The indexer throws KeyNotFoundException for an absent key. Every key read here is in the
        // Tinted table, so BuildPalette always provides it.
        Color accent = palette["Color.Accent"];
        Color violet = palette["Color.Violet"];
        Color magenta = palette["Color.Magenta"];
        Color stroke = palette["Color.Stroke"];
        Color border = palette["Color.Border"];
        Color cyan = palette["Color.Cyan"];

        // The points are fractions of the painted box: (0,0)→(1,1) runs diagonally, (0,0)→(1,0)
        // left to right, and (0,0)→(0,1) top to bottom.
        resources["Brush.PrimaryGradient"] = Linear(0, 0, 1, 1,
            (Shade(accent, 0.94), 0.0), (violet, 0.52), (magenta, 1.0));

        // Lighten moves each channel part of the way toward 255. With an amount of 0.10, a channel
        // of 118 becomes 118 + 137 × 0.10 = 131.7, and the byte cast truncates it to 131.
        resources["Brush.PrimaryGradientHover"] = Linear(0, 0, 1, 1,
            (Lighten(accent, 0.10), 0.0), (Lighten(violet, 0.12), 0.52), (Lighten(magenta, 0.16), 1.0));

        resources["Brush.BrandGradient"] = Linear(0, 0, 1, 0,
            (Lighten(accent, 0.08), 0.0), (Lighten(violet, 0.04), 0.5), (magenta, 1.0));

        resources["Brush.AccentGradient"] = Linear(0, 0, 1, 0,
            (accent, 0.0), (Lighten(violet, 0.06), 0.58), (magenta, 1.0));

        resources["Brush.WarmGradient"] = Linear(0, 0, 1, 0,
            (violet, 0.0), (magenta, 1.0));

        resources["Brush.SidebarGradient"] = Linear(0, 0, 1, 1,
            (palette["Color.Sidebar"], 0.0), (palette["Color.BackgroundRaised"], 0.7), (palette["Color.Surface"], 1.0));

        resources["Brush.HeroGradient"] = Linear(0, 0, 1, 1,
            (palette["Color.SurfaceElevated"], 0.0), (palette["Color.BackgroundRaised"], 0.58), (palette["Color.Background"], 1.0));

        // The alpha bytes fade the glow from about 35% (89/255) at the centre to fully transparent
        // at radius 0.7.
        resources["Brush.Glow"] = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.7,
            RadiusY = 0.7,
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Alpha(accent, 89), 0.0),
                new GradientStop(Alpha(violet, 49), 0.5),
                new GradientStop(Alpha(magenta, 0), 1.0),
            },
        };

        resources["Brush.CardSurface"] = Linear(0, 0, 0, 1,
            (Alpha(palette["Color.SurfaceRaised"], 214), 0.0), (Alpha(palette["Color.SurfaceElevated"], 206), 0.55), (Alpha(palette["Color.Surface"], 202), 1.0));

        resources["Brush.CardSurfaceHover"] = Linear(0, 0, 0, 1,
            (Alpha(border, 240), 0.0), (Alpha(palette["Color.SurfaceHover"], 234), 0.55), (Alpha(palette["Color.SurfaceRaised"], 232), 1.0));

        resources["Brush.CardEdge"] = Linear(0, 0, 0, 1,
            (Alpha(stroke, 94), 0.0), (border, 0.22), (Shade(border, 0.88), 1.0));

        // The scrim colour is the background darkened to 55% per channel. Its alpha steps from 31
        // to 242 down the card, so the lower part is covered most.
        Color scrim = Shade(palette["Color.Background"], 0.55);
        resources["Brush.CardScrim"] = Linear(0, 0, 0, 1,
            (Alpha(scrim, 31), 0.0), (Alpha(scrim, 61), 0.38), (Alpha(scrim, 199), 0.72), (Alpha(scrim, 242), 1.0));

        Color bgColor = palette["Color.Background"];
        // This gradient ends at alpha 0 at offset 0.82, so the right side of the hero banner shows
        // through uncovered.
        resources["Brush.HeroScrim"] = Linear(0, 0, 1, 0,
            (Alpha(bgColor, 240), 0.0), (Alpha(bgColor, 192), 0.42), (Alpha(bgColor, 0), 0.82));

        resources["Brush.Hairline"] = Linear(0, 0, 1, 0,
            (Alpha(stroke, 0), 0.0), (Alpha(stroke, 112), 0.16), (Alpha(stroke, 48), 0.64), (Alpha(stroke, 0), 1.0));

        resources["Brush.ScanBand"] = Linear(0, 0, 0, 1,
            (Alpha(cyan, 0), 0.0), (Alpha(cyan, 30), 0.46), (Alpha(magenta, 18), 0.58), (Alpha(cyan, 0), 1.0));

        // Each aurora is one colour that fades from the core alpha to the middle alpha and then to
        // transparent. SelfCheckResources compares the first stop of AuroraOne with the accent.
        resources["Brush.AuroraOne"] = Radial(accent, 178, middle: 74);
        resources["Brush.AuroraTwo"] = Radial(magenta, 150, middle: 60);
        resources["Brush.AuroraThree"] = Radial(violet, 140, middle: 56);

        // A ShadowDepth of 0 keeps the shadow centred under the element, so it reads as a glow in
        // the accent colour instead of an offset shadow.
        resources["Effect.AccentGlow"] = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 34,
            ShadowDepth = 0,
            Opacity = 0.50,
            Color = accent,
        };

        resources["Effect.WarmGlow"] = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 26,
            ShadowDepth = 0,
            Opacity = 0.34,
            Color = magenta,
        };
    }

    /// <summary>
    /// Stops are added in the order given, and each one is a colour paired with an offset from 0 to
    /// 1 along the start-to-end line.
    /// </summary>
    private static LinearGradientBrush Linear(double x1, double y1, double x2, double y2,
        params (Color Color, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2) };
        foreach (var (color, offset) in stops)
        {
            brush.GradientStops.Add(new GradientStop(color, offset));
        }

        return brush;
    }

    /// <summary>
    /// Centre, origin and radius are left at the brush defaults, and only the stop alphas vary
    /// between the three aurora brushes.
    /// </summary>
    private static RadialGradientBrush Radial(Color color, byte core, byte middle)
    {
        return new RadialGradientBrush
        {
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Alpha(color, core), 0.0),
                new GradientStop(Alpha(color, middle), 0.5),
                new GradientStop(Alpha(color, 0), 1.0),
            },
        };
    }

    /// <summary>
    /// Eight hex digits are read as AARRGGBB and any other length as RRGGBB, so "#80FFFFFF" gives
    /// white at alpha 128. Non-hex digits make Convert.ToByte throw, and fewer than six characters
    /// make the range slices throw.
    /// </summary>
    internal static Color Parse(string hex)
    {
        var value = hex.TrimStart('#');
        return value.Length == 8
            ? Color.FromArgb(
                Convert.ToByte(value[..2], 16),
                Convert.ToByte(value[2..4], 16),
                Convert.ToByte(value[4..6], 16),
                Convert.ToByte(value[6..8], 16))
            : Color.FromRgb(
                Convert.ToByte(value[..2], 16),
                Convert.ToByte(value[2..4], 16),
                Convert.ToByte(value[4..6], 16));
    }

    /// <summary>
    /// Only RGB is written and alpha is dropped, so messages show "#765BFF" even for a colour that
    /// is partly transparent.
    /// </summary>
    internal static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static Color Alpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Each channel is multiplied by the amount and truncated. An amount of 0.55 turns 200 into
    /// 110, and alpha is kept.
    /// </summary>
    private static Color Shade(Color color, double amount) => Color.FromArgb(
        color.A,
        (byte)Math.Clamp(color.R * amount, 0, 255),
        (byte)Math.Clamp(color.G * amount, 0, 255),
        (byte)Math.Clamp(color.B * amount, 0, 255));

    private static Color Lighten(Color color, double amount) => Color.FromArgb(
        color.A,
        (byte)Math.Clamp(color.R + (255 - color.R) * amount, 0, 255),
        (byte)Math.Clamp(color.G + (255 - color.G) * amount, 0, 255),
        (byte)Math.Clamp(color.B + (255 - color.B) * amount, 0, 255));

    /// <summary>Сдвигает оттенок цвета, оставляя яркость. Белый не меняется.</summary>
    internal static Color Rotate(Color color, double degrees)
    {
        // A shift of about zero returns the input unchanged, which skips the HSL round trip and
        // its byte rounding. This is why the default theme matches the tables exactly in
        // SelfCheck.
        if (Math.Abs(degrees) < 0.0001)
        {
            return color;
        }

        var (hue, saturation, lightness) = ToHsl(color);
        // The lightness and saturation are passed back unchanged. White has a saturation of 0 in
        // ToHsl, so FromHsl takes its grey branch and returns white again.
        return FromHsl(Wrap(hue + degrees), saturation, lightness, color.A);
    }

    internal static double Wrap(double degrees)
    {
        // The C# remainder keeps the sign of the dividend, so -48 % 360 is -48, and adding 360
        // gives 312. A value of 725 gives 5, and 360 gives 0.
        var value = degrees % 360;
        return value < 0 ? value + 360 : value;
    }

    internal static double HueDistance(double first, double second)
    {
        // This is the shorter way around the colour wheel: 10° and 350° differ by 340, so the
        // result is 360 − 340 = 20.
        var distance = Math.Abs(Wrap(first) - Wrap(second));
        return distance > 180 ? 360 - distance : distance;
    }

    internal static (double Hue, double Saturation, double Lightness) ToHsl(Color color)
    {
        var red = color.R / 255.0;
        var green = color.G / 255.0;
        var blue = color.B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var lightness = (max + min) / 2;
        var delta = max - min;

        // For greys the hue has no meaning, so it is reported as 0 with saturation 0. This is why
        // white reads as hue 0.
        if (delta < 1e-9)
        {
            return (0, 0, lightness);
        }

        // The saturation formula depends on which half of the lightness range the colour is in.
        // For (118, 91, 255), max = 1 and min ≈ 0.357, so L ≈ 0.678 and S = 0.643 / (2 − 1.357) =
        // 1.
        var saturation = lightness > 0.5 ? delta / (2 - max - min) : delta / (max + min);

        double hue;
        if (Math.Abs(max - red) < 1e-9)
        {
            // Adding 6 when green is less than blue keeps a red-dominant hue positive, so results
            // stay in [0, 360) after the ×60.
            hue = (green - blue) / delta + (green < blue ? 6 : 0);
        }
        else if (Math.Abs(max - green) < 1e-9)
        {
            hue = (blue - red) / delta + 2;
        }
        else
        {
            hue = (red - green) / delta + 4;
        }

        return (hue * 60, saturation, lightness);
    }

    internal static Color FromHsl(double hue, double saturation, double lightness, byte alpha)
    {
        // This maps a position t on the hue wheel (0..1) to one channel. t is first wrapped into
        // 0..1, and the value rises from p to q over the first sixth, holds at q, then falls back
        // to p.
        byte Channel(double p, double q, double t)
        {
            if (t < 0)
            {
                t += 1;
            }

            if (t > 1)
            {
                t -= 1;
            }

            var value = t < 1.0 / 6 ? p + (q - p) * 6 * t
                : t < 0.5 ? q
                : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6
                : p;

            // The value is clamped to 0..1 before scaling, so floating-point drift can never
            // produce a byte outside 0..255.
            return (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
        }

        if (saturation < 1e-9)
        {
            var gray = (byte)Math.Round(Math.Clamp(lightness, 0, 1) * 255);
            return Color.FromArgb(alpha, gray, gray, gray);
        }

        // For pure red (hue 0, S 1, L 0.5), q = 1 and p = 0. Red uses t = 1/3 and gets 255, green
        // uses t = 0 and gets 0, and blue uses t = 2/3 and gets 0.
        var q = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
        var p = 2 * lightness - q;

        // Red reads the wheel a third ahead of the hue and blue a third behind, while green reads
        // it at the hue itself.
        var hueNormalised = Wrap(hue) / 360;
        return Color.FromArgb(
            alpha,
            Channel(p, q, hueNormalised + 1.0 / 3),
            Channel(p, q, hueNormalised),
            Channel(p, q, hueNormalised - 1.0 / 3));
    }

    /// <summary>
    /// Проверяет ключевые инварианты: ключи совпадают, статусы не двигаются,
    /// оттенок вращается. Вызывается из тестов или диагностики.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var errors = new List<string>();

        // The default theme is checked against the raw tables: any difference means the zero-shift
        // shortcut or the parsing changed the colours.
        IReadOnlyDictionary<string, Color> palette = BuildPalette("eternal-violet");
        foreach (var (key, hex) in Tinted.Concat(Fixed))
        {
            if (!palette.TryGetValue(key, out Color actual))
            {
                errors.Add($"в палитре нет {key}");
                continue;
            }

            if (actual != Parse(hex))
            {
                errors.Add($"{key} изменился в теме по умолчанию: {ToHex(actual)} вместо {hex}");
            }
        }

        if (Resolve(null).Id != "eternal-violet")
        {
            errors.Add("без сохранённой темы выбрана не основная");
        }

        if (Resolve("тема-которой-нет").Id != "eternal-violet")
        {
            errors.Add("неизвестный идентификатор темы не сведён к основной");
        }

        if (Resolve("ETERNAL-VIOLET").Id != "eternal-violet")
        {
            errors.Add("идентификатор темы читается с учётом регистра");
        }

        // Sorted key arrays make the key-set comparison independent of dictionary order.
        var syncCheck = palette.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();

        foreach (var theme in Themes)
        {
            IReadOnlyDictionary<string, Color> themed = BuildPalette(theme.Id);

            var themedKeys = themed.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
            if (!themedKeys.SequenceEqual(syncCheck, StringComparer.Ordinal))
            {
                errors.Add($"тема {theme.Id} красит не тот же набор цветов");
            }

            foreach (var (key, hex) in Fixed)
            {
                if (themed.TryGetValue(key, out Color actual) && actual != Parse(hex))
                {
                    errors.Add($"тема {theme.Id} перекрасила {key} — цвет статуса обязан значить одно и то же везде");
                }
            }

            // Поворот оттенка не должен менять светлоту и прозрачность.
            foreach (var (key, hex) in Tinted)
            {
                Color source = Parse(hex);
                Color rotated = themed[key];

                double originalLightness = ToHsl(source).Lightness;
                double rotatedLightness = ToHsl(rotated).Lightness;

                // A tolerance of 0.02 allows for byte rounding in the HSL round trip, while real
                // lightness drift is still caught.
                if (Math.Abs(originalLightness - rotatedLightness) > 0.02)
                {
                    errors.Add($"тема {theme.Id} сдвинула светлоту {key}: " +
                               $"{originalLightness:0.###} → {rotatedLightness:0.###}");
                }

                if (rotated.A != source.A)
                {
                    errors.Add($"тема {theme.Id} потеряла прозрачность {key}");
                }
            }

            Color inputText = themed["Color.TextPrimary"];
            Color dark = themed["Color.Background"];
            double inputRatio = Contrast(inputText, dark);

            // The three minimums are 7:1 for main text on the background, 4.5:1 for secondary text
            // on a surface, and 2.5:1 to set the accent apart from the background.
            if (inputRatio < 7.0)
            {
                errors.Add($"тема {theme.Id}: текст на фоне даёт контраст {inputRatio:0.#}:1");
            }

            double labelRatio = Contrast(themed["Color.TextSecondary"], themed["Color.Surface"]);
            if (labelRatio < 4.5)
            {
                errors.Add($"тема {theme.Id}: подпись на карточке даёт контраст {labelRatio:0.#}:1");
            }

            if (Contrast(themed["Color.Accent"], dark) < 2.5)
            {
                errors.Add($"тема {theme.Id}: акцент не отделяется от фона");
            }
        }

        // Акцент темы должен отстоять от цветов статусов не меньше чем на 35°,
        // иначе кнопку примут за статус.
        foreach (var theme in Themes)
        {
            var themedHue = ToHsl(Parse(theme.AccentHex)).Hue;
            foreach (var (key, hex) in Fixed)
            {
                // Thumb is white, whose hue is reported as 0 only because it has no saturation,
                // and DangerSoft repeats the RGB of Color.Error. Comparing hues against either
                // would give nothing meaningful.
                if (key is "Color.Thumb" or "Color.DangerSoft")
                {
                    continue;
                }

                double fixedHue = ToHsl(Parse(hex)).Hue;
                double distance = HueDistance(themedHue, fixedHue);

                if (distance < 35)
                {
                    errors.Add($"акцент темы {theme.Id} в {distance:0}° от {key} — кнопку примут за статус");
                }
            }
        }

        // Каждая тема обязана иметь баннер в JPEG.
        foreach (var theme in Themes)
        {
            if (string.IsNullOrWhiteSpace(theme.Banner))
            {
                errors.Add($"у темы {theme.Id} не задан баннер");
            }
            else if (!theme.Banner.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"баннер темы {theme.Id} не в JPEG: {theme.Banner}");
            }
        }

        // Distinct with a case-insensitive comparer counts two names that differ only in case as
        // one, so these pairs are reported as duplicates.
        if (Themes.Select(theme => theme.Banner).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Themes.Count)
        {
            errors.Add("две темы делят один баннер");
        }

        if (Themes.Select(theme => theme.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Themes.Count)
        {
            errors.Add("две темы делят один идентификатор");
        }

        // Each unordered pair of themes is compared once, because j starts after i.
        for (var i = 0; i < Themes.Count; i++)
        {
            for (var j = i + 1; j < Themes.Count; j++)
            {
                double distance = HueDistance(
                    ToHsl(Parse(Themes[i].AccentHex)).Hue,
                    ToHsl(Parse(Themes[j].AccentHex)).Hue);

                if (distance < 35)
                {
                    errors.Add($"темы {Themes[i].Id} и {Themes[j].Id} отличаются на {distance:0}° — выбор между ними бессмысленный");
                }
            }
        }

        // Вращение обязано быть обратимым с точностью до округления.
        foreach (var theme in Themes)
        {
            // Rotating forward and back should land within 2 per channel of the start. The byte
            // rounding after each HSL conversion is why the match is not exact.
            Color recovered = Rotate(Rotate(BaseAccent, theme.HueShift), -theme.HueShift);

            if (MathF.Abs(recovered.R - BaseAccent.R) > 2 || MathF.Abs(recovered.G - BaseAccent.G) > 2 || MathF.Abs(recovered.B - BaseAccent.B) > 2)
            {
                errors.Add($"поворот темы {theme.Id} необратим: {ToHex(recovered)} вместо {ToHex(BaseAccent)}");
            }
        }

        // Белый при повороте оттенка должен остаться белым.
        foreach (var theme in Themes)
        {
            // White must survive every shift, which depends on the grey shortcuts in ToHsl and
            // FromHsl.
            Color neon = Rotate(Color.FromRgb(255, 255, 255), theme.HueShift);

            if (neon.R != 255 || neon.G != 255 || neon.B != 255)
            {
                errors.Add($"тема {theme.Id} подкрасила белый: {ToHex(neon)}");
            }
        }

        return errors;
    }

    /// <summary>
    /// Применяет каждую тему поверх каждой другой и проверяет, что ресурсы приложения
    /// получили цвета, кисти и баннер именно этой темы. В конце восстанавливает заданную тему.
    /// </summary>
    public static IReadOnlyList<string> SelfCheckResources(string? restoreThemeId)
    {
        var problems = new List<string>();

        if (System.Windows.Application.Current is null)
        {
            return problems;
        }

        ResourceDictionary resources = System.Windows.Application.Current.Resources;

        try
        {
            // Every ordered pair is covered, including a theme applied over itself: 4 themes give
            // 16 pairs and 32 Apply calls. Applying "other" first shows whether any resource keeps
            // a value from the previous theme.
            foreach (var theme in Themes)
            {
                foreach (var other in Themes)
                {
                    Apply(other.Id);
                    Apply(theme.Id);

                    IReadOnlyDictionary<string, Color> expected = BuildPalette(theme.Id);
                    foreach (var (key, color) in expected)
                    {
                        if (resources[key] is not Color actual || actual != color)
                        {
                            problems.Add($"{theme.Id}: цвет {key} не применился");
                            continue;
                        }

                        // Brush keys that do not hold a SolidColorBrush are not checked here,
                        // matching Apply, which only replaces solid brushes.
                        if (resources[BrushKey(key)] is SolidColorBrush brush && brush.Color != color)
                        {
                            problems.Add($"{theme.Id}: кисть {BrushKey(key)} осталась от темы {other.Id}");
                        }
                    }

                    if (resources["Brush.AccentGradient"] is LinearGradientBrush accentGradient
                        && accentGradient.GradientStops[0].Color != expected["Color.Accent"])
                    {
                        problems.Add($"{theme.Id}: акцентный градиент остался от темы {other.Id}");
                    }

                    // Only red is compared, because the first aurora stop has its alpha replaced
                    // with 178 and so cannot equal the palette colour.
                    if (resources["Brush.AuroraOne"] is RadialGradientBrush accentAurora
                        && accentAurora.GradientStops[0].Color.R != expected["Color.Accent"].R)
                    {
                        problems.Add($"{theme.Id}: живой фон остался от темы {other.Id}");
                    }

                    if (resources["Image.HeroBanner"] is not System.Windows.Media.Imaging.BitmapImage banner)
                    {
                        problems.Add($"{theme.Id}: баннер {theme.Banner} не загрузился");
                    }
                    else if (banner.PixelWidth < 400 || banner.PixelHeight < 200)
                    {
                        problems.Add($"{theme.Id}: баннер {theme.Banner} слишком мал: {banner.PixelWidth}x{banner.PixelHeight}");
                    }
                }
            }
        }
        finally
        {
            // In finally, so the chosen theme is restored even when a check throws partway
            // through.
            Apply(restoreThemeId);
        }

        return problems;
    }

    /// <summary>Контраст по WCAG: чистый чёрный по #FFFFFF даёт 21:1, порог для основного текста — 7:1.</summary>
    private static double Contrast(Color first, Color second)
    {
        static double Luminance(Color color) => 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);

        static double Channel(byte value)
        {
            var c = value / 255.0;
            // Each sRGB channel is converted to linear light, using a straight division at the
            // dark end and a 2.4 power curve above 0.03928.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        var a = Luminance(first);
        var b = Luminance(second);
        var darker = Math.Min(a, b);
        var lighter = Math.Max(a, b);
        // The +0.05 keeps the ratio finite for black, and lighter over darker makes the argument
        // order irrelevant. Two identical colours give exactly 1.
        return (lighter + 0.05) / (darker + 0.05);
    }
}
