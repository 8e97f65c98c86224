using System.Text.Json.Nodes;

namespace AlveRex.Services;

/// <summary>
/// Read-only view of OBS's WebSocket server configuration.
/// Mirrors <c>obs-websocket</c>'s portions of <c>config.json</c>.
/// </summary>
public sealed record ObsWebSocketConfig(
    bool Enabled,
    int  Port,
    bool AuthRequired,
    string Password)
{
    public const int DefaultPort = 4455;

    /// <summary>Sentinel returned when OBS hasn't been installed / config is missing.</summary>
    public static ObsWebSocketConfig Missing { get; } = new ObsWebSocketConfig(false, 0, false, "");

    public static ObsWebSocketConfig Parse(string json)
    {
        try
        {
            // Valid JSON that is not an object makes AsObject throw, and a wrong-typed field makes
            // GetValue throw; both land in the catch and yield Missing.
            var obj = JsonNode.Parse(json)?.AsObject();
            if (obj is null) return Missing;

            bool enabled = obj["server_enabled"]?.GetValue<bool>() ?? false;
            int  port    = obj["server_port"]?.GetValue<int>()    ?? 0;
            bool auth    = obj["auth_required"]?.GetValue<bool>() ?? false;
            string pw    = obj["server_password"]?.GetValue<string>() ?? "";

            // A missing, zero or negative port falls back to DefaultPort, so a parsed config never
            // has port 0; only Missing does, which lets callers tell the two apart.
            return new ObsWebSocketConfig(enabled, port > 0 ? port : DefaultPort, auth, pw);
        }
        catch
        {
            return Missing;
        }
    }
}
