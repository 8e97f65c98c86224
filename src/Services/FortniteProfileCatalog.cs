using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// The graphics profiles (Unreal scalability levels 0–3, frame cap, render mode) that the game
/// plugins offer, fitted to the scanned machine: the display's resolution and refresh rate set
/// the resolution and frame caps, video memory caps texture quality, and the weakest part of the
/// machine decides which profile is recommended. Ids match ProfilePolicyService.
/// </summary>
public sealed class FortniteProfileCatalog(LogService log)
{
    private const int FallbackWidth = 1920, FallbackHeight = 1080, FallbackRefresh = 60;

    public IReadOnlyList<OptimizationProfile> Load(HardwareProfile? hardware = null)
    {
        bool knownScreen = hardware is { ScreenWidth: > 0, ScreenHeight: > 0 };
        int width = knownScreen ? hardware!.ScreenWidth : FallbackWidth;
        int height = knownScreen ? hardware!.ScreenHeight : FallbackHeight;
        int refresh = hardware?.RefreshRate > 0 ? hardware.RefreshRate : FallbackRefresh;
        // Unknown video memory (0) leaves textures as the profile sets them.
        double vram = hardware?.GpuVramGb ?? 0;
        int maxTexture = vram <= 0 ? 3 : vram < 3 ? 0 : vram < 5 ? 1 : vram < 8 ? 2 : 3;
        // A weak graphics card or too little memory needs frames more than picture.
        bool weak = hardware is not null && (hardware.GpuScore is > 0 and < 45 || hardware.RamGb is > 0 and < 12);
        string recommended = weak ? "maximum-fps" : "competitive";
        string performance = Lang.T("Performance — лёгкий рендер, больше кадров", "Performance — light renderer, more frames");

        OptimizationProfile Make(string id, string name, string subtitle, int cap, double resolution, int[] q, string rendering, string featureLevel)
            => new(id, name, subtitle, cap, width, height, resolution, q[0], q[1], q[2], q[3], q[4], q[5], Math.Min(q[6], maxTexture), q[7], q[8], q[9], q[10],
                rendering, id == recommended) { PreferredFeatureLevel = featureLevel };

        // An empty feature level leaves the renderer to the player. Quality order: view distance, anti-aliasing, shadows, global illumination, reflections,
        // post-processing, textures, effects, foliage, shading, landscape.
        var profiles = new List<OptimizationProfile>
        {
            Make("maximum-fps", Lang.T("Максимум FPS", "Maximum FPS"), Lang.T("Без ограничения кадров, минимум эффектов", "Uncapped frames, minimum effects"),
                0, weak ? 85 : 100, [2, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0], performance, FortniteConfigService.PerformanceFeatureLevel),
            Make("competitive", Lang.T("Минимальный Ping", "Minimum ping"), Lang.T("Чистая картинка и дальняя прорисовка для боя", "Clear picture and far view distance for fights"),
                0, 100, [3, 0, 0, 0, 0, 0, 2, 0, 0, 1, 1], performance, FortniteConfigService.PerformanceFeatureLevel),
            Make("competitive-vrr", Lang.T("Минимальный Ping + VRR", "Minimum ping + VRR"), Lang.T($"Кадры чуть ниже {refresh} Гц, чтобы остаться в окне VRR", $"Frames just under {refresh} Hz to stay inside the VRR window"),
                Math.Max(48, refresh - 3), 100, [3, 0, 0, 0, 0, 0, 2, 0, 0, 1, 1], performance, FortniteConfigService.PerformanceFeatureLevel),
            Make("balanced", Lang.T("Сбалансированный", "Balanced"), Lang.T($"Средние настройки, {refresh} кадров под монитор", $"Medium settings, {refresh} frames to match the display"),
                refresh, 100, [3, 2, 1, 1, 1, 1, 2, 1, 1, 2, 2], Lang.T("DirectX 11 — стабильный кадр", "DirectX 11 — steady frames"), ""),
            Make("quality", Lang.T("Качество", "Quality"), Lang.T("Высокие настройки, кадры до 120", "High settings, frames up to 120"),
                Math.Min(refresh, 120), 100, [3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3], Lang.T("DirectX 12 — полная картинка", "DirectX 12 — the full picture"), "")
        };
        log.Info(Lang.T("Профили графики подобраны", "Graphics profiles fitted"),
            $"{width}×{height} · {refresh} Hz · VRAM {vram:0.#} GB · {recommended}");
        return profiles;
    }
}
