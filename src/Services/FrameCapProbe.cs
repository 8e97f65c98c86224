using System.Globalization;
using AlveRex.Core;

namespace AlveRex.Services;

/// <summary>Which limiter holds the frame rate, and at how many frames per second.</summary>
public sealed record FrameCapVerdict(FrameCapKind Kind, int CapFps)
{
    public bool Capped => Kind != FrameCapKind.None;
}

/// <summary>
/// Tells a frame rate held by a limiter (the game's own cap, VSync or the refresh rate) from one
/// the hardware gives: a limiter keeps the average at the cap with steady frame times.
/// </summary>
public static class FrameCapProbe
{
    /// <summary>Within 3% of the cap counts as sitting on it.</summary>
    private const double CapTolerance = 0.03;
    /// <summary>A limiter paces frames evenly; frame times varying more than this are not capped.</summary>
    private const double SteadyCvPercent = 15;

    /// <summary>
    /// The frame rate limit and VSync switch an Unreal game keeps in its GameUserSettings.ini
    /// section. A missing file, section or value reads as no limit and VSync off.
    /// </summary>
    public static (double Fps, bool VSync) ReadUnrealLimits(string? configPath, string? settingsSection)
    {
        if (string.IsNullOrWhiteSpace(configPath) || string.IsNullOrWhiteSpace(settingsSection) || !File.Exists(configPath)) return default;
        try
        {
            var ini = IniDocument.Load(configPath);
            double.TryParse(ini.Get(settingsSection, "FrameRateLimit"), NumberStyles.Float, CultureInfo.InvariantCulture, out var fps);
            return (fps > 0 && double.IsFinite(fps) ? fps : 0, string.Equals(ini.Get(settingsSection, "bUseVSync"), "True", StringComparison.OrdinalIgnoreCase));
        }
        catch { return default; }
    }

    /// <summary>
    /// The lowest active cap the measured average sits on with steady frame times. refreshCap is the
    /// refresh rate when VSync holds the game to it, otherwise 0; configuredLimit 0 means none.
    /// </summary>
    public static FrameCapVerdict Judge(double averageFps, double frametimeCvPercent, int refreshCap, double configuredLimit, bool vSync)
    {
        if (!(averageFps > 0) || !(frametimeCvPercent <= SteadyCvPercent)) return new(FrameCapKind.None, 0);
        var caps = new List<(double Fps, FrameCapKind Kind)>();
        if (configuredLimit > 0) caps.Add((configuredLimit, FrameCapKind.GameLimit));
        if (refreshCap > 0) caps.Add((refreshCap, vSync ? FrameCapKind.VSync : FrameCapKind.Refresh));
        foreach (var (fps, kind) in caps.OrderBy(cap => cap.Fps))
            if (Math.Abs(averageFps - fps) <= fps * CapTolerance) return new(kind, (int)Math.Round(fps));
        return new(FrameCapKind.None, 0);
    }
}
