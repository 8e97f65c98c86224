using AlveRex.Core;

namespace AlveRex.Services;

public sealed partial class AppServices
{
    internal static string DescribeGameCoreLimit(LivePcSample? sample, double hottestThread,
        double configuredLimit, bool vSync, int refreshHz)
    {
        // A verdict is only given for a fresh sample from a ready foreground game window.
        if (sample is null || !sample.Fresh || !sample.Foreground || !sample.WindowReady)
            return Lang.T("Нужен замер в активной игре.", "Waiting for a foreground game sample.");
        var verdict = FrameCapProbe.Judge(
            sample.Frames.AverageFps, sample.Frames.FrametimeCvPercent,
            vSync ? refreshHz : 0, configuredLimit, vSync);
        if (verdict.Capped)
            return Lang.T($"Срабатывает ограничитель кадров · {verdict.CapFps} FPS", $"Frame rate limit is active · {verdict.CapFps} FPS");
        // A thread is treated as the bottleneck only when one logical core is at 80–100% and the
        // GPU reading is valid and under 85%, e.g. 0.92 thread with GPU 60% qualifies; GPU 97–100%
        // instead indicates a GPU limit.
        if (sample.FrameThreadSaturated && hottestThread >= 0.8 && hottestThread <= 1
            && sample.GpuPercent is >= 0 and < 85)
            return Lang.T($"Кадры ограничены потоком игры · {hottestThread:P0} логического ядра, GPU {sample.GpuPercent:0}%",
                $"Frames are limited by a game thread · {hottestThread:P0} of one logical core, GPU {sample.GpuPercent:0}%");
        if (sample.GpuPercent is >= 97 and <= 100)
            return Lang.T("Вероятен упор в видеокарту · загрузка от 97%.", "Likely GPU-limited · at least 97% utilization.");
        return Lang.T("Однозначное ограничение пока не выявлено.", "No clear limit detected yet.");
    }
}
