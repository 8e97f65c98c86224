using System.Text.Json.Nodes;
using AlveRex.Services;

namespace AlveRex.Models;

/// <summary>
/// The zero point: the machine's settings as first found, before this program changed anything.
/// Registry values are RegistryService captures (a "captured" flag plus the raw value); only
/// SchemaVersion 1 is read back.
/// </summary>
public sealed class InitialStateSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string PowerPlanGuid { get; set; } = "";
    public JsonObject GameMode { get; set; } = new();
    public JsonObject GameDvrEnabled { get; set; } = new();
    public JsonObject AppCaptureEnabled { get; set; } = new();
    public JsonObject TimerPolicy { get; set; } = new();
    public JsonObject MmcssSystemResponsiveness { get; set; } = new();
    public JsonObject MmcssGamePriority { get; set; } = new();
    public JsonObject MmcssGameSchedulingCategory { get; set; } = new();
    public JsonObject MemoryIntegrity { get; set; } = new();
    public MouseAccelerationSnapshot? MouseAcceleration { get; set; }
    public WindowsAnimationSnapshot? WindowsAnimations { get; set; }
    public NetworkTuningSnapshot? Network { get; set; }
    public VpnMtuActionSnapshot? Vpn { get; set; }
    public List<InitialGameFileSnapshot> GameFiles { get; set; } = [];
}
