/*
 * Holds an activation outcome: a success flag, a message, an optional error code and an optional
 * license payload.
 */
namespace AlveRex.Models;

public sealed record LicenseActivationResult(
    bool Success,
    string Message,
    string? ErrorCode = null,
    LicenseTokenPayload? License = null);
