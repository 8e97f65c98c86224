/*
 * Data shapes for the DPI bypass and Telegram proxy screens: the strategies that can be chosen,
 * status snapshots of each feature, and the outcome of an action on them.
 */
namespace AlveRex.Models;

public sealed class DpiStrategyOption
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Script { get; init; } = "";
    public bool Recommended { get; init; }

    /// <summary>
    /// Depends only on Recommended and is fixed Russian text, not passed through Lang.T.
    /// </summary>
    public string Description => Recommended ? "Рекомендуемый вариант" : "Альтернативный вариант";
}

/// <summary>
/// The defaults describe a bypass that is not started and use the same grey hex as the no-network
/// state.
/// </summary>
public sealed class DpiBypassSnapshot
{
    public bool Installed { get; init; }
    public bool Active { get; init; }
    public string StrategyName { get; init; } = "Не запущено";
    public string StatusText { get; init; } = "Готов к подключению";
    public string DetailText { get; init; } = "Для Discord и YouTube";
    public string AccentHex { get; init; } = "#7D809A";
}

public sealed class TelegramProxySnapshot
{
    public bool Installed { get; init; }
    public bool Active { get; init; }
    public string Version { get; init; } = "";
    public string StatusText { get; init; } = "Готов к настройке";
    public string DetailText { get; init; } = "Работает только на этом ПК";
    public string AccentHex { get; init; } = "#7D809A";
}

/// <summary>
/// RequiresElevation is reported separately from Success, so a failed action can say whether more
/// rights are needed.
/// </summary>
public sealed record ConnectivityActionResult(bool Success, bool RequiresElevation, string Message);
