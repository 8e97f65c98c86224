using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// How far two runs of one game differ with nothing changed, per metric key ("average_fps",
/// "low_1", ...), in percent. It holds for one game and methodology; with no calibration yet,
/// Calibrations is 0 and every spread reads 0.
/// </summary>
public sealed class ProofNoiseFloor
{
    public string GameExecutable { get; init; } = "";
    public string GameName { get; init; } = "";
    public ProofMethodology Methodology { get; init; } = ProofMethodology.Default;
    public int Calibrations { get; init; }
    public Dictionary<string, double> SpreadPercent { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public double AverageFpsSpread => SpreadPercent.TryGetValue("average_fps", out var spread) ? spread : 0;

    public string SummaryText => Calibrations <= 0
        ? Lang.T("Шум замера ещё не измерен: без калибровки малое изменение нельзя отличить от случайного.",
            "Measurement noise has not been measured yet: without a calibration a small change cannot be told from chance.")
        : Lang.T($"Шум замера {GameName}: ±{AverageFpsSpread:0.#}% по среднему FPS. Изменение меньше этого — шум, а не результат.",
            $"Measurement noise for {GameName}: ±{AverageFpsSpread:0.#}% on average FPS. A change smaller than that is noise, not a result.");
}
