using System.Text.Json.Nodes;

namespace AlveRex.Models;

/// <summary>
/// One journal entry of the stability guard: what a boost action changed, in which session, and
/// which process owns the change.
/// </summary>
public sealed class BoostSnapshot
{
    public string ActionId { get; set; } = "";

    /// <summary>
    /// BoostScope name, e.g. "Session" or "Persistent".
    /// </summary>
    public string Scope { get; set; } = "";

    public string SessionId { get; set; } = "";

    public int OwnerProcessId { get; set; }

    /// <summary>
    /// Stamped when the entry is created; the journal keeps it, so a later rollback or
    /// verification can name this exact apply.
    /// </summary>
    public DateTimeOffset AppliedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The runner's own restore data, handed back to its Verify and Rollback.
    /// </summary>
    public JsonObject Payload { get; set; } = new();

    /// <summary>
    /// True once the change passed its read-back verification.
    /// </summary>
    public bool Committed { get; set; }

    /// <summary>
    /// True while the change is a trial that still has to prove itself.
    /// </summary>
    public bool VerificationPending { get; set; }
}
