namespace AlveRex.Models;

/// <summary>
/// A running process that may be a game, as game discovery found it: what it is (catalog match or
/// guess), how sure the match is, and the window state that ranks the candidates.
/// </summary>
public sealed class GameProcessCandidate
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string GameId { get; set; } = "";
    public string PlatformHint { get; set; } = "";
    public string AntiCheat { get; set; } = "—";
    public string OptimizationClass { get; set; } = "balanced";
    public string Engine { get; set; } = "";
    public long WorkingSetBytes { get; set; }
    public bool IsLikelyGame { get; set; }
    public bool IsKnownGame { get; set; }
    public bool HasVisibleWindow { get; set; }
    public bool IsForeground { get; set; }
    public bool IsMinimized { get; set; }
    public int ConfidenceScore { get; set; }
    public string MatchReason { get; set; } = "";
}
