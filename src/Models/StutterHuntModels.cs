using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// One hitch in the game's frames: when it happened, how long the frame took against the running
/// median, and what the machine was doing at that second.
/// </summary>
public sealed record StutterEvent(DateTime AtUtc, double FrameTimeMs, double MedianFrameMs, StutterCause Cause, string Culprit)
{
    public string Text => $"{AtUtc.ToLocalTime():HH:mm:ss} · {FrameTimeMs:0} ms · {StutterHuntText.Cause(Cause)}" + (Culprit.Length > 0 ? $" · {Culprit}" : "");
}

/// <summary>What a stutter hunt found over one game session.</summary>
public sealed record StutterReport(
    string GameName, double MinutesWatched, int FrameCount, int StutterCount, double WorstFrameMs,
    StutterCause MainCause, string MainCulprit, IReadOnlyList<StutterEvent> Events)
{
    public double StuttersPerMinute => MinutesWatched > 0 ? StutterCount / MinutesWatched : 0;

    public string Summary => StutterCount == 0
        ? Lang.T($"{GameName}: за {MinutesWatched:0.#} мин рывков не найдено", $"{GameName}: no stutters in {MinutesWatched:0.#} min")
        : Lang.T($"{GameName}: {StutterCount} рывков за {MinutesWatched:0.#} мин (худший кадр {WorstFrameMs:0} мс). Главная причина: {StutterHuntText.Cause(MainCause)}",
                 $"{GameName}: {StutterCount} stutters in {MinutesWatched:0.#} min (worst frame {WorstFrameMs:0} ms). Main cause: {StutterHuntText.Cause(MainCause)}")
          + (MainCulprit.Length > 0 ? $" · {MainCulprit}" : "");
}

public static class StutterHuntText
{
    public static string Cause(StutterCause cause) => cause switch
    {
        StutterCause.BackgroundCpu => Lang.T("фоновый процесс занял CPU", "a background process took CPU"),
        StutterCause.BackgroundDisk => Lang.T("фоновая нагрузка на диск", "background disk load"),
        StutterCause.MemoryPressure => Lang.T("нехватка памяти и подкачка", "low memory and paging"),
        StutterCause.VramPressure => Lang.T("видеопамять заполнена", "video memory is full"),
        StutterCause.GpuSaturated => Lang.T("упор в GPU", "GPU limit"),
        StutterCause.Network => Lang.T("скачок сетевой задержки", "network latency spike"),
        StutterCause.CpuSaturated => Lang.T("упор в CPU", "CPU limit"),
        _ => Lang.T("причина не определена", "cause unknown")
    };
}
