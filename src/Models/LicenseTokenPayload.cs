/*
 * Holds license contents: id, edition, product, device hash, issue time and an optional expiry.
 * Trial and Tier sit outside the constructor as init-only extras.
 */
namespace AlveRex.Models;

public sealed record LicenseTokenPayload(
    string LicenseId,
    string Edition,
    string Product,
    string DeviceHash,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt)
{
    public bool Trial { get; init; }

    public string? Tier { get; init; }
}
