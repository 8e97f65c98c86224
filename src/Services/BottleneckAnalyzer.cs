/*
 * Produces one bottleneck verdict for a PC: a primary kind, secondary kinds, a confidence, a flag
 * for whether it came from a measured run, and a bilingual explanation built with Lang.T. Analyze
 * picks the path. An active stream returns a fixed Streaming verdict at once. Otherwise the loads
 * measured in a usable proof run are tried first, and the hardware and system heuristics are used
 * when that gives nothing. The result then goes through Refine, which can relabel a CPU-bound
 * verdict as a memory-bandwidth limit, and then through WithFrameThread, which can force a
 * CPU-bound verdict. Every method is static and returns a new report, so no state is shared.
 */
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public static class BottleneckAnalyzer
{
    /// <summary>
    /// Refine runs before WithFrameThread. A CpuBound verdict forced by a saturated frame thread is
    /// therefore never relabelled as a bandwidth limit, while a CpuBound verdict that Refine has
    /// already relabelled passes through WithFrameThread unchanged.
    /// </summary>
    public static BottleneckReport Analyze(
        HardwareProfile hardware,
        SystemMetricsSnapshot metrics,
        ProofRun? latestRun,
        StorageInsight storage,
        bool streamActive,
        HeadroomSnapshot? headroom = null,
        bool frameThreadSaturated = false)
    {
        // Refine reads the headroom flags without a null check, so a missing snapshot is replaced
        // here.
        headroom ??= HeadroomSnapshot.Unknown;
        // Streaming returns early and skips Refine and WithFrameThread. It takes its secondary
        // kinds from Secondary, whose thresholds differ from both verdict paths. MeasuredFromProof
        // only records whether a usable run existed; the verdict itself is not derived from that
        // run.
        if (streamActive)
        {
            return new BottleneckReport
            {
                Primary = BottleneckKind.Streaming,
                Secondary = new List<BottleneckKind>(Secondary(hardware, metrics, latestRun, storage)),
                Confidence = 0.9,
                MeasuredFromProof = latestRun?.Usable == true,
                Explanation = Lang.T("Игра и кодировщик делят один процессор и одну видеокарту. Здесь выигрывает баланс: ровный фреймтайм и стабильный стрим, а не максимальный средний FPS.", "The game and the encoder share one CPU and one GPU. Balance wins here: a steady frametime and a stable stream, not a maximum average FPS.")
            };
        }

        // FromProof returns null when the run has neither a CPU nor a GPU load, so the ?? falls
        // back to the system estimate.
        var report = latestRun?.Usable == true
            ? FromProof(latestRun, hardware, storage)
              ?? FromSystem(hardware, metrics, storage)
            : FromSystem(hardware, metrics, storage);

        return WithFrameThread(Refine(report, headroom), metrics, frameThreadSaturated);
    }

    /// <summary>
    /// An in-game measurement does not clear this verdict. A gating thread that is
    /// nearly saturated while total CPU load stays low is reported as CPU-bound.
    /// </summary>
    private static BottleneckReport WithFrameThread(
        BottleneckReport report, SystemMetricsSnapshot metrics, bool frameThreadSaturated)
    {
        // The frame-thread signal only matters when the current verdict does not already point at
        // the CPU, memory or background. In those cases the report is returned untouched.
        if (!frameThreadSaturated ||
            report.Primary is BottleneckKind.CpuBound or BottleneckKind.RamLimited
                            or BottleneckKind.MemoryBandwidthLimited
                            or BottleneckKind.BackgroundLimited)
        {
            return report;
        }

        // A measurement that names the GPU or the VRAM as the ceiling wins over the
        // frame-thread signal.
        if (report.MeasuredFromProof &&
            report.Primary is BottleneckKind.GpuBound or BottleneckKind.VramLimited)
        {
            return report;
        }

        // A Mixed primary is dropped entirely rather than kept as a secondary kind. Any other
        // primary moves to the front of the secondary list. For example, an estimated GpuBound
        // verdict with [StorageLimited] becomes CpuBound with [GpuBound, StorageLimited].
        var demoted = report.Primary == BottleneckKind.Mixed
            ? report.Secondary
            : new[] { report.Primary }.Concat(report.Secondary).Distinct();

        // The confidence is fixed at 0.85 whatever the original verdict claimed. The explanation
        // quotes the current total CPU load from the live metrics, not from the run.
        return new BottleneckReport
        {
            Primary = BottleneckKind.CpuBound,
            Secondary = new List<BottleneckKind>(demoted.Where(kind => kind != BottleneckKind.CpuBound)),
            Confidence = 0.85,
            MeasuredFromProof = report.MeasuredFromProof,
            Explanation =
                Lang.T($"Общая загрузка процессора {metrics.CpuUsagePercent:0}% — низкая, но кадр держит один поток игры, занятый почти целиком. Свободные ядра ему не помогают: работает разгрузка того ядра, на котором он живёт, и фона вокруг него.",
                       $"Total CPU load is a low {metrics.CpuUsagePercent:0}%, but one game thread is gating the frame and is nearly saturated. Free cores do not help it: what works is relieving the core it runs on and the background around it.")
        };
    }

    /// <summary>
    /// Relabels a CPU-bound verdict as MemoryBandwidthLimited when the headroom snapshot reports
    /// single-channel memory, memory below its rated profile, or both.
    /// </summary>
    private static BottleneckReport Refine(BottleneckReport report, HeadroomSnapshot headroom)
    {
        // Only a CPU-labelled verdict can actually be a bandwidth ceiling.
        if (report.Primary != BottleneckKind.CpuBound)
        {
            return report;
        }

        var suspected = headroom.SingleChannelSuspected;
        var underVolted = headroom.MemoryBelowRatedProfile;
        if (!suspected && !underVolted)
        {
            return report;
        }

        // The original CpuBound is put first so it stays visible as the leading secondary kind
        // after the relabel.
        var overwrite = new List<BottleneckKind>(report.Secondary);
        overwrite.Insert(0, report.Primary);

        // One sentence covers every cause we actually saw.
        var why = suspected && underVolted
            ? Lang.T($"одна планка вместо двух и частота {headroom.RamConfiguredMhz} МГц вместо заявленных {headroom.RamRatedMhz} МГц",
                     $"one module instead of two, and {headroom.RamConfiguredMhz} MHz instead of the rated {headroom.RamRatedMhz} MHz")
            : suspected
                ? Lang.T("память работает в один канал",
                         "the memory runs in a single channel")
                : Lang.T($"память работает на {headroom.RamConfiguredMhz} МГц вместо заявленных {headroom.RamRatedMhz} МГц",
                         $"the memory runs at {headroom.RamConfiguredMhz} MHz instead of the rated {headroom.RamRatedMhz} MHz");

        // Math.Min caps the confidence without raising it. A measured 0.9 becomes 0.85, while an
        // estimated 0.55 stays 0.55.
        return new BottleneckReport
        {
            Primary = BottleneckKind.MemoryBandwidthLimited,
            Secondary = new List<BottleneckKind>(overwrite
                .Where(kind => kind != BottleneckKind.MemoryBandwidthLimited)
                .Distinct()),
            Confidence = Math.Min(report.Confidence, 0.85),
            MeasuredFromProof = report.MeasuredFromProof,
            Explanation = Lang.T(
                $"Похоже на процессорное ограничение, но {why}. Процессор простаивает в ожидании памяти — разгрузка фона здесь почти ничего не даст, а вторая планка или включённый профиль памяти дадут. Подробности в разделе «Разгон».",
                $"It looks CPU-bound, but {why}. The processor is waiting on memory — unloading the background wins almost nothing here, while a second module or an enabled memory profile does. See the Overclock section.")
        };
    }

    /// <summary>
    /// Builds the verdict from a real measurement taken during a proof run.
    /// </summary>
    private static BottleneckReport? FromProof(ProofRun run, HardwareProfile hardware, StorageInsight storage)
    {
        var metrics = run.Metrics;
        var gpuLoad = metrics.GpuLoadPercent;
        var cpuLoad = metrics.CpuLoadPercent;
        // A usage percentage is used over total times 100. It falls back to 0 when either reading
        // is missing or not positive, so a missing value never triggers a threshold.
        var vramUsedPercent = metrics.VramUsedMb is > 0 && metrics.VramTotalMb is > 0
            ? metrics.VramUsedMb.Value / metrics.VramTotalMb.Value * 100
            : 0;
        var ramUsedPercent = metrics.RamUsedGb is > 0 && metrics.RamTotalGb is > 0
            ? metrics.RamUsedGb.Value / metrics.RamTotalGb.Value * 100
            : 0;
        var secondary = new List<BottleneckKind>();

        // The secondary thresholds sit below the matching primary ones: VRAM 92 against 95, RAM 88
        // against 92, background 220 against 240. At 96% VRAM the kind lands in both places, and
        // Report then strips it from the secondary list.
        if (vramUsedPercent >= 92)
        {
            secondary.Add(BottleneckKind.VramLimited);
        }
        if (ramUsedPercent >= 88)
        {
            secondary.Add(BottleneckKind.RamLimited);
        }
        if (metrics.BackgroundProcessCount >= 220)
        {
            secondary.Add(BottleneckKind.BackgroundLimited);
        }
        if (metrics.PacketLossPercent > 1 || metrics.JitterMs >= 12)
        {
            secondary.Add(BottleneckKind.NetworkSensitive);
        }
        // Storage is flagged when the system drive is not solid-state or when the storage media
        // type mentions HDD.
        if (!hardware.IsSolidStateSystemDrive || storage.MediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase))
        {
            secondary.Add(BottleneckKind.StorageLimited);
        }

        // The checks below run in priority order, and the first match wins. Nearly full VRAM beats
        // GPU saturation, which beats CPU saturation, which beats RAM pressure and then the
        // background count.
        if (vramUsedPercent >= 95)
        {
            return Report(BottleneckKind.VramLimited, secondary, 0.95, true,
                Lang.T($"Во время замера видеопамять была занята на {vramUsedPercent:0}%. Фризы идут от подкачки текстур, а не от процессора.",
                       $"During the run VRAM was {vramUsedPercent:0}% full. The stutter comes from texture paging, not from the CPU."));
        }

        // The relational pattern is false on a null load, so a missing GPU reading never counts as
        // saturation.
        if (gpuLoad is >= 96)
        {
            return Report(BottleneckKind.GpuBound, secondary, 0.95, true,
                Lang.T($"Во время замера видеокарта была загружена на {gpuLoad:0}%, процессор — на {cpuLoad:0}%. Потолок задаёт графика, процессорные твики его не поднимут.",
                       $"During the run the GPU was at {gpuLoad:0}% and the CPU at {cpuLoad:0}%. Graphics set the ceiling, and CPU tweaks will not raise it."));
        }

        // The pattern gpuLoad is < 90 is also false on null. A CPU-bound verdict therefore needs
        // both readings, and a high CPU load with no GPU reading falls through to Mixed.
        if (cpuLoad is >= 80 && gpuLoad is < 90)
        {
            return Report(BottleneckKind.CpuBound, secondary, 0.9, true,
                Lang.T($"Во время замера процессор был загружен на {cpuLoad:0}% при видеокарте {gpuLoad:0}%. Кадры ограничивает процессор — здесь работает разгрузка CPU и фона.",
                       $"During the run the CPU was at {cpuLoad:0}% while the GPU was at {gpuLoad:0}%. The CPU caps the frame rate — relieving the CPU and the background is what wins."));
        }

        if (ramUsedPercent >= 92)
        {
            return Report(BottleneckKind.RamLimited, secondary, 0.9, true,
                Lang.T($"Во время замера оперативная память была занята на {ramUsedPercent:0}%. Windows начинает выгружать данные, отсюда фризы.",
                       $"During the run physical memory was {ramUsedPercent:0}% full. Windows starts paging out, and that is where the stutter comes from."));
        }

        if (metrics.BackgroundProcessCount >= 240)
        {
            return Report(BottleneckKind.BackgroundLimited, secondary, 0.8, true,
                Lang.T($"Ни процессор, ни видеокарта не были загружены под потолок, но в системе работало {metrics.BackgroundProcessCount} процессов. Кадры съедает фон.",
                       $"Neither the CPU nor the GPU was saturated, yet {metrics.BackgroundProcessCount} processes were running. The background is eating the frames."));
        }

        // Null is returned only when both loads are missing. If just one is present, the Mixed
        // text prints the missing one as empty, because interpolation formats null as an empty
        // string.
        if (gpuLoad is null && cpuLoad is null)
        {
            return null;
        }

        return Report(BottleneckKind.Mixed, secondary, 0.7, true,
            Lang.T($"Замер показал процессор {cpuLoad:0}% и видеокарту {gpuLoad:0}% — явного одиночного ограничения нет. План будет умеренным.",
                   $"The run showed the CPU at {cpuLoad:0}% and the GPU at {gpuLoad:0}% — there is no single clear limit. The plan stays moderate."));
    }

    /// <summary>
    /// Estimates a verdict without a measured run, from installed hardware, hardware scores and
    /// current system metrics. Confidence is at most 0.6 and MeasuredFromProof is false, or left
    /// unset for the Unknown result.
    /// </summary>
    private static BottleneckReport FromSystem(HardwareProfile hardware, SystemMetricsSnapshot metrics, StorageInsight storage)
    {
        var secondary = new List<BottleneckKind>();
        // The percentage falls back to 0 when the total is unknown, so only the installed-capacity
        // test can then flag RAM.
        var ramUsed = metrics.TotalRamGb > 0 ? metrics.UsedRamGb / metrics.TotalRamGb * 100 : 0;
        // The drive counts as weak if either the storage insight or the hardware profile mentions
        // HDD.
        var storageWeak = storage.MediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase)
                          || hardware.StorageType.Contains("HDD", StringComparison.OrdinalIgnoreCase);

        if (storageWeak)
        {
            secondary.Add(BottleneckKind.StorageLimited);
        }
        if (metrics.BackgroundProcessCount >= 200)
        {
            secondary.Add(BottleneckKind.BackgroundLimited);
        }
        if (metrics.PacketLossPercent > 1 || metrics.JitterMs >= 12)
        {
            secondary.Add(BottleneckKind.NetworkSensitive);
        }
        // Only known small cards of 4 GB or less are flagged. A value of 0 means the capacity is
        // unknown and is skipped.
        if (hardware.GpuVramGb > 0 && hardware.GpuVramGb <= 4)
        {
            secondary.Add(BottleneckKind.VramLimited);
        }

        // With no CPU or GPU score, nothing can be compared, so an Unknown verdict with confidence
        // 0 is returned. It keeps the secondary kinds collected so far.
        if (hardware.CpuScore <= 0 && hardware.GpuScore <= 0)
        {
            return new BottleneckReport
            {
                Primary = BottleneckKind.Unknown,
                Secondary = secondary,
                Confidence = 0,
                Explanation = Lang.T("Характеристики ещё не собраны. Запустите анализ, чтобы Smart Core построил план под этот ПК.", "The specifications have not been collected yet. Run a scan so Smart Core can build a plan for this PC.")
            };
        }

        // The RAM check comes before the storage and score checks. For example, 8 GB installed
        // gives RamLimited even at 40% use, and 32 GB at 90% use does too.
        if (hardware.RamGb is > 0 and < 12 || ramUsed >= 88)
        {
            return Report(BottleneckKind.RamLimited, secondary, 0.6, false,
                Lang.T($"Установлено {hardware.RamGb:0.#} ГБ памяти, занято {ramUsed:0}%. Памяти меньше, чем нужно современным играм, — это ощущается сильнее любых настроек графики.",
                       $"{hardware.RamGb:0.#} GB of memory is installed and {ramUsed:0}% is in use. That is less than modern games need, and it shows more than any graphics setting."));
        }

        if (storageWeak)
        {
            return Report(BottleneckKind.StorageLimited, secondary, 0.6, false,
                Lang.T("Игры стоят на механическом накопителе: долгие загрузки и подгрузка текстур на лету заметнее, чем разница в настройках графики.",
                       "The games live on a mechanical drive: long loads and on-the-fly texture streaming show more than any graphics setting."));
        }

        // The GPU must lead by more than 6 points. With CPU 50 and GPU 57, 56 < 57 holds and the
        // verdict is CpuBound with a gap of 7. With GPU 56 the check fails.
        if (hardware.CpuScore > 0 && hardware.GpuScore > 0 && hardware.CpuScore + 6 < hardware.GpuScore)
        {
            var gap = hardware.GpuScore - hardware.CpuScore;
            return Report(BottleneckKind.CpuBound, secondary, 0.55, false,
                Lang.T($"{hardware.GpuName.Trim()} сильнее процессора на {gap} пунктов — кадры упрутся в {hardware.CpuName.Trim()}. Точный вывод даст замер Proof Engine.",
                       $"The {hardware.GpuName.Trim()} is {gap} points ahead of the processor, so frames will cap on the {hardware.CpuName.Trim()}. A Proof Engine run gives the exact answer."));
        }

        // The GPU-bound band is wider, needing a CPU lead of more than 8 points. With CPU 60 and
        // GPU 51, 59 < 60 holds. Scores inside the two bands fall through to the background and
        // Mixed checks.
        if (hardware.CpuScore > 0 && hardware.GpuScore > 0 && hardware.GpuScore + 8 < hardware.CpuScore)
        {
            return Report(BottleneckKind.GpuBound, secondary, 0.55, false,
                Lang.T($"{hardware.CpuName.Trim()} с запасом опережает {hardware.GpuName.Trim()} — потолок задаёт графика, процессорные твики почти ничего не изменят.",
                       $"The {hardware.CpuName.Trim()} is comfortably ahead of the {hardware.GpuName.Trim()} — graphics set the ceiling and CPU tweaks change almost nothing."));
        }

        // The primary verdict here needs 220 processes, while 200 is enough to list the background
        // as secondary.
        if (metrics.BackgroundProcessCount >= 220)
        {
            return Report(BottleneckKind.BackgroundLimited, secondary, 0.6, false,
                Lang.T($"Железо сбалансировано, но в системе {metrics.BackgroundProcessCount} процессов. Выигрыш здесь даёт разгрузка, а не тюнинг.",
                       $"The hardware is balanced, but {metrics.BackgroundProcessCount} processes are running. Unloading the system wins here, tuning does not."));
        }

        return Report(BottleneckKind.Mixed, secondary, 0.4, false,
            Lang.T("Явного узкого места по железу нет. Snapshot Proof Engine во время игры покажет, что именно ограничивает кадры.",
                   "There is no obvious hardware bottleneck. A Proof Engine run during the game will show what actually caps the frames."));
    }

    /// <summary>
    /// Used only for the streaming verdict. The lazy sequence is materialised by the List
    /// constructor in Analyze. The VRAM limit here is 6 GB rather than 4. Network sensitivity comes
    /// only from the run's packet loss, and the lifted comparison is false when there is no run.
    /// </summary>
    private static IEnumerable<BottleneckKind> Secondary(
        HardwareProfile hardware, SystemMetricsSnapshot metrics, ProofRun? run, StorageInsight storage)
    {
        if (metrics.BackgroundProcessCount >= 200)
        {
            yield return BottleneckKind.BackgroundLimited;
        }
        if (hardware.GpuVramGb is > 0 and <= 6)
        {
            yield return BottleneckKind.VramLimited;
        }
        if (storage.MediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase))
        {
            yield return BottleneckKind.StorageLimited;
        }
        if (run?.Metrics.PacketLossPercent > 1)
        {
            yield return BottleneckKind.NetworkSensitive;
        }
    }

    /// <summary>
    /// Copies the secondary list into a new list without the primary kind and without duplicates.
    /// This is why the callers can add a kind to the secondary list that may also become the
    /// primary.
    /// </summary>
    private static BottleneckReport Report(
        BottleneckKind primary,
        List<BottleneckKind> secondary,
        double confidence,
        bool measured,
        string explanation) => new()
        {
            Primary = primary,
            Secondary = secondary.Where(kind => kind != primary).Distinct().ToList(),
            Confidence = confidence,
            MeasuredFromProof = measured,
            Explanation = explanation
        };
}
