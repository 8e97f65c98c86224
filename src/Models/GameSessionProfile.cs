using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// Session defaults for a class of games (the catalog's OptimizationClass). They decide how hard
/// the game itself is prioritised; the focus mode and background rules stay the user's choice.
/// Esports titles also get the high-QoS scheduling hint, which trades power for response.
/// </summary>
public sealed record GameSessionProfile(
    string Id,
    string Name,
    string Summary,
    bool GameProcessPriority,
    bool GameMemoryPriority,
    bool GameHighQos,
    bool GameTrafficPriority)
{
    /// <summary>An unknown or empty class gets the balanced profile.</summary>
    public static GameSessionProfile Resolve(string? optimizationClass) =>
        string.Equals(optimizationClass, "esports", StringComparison.OrdinalIgnoreCase)
            ? new("esports", Lang.T("Киберспорт", "Esports"),
                Lang.T("Максимальный отклик: приоритет процесса, памяти и сети игры, высокий QoS.", "Maximum response: game process, memory and network priority, high QoS."),
                true, true, true, true)
            : new("balanced", Lang.T("Сбалансированный", "Balanced"),
                Lang.T("Приоритет процесса, памяти и сети игры без режима высокого QoS.", "Game process, memory and network priority without the high-QoS mode."),
                true, true, false, true);

    public void ApplyTo(AppSettings settings)
    {
        settings.EnableGameProcessPriority = GameProcessPriority;
        settings.EnableGameMemoryPriority = GameMemoryPriority;
        settings.EnableGameHighQos = GameHighQos;
        settings.EnableGameTrafficPriority = GameTrafficPriority;
    }
}
