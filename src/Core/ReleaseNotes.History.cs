namespace AlveRex.Core;

public static partial class ReleaseNotes
{
    public sealed record Entry(string SummaryRu, string SummaryEn, IReadOnlyList<string> Changes);

    /// <summary>The notes of each version of this program, keyed by its exact version text.</summary>
    public static IReadOnlyDictionary<string, Entry> History => new Dictionary<string, Entry>
    {
        [AppBrand.Version] = new(
            "Оптимизатор ПК и игр: проверка системы, обратимые настройки, игровые сессии и замеры.",
            "A PC and game optimizer: system scan, reversible tweaks, game sessions and measurements.",
            [
                Lang.T("Проверка ПК и рекомендации по настройке", "PC scan and tuning recommendations"),
                Lang.T("Обратимые настройки Windows и игр", "Reversible Windows and game tweaks"),
                Lang.T("Игровые сессии с живой подстройкой", "Game sessions with live tuning"),
                Lang.T("Замер результата по времени кадров", "The result measured from frame-time captures"),
                Lang.T("Возврат исходного состояния системы", "The initial state of the system restored"),
            ]),
    };
}
