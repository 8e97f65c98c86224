using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlveRex.Core;

/// <summary>
/// Card art of a theme: the theme's banner cut down to a card thumbnail ("Image.ThemeCard"),
/// cached as PNG under <see cref="AppPaths.ThemeArtCache"/> per theme and hue shift, so a later
/// start loads it from disk instead of scaling the banner again.
/// </summary>
public static class ThemeArt
{
    private const int CardWidth = 480;
    private static readonly Dictionary<string, BitmapSource> Memory = new(StringComparer.OrdinalIgnoreCase);

    private static string CacheFile(string themeId, int hueShift) =>
        Path.Combine(AppPaths.ThemeArtCache, $"{themeId}.{hueShift}.png");

    public static bool IsCached(string themeId, int hueShift) => File.Exists(CacheFile(themeId, hueShift));

    /// <summary>The art from the disk cache, else the copy kept in memory, else a fresh scale of the banner.</summary>
    public static Dictionary<string, BitmapSource> Load(string themeId, int hueShift)
    {
        var art = new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
        BitmapSource? card = null;
        try
        {
            var file = CacheFile(themeId, hueShift);
            if (File.Exists(file))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                card = bitmap;
            }
            else
            {
                lock (Memory)
                {
                    if (!Memory.TryGetValue(themeId, out card))
                    {
                        card = Scale(ThemeManager.Resolve(themeId).Banner);
                        if (card is not null) Memory[themeId] = card;
                    }
                }
            }
        }
        catch (Exception)
        {
            card = null;
        }

        if (card is not null)
        {
            if (!card.IsFrozen) card.Freeze();
            art["Image.ThemeCard"] = card;
        }
        return art;
    }

    /// <summary>Writes the card art of the theme to the disk cache.</summary>
    public static void BuildCache(string themeId, int hueShift)
    {
        var card = Scale(ThemeManager.Resolve(themeId).Banner) ?? throw new InvalidOperationException("theme banner missing");
        Directory.CreateDirectory(AppPaths.ThemeArtCache);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(card));
        var file = CacheFile(themeId, hueShift);
        using (var stream = File.Create(file + ".tmp")) encoder.Save(stream);
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>Drops the in-memory copy once the disk cache holds the art.</summary>
    public static void Forget(string themeId)
    {
        lock (Memory) Memory.Remove(themeId);
    }

    private static BitmapSource? Scale(string banner)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri($"pack://application:,,,/Assets/UI/{banner}", UriKind.Absolute);
        bitmap.DecodePixelWidth = CardWidth;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
