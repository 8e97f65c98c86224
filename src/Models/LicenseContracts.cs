/*
 * Immutable record shapes for license activation, public-key, status and discovery messages, plus
 * the online check result and endpoint base URL; only LicenseOnlineCheckResult is public, the
 * others stay internal to the assembly.
 */
namespace AlveRex.Models;

internal sealed record LicenseActivationResponse(
    bool Ok,
    string? Message,
    string? ErrorCode,
    string? Payload,
    string? Signature);

internal sealed record LicensePublicKeyResponse(
    bool Ok,
    string? Algorithm,
    string? PublicKeyPem,
    string? FingerprintSha256);

/// <summary>
/// ErrorCode is null unless a caller supplies one.
/// </summary>
public sealed record LicenseOnlineCheckResult(LicenseOnlineState State, string Message, string? ErrorCode = null);

/// <summary>
/// Callers that omit Product get the value "pro".
/// </summary>
internal sealed record LicenseStatusRequest(string LicenseId, string DeviceId, string AppVersion, string Product = "pro");

internal sealed record LicenseStatusResponse(
    bool Ok,
    string? Status,
    string? Message,
    string? ErrorCode,
    string? Plan,
    DateTimeOffset? ExpiresAt);

internal sealed record LicenseEndpointOptions(string BaseUrl);

internal sealed record LicenseDiscoveryResponse(string Service, int Version, int Port);
