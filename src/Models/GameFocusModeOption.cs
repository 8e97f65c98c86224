/*
 * Describes the selectable game focus modes as records pairing each GameFocusMode value with a
 * localized name, description and accent colour. Defaults holds the three regular choices, Extreme
 * sits outside that list, and Resolve maps any mode value back to one of these options.
 */
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record GameFocusModeOption(GameFocusMode Mode, string Name, string Description, string AccentHex)
{
    /// <summary>
    /// Each read builds a new list with freshly localized texts. Index 1, the Balanced entry, is
    /// the fallback Resolve uses, so the order of this list matters.
    /// </summary>
    public static IReadOnlyList<GameFocusModeOption> Defaults =>
    [
        new GameFocusModeOption(GameFocusMode.Off, Lang.T("Только мониторинг", "Monitoring only"), Lang.T("Показывает реальные показатели без изменения процессов.", "Shows the real numbers without touching any process."), "#8B96B4"),
        new GameFocusModeOption(GameFocusMode.Balanced, Lang.T("Сбалансированный", "Balanced"), Lang.T("Даёт игре приоритет и мягко снижает влияние фона.", "Gives the game priority and gently reduces background impact."), "#35DEFF"),
        new GameFocusModeOption(GameFocusMode.Max, Lang.T("Максимум", "Maximum"), Lang.T("Максимально ускоряет отклик CPU, отдаёт приоритет игре и сильнее разгружает фон.", "Pushes CPU response to the limit, prioritises the game and clears more of the background."), "#FF4FD8")
    ];

    /// <summary>Отдельный режим <see cref="GameFocusMode.Extreme"/>: не входит в <see cref="Defaults"/>,
    /// но возвращается из <see cref="Resolve"/> для этого режима.</summary>
    public static GameFocusModeOption Extreme => new(
        GameFocusMode.Extreme,
        Lang.T("Экстрим", "Extreme"),
        Lang.T("Самый агрессивный обратимый игровой режим: HighQoS, быстрые ядра, максимум питания и жёсткий контроль безопасного фона.", "The most aggressive reversible game mode: HighQoS, fast cores, maximum power and tight control of the safe background."),
        "#FF4F78");

    /// <summary>
    /// Extreme returns the separate option. A value found in Defaults returns its entry, and any
    /// value matching none of them falls back to Balanced.
    /// </summary>
    public static GameFocusModeOption Resolve(GameFocusMode mode) =>
        mode == GameFocusMode.Extreme ? Extreme : Defaults.FirstOrDefault(item => item.Mode == mode) ?? Defaults[1];
}
