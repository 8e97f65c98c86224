namespace AlveRex.Models;

/// <summary>
/// A player's own session setup for one game, kept in game-profiles.json under the key
/// GameProfileService builds from the game id and executable path. It holds the session switches
/// only; global choices such as the optimization profile stay global.
/// </summary>
public sealed class SavedGameProfile
{
    public string Key { get; set; } = "";
    public DateTimeOffset UpdatedUtc { get; set; }
    public GameFocusMode GameFocusMode { get; set; }
    public bool EnableGameProcessPriority { get; set; }
    public bool EnableGameHighQos { get; set; }
    public bool EnableGameMemoryPriority { get; set; }
    public bool EnableGameTrafficPriority { get; set; }
    public bool EnableBackgroundTrafficShaper { get; set; }
    public bool EnableSessionSystemBoost { get; set; }
    public bool EnableBackgroundPriorityControl { get; set; }
    public bool EnableBackgroundMemoryPriority { get; set; }
    public int BackgroundThrottleMbps { get; set; }
    public bool EnableStutterHunter { get; set; }
    public bool EnableStutterAutoRescue { get; set; }

    public static SavedGameProfile From(GameProcessCandidate game, AppSettings settings, string key) => new()
    {
        Key = key,
        UpdatedUtc = DateTimeOffset.UtcNow,
        GameFocusMode = settings.GameFocusMode,
        EnableGameProcessPriority = settings.EnableGameProcessPriority,
        EnableGameHighQos = settings.EnableGameHighQos,
        EnableGameMemoryPriority = settings.EnableGameMemoryPriority,
        EnableGameTrafficPriority = settings.EnableGameTrafficPriority,
        EnableBackgroundTrafficShaper = settings.EnableBackgroundTrafficShaper,
        EnableSessionSystemBoost = settings.EnableSessionSystemBoost,
        EnableBackgroundPriorityControl = settings.EnableBackgroundPriorityControl,
        EnableBackgroundMemoryPriority = settings.EnableBackgroundMemoryPriority,
        BackgroundThrottleMbps = settings.BackgroundThrottleMbps,
        EnableStutterHunter = settings.EnableStutterHunter,
        EnableStutterAutoRescue = settings.EnableStutterAutoRescue,
    };

    public void ApplyTo(AppSettings settings)
    {
        settings.GameFocusMode = GameFocusMode;
        settings.EnableGameProcessPriority = EnableGameProcessPriority;
        settings.EnableGameHighQos = EnableGameHighQos;
        settings.EnableGameMemoryPriority = EnableGameMemoryPriority;
        settings.EnableGameTrafficPriority = EnableGameTrafficPriority;
        settings.EnableBackgroundTrafficShaper = EnableBackgroundTrafficShaper;
        settings.EnableSessionSystemBoost = EnableSessionSystemBoost;
        settings.EnableBackgroundPriorityControl = EnableBackgroundPriorityControl;
        settings.EnableBackgroundMemoryPriority = EnableBackgroundMemoryPriority;
        settings.BackgroundThrottleMbps = BackgroundThrottleMbps;
        settings.EnableStutterHunter = EnableStutterHunter;
        settings.EnableStutterAutoRescue = EnableStutterAutoRescue;
    }
}
