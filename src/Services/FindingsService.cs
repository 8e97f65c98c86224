using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// "Found on your PC": one line per problem read from this machine — memory (channels, rated speed,
/// and the EternalScore memory factor when it hurts), the power plan (processor cap, boost off) and
/// a measured mouse polling rate under 500 Hz. Nothing is guessed from model names.
/// </summary>
public static class FindingsService
{
    public static IReadOnlyList<string> Collect(EternalScoreResult score, HeadroomSnapshot headroom, MousePollingResult mouse)
    {
        var findings = new List<string>();
        if (headroom.SingleChannelSuspected)
            findings.Add(Lang.T($"Память в одном канале: один модуль на {headroom.MemorySlotCount} слотов — вторая планка удвоит пропускную способность.",
                $"Memory runs in a single channel: one module for {headroom.MemorySlotCount} slots — a second module doubles the bandwidth."));
        if (headroom.MemoryBelowRatedProfile)
            findings.Add(Lang.T($"Память работает на {headroom.RamConfiguredMhz} МГц вместо заявленных {headroom.RamRatedMhz} МГц — профиль XMP/EXPO в BIOS не включён.",
                $"Memory runs at {headroom.RamConfiguredMhz} MHz instead of the rated {headroom.RamRatedMhz} MHz — the XMP/EXPO profile is off in the BIOS."));
        if (score.Factors.FirstOrDefault(factor => factor.Id == "memory") is { Severity: ScoreSeverity.Problem, HasProblem: true } memory)
            findings.Add($"{memory.Title}: {memory.Problem}");
        if (headroom.ProcessorCapped)
            findings.Add(Lang.T($"Схема питания ограничивает процессор {headroom.ProcessorMaximumPercent}% от максимума.",
                $"The power plan caps the processor at {headroom.ProcessorMaximumPercent}% of its maximum."));
        if (headroom.BoostDisabled)
            findings.Add(Lang.T("В схеме питания выключен турборежим процессора.", "The power plan has processor boost turned off."));
        if (mouse.Measured && mouse.NearestStandardHz is > 0 and < 500)
            findings.Add(Lang.T($"Мышь опрашивается {mouse.Hz} раз в секунду: движение ждёт в среднем {mouse.AverageWaitMs:0.#} мс. 1000 Гц в программе мыши сократит это до 0,5 мс.",
                $"The mouse is polled {mouse.Hz} times a second: a movement waits {mouse.AverageWaitMs:0.#} ms on average. 1000 Hz in the mouse software cuts that to 0.5 ms."));
        return findings;
    }
}
