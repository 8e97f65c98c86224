/*
 * Immutable record of one game graphics preset: frame limit, resolution, per-area quality levels
 * and a rendering-mode recommendation, compared by value.
 */
namespace AlveRex.Models;

/// Готовый набор графических настроек игры.
public sealed record OptimizationProfile(
    string Id,
    string Name,
    string Subtitle,
    int FrameRateLimit,
    int ResolutionWidth,
    int ResolutionHeight,
    double ResolutionQuality,
    int ViewDistanceQuality,
    int AntiAliasingQuality,
    int ShadowQuality,
    int GlobalIlluminationQuality,
    int ReflectionQuality,
    int PostProcessQuality,
    int TextureQuality,
    int EffectsQuality,
    int FoliageQuality,
    int ShadingQuality,
    int LandscapeQuality,
    string RenderingModeRecommendation,
    bool Recommended)
{
    /// <summary>
    /// Set only in an object initializer, outside the positional parameters; when left out, it
    /// stays null.
    /// </summary>
    public string PreferredFeatureLevel { get; init; }
}
