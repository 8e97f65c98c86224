/*
 * Maps a license's signed tier, trial flag, product and edition to an AccessTier. Resolve turns an
 * expired license into Free, then turns any combination that IsSupportedSignedTuple rejects into
 * Free, and only then picks the tier. Both methods trim and lower-case every input, and treat a
 * null product or edition as empty.
 */
using System;

namespace AlveRex.Models;

public static class AccessTierPolicy
{
    /// <summary>
    /// Returns true only for the combinations listed below and false for anything else; for
    /// example, product "plus" needs trial false, tier "plus" and edition "plus".
    /// </summary>
    public static bool IsSupportedSignedTuple(string? signedTier, bool trial, string? product, string? edition)
    {
        string normalizedProduct = product?.Trim().ToLowerInvariant() ?? "";
        string normalizedEdition = edition?.Trim().ToLowerInvariant() ?? "";
        string? normalizedSignedTier = signedTier?.Trim().ToLowerInvariant();

        if (normalizedProduct == "plus")
        {
            return !trial && normalizedSignedTier == "plus" && normalizedEdition == "plus";
        }

        // A "plus" tier is rejected for any product other than "plus".
        if (normalizedSignedTier == "plus") return false;

        if (trial)
        {
            return (normalizedProduct is "" or "standard" or "pro") && normalizedEdition == "pro"
                && (normalizedSignedTier is null or "premium" or "free");
        }

        if (normalizedSignedTier is null)
        {
            return IsLegacyPremiumProduct(normalizedProduct) && normalizedEdition == "pro";
        }

        // Only an empty or whitespace tier reaches this check, since null returned above.
        if (string.IsNullOrWhiteSpace(normalizedSignedTier)) return false;

        if (normalizedSignedTier == "premium")
        {
            return IsLegacyPremiumProduct(normalizedProduct) && normalizedEdition == "pro";
        }

        if (normalizedSignedTier == "free")
        {
            // Pattern "or" binds tighter than "&&", so this reads as (product empty or "standard")
            // and (edition empty or "free").
            return normalizedProduct is "" or "standard" && normalizedEdition is "" or "free";
        }

        return false;
    }

    public static AccessTier Resolve(
        string? signedTier,
        bool trial,
        string? product,
        string? edition,
        DateTimeOffset? expiresAt = null,
        DateTimeOffset? now = null)
    {
        // An expiry at or before now gives Free whatever the other inputs are; the now parameter
        // lets a caller fix the clock.
        if (expiresAt is { } expiry && expiry <= (now ?? DateTimeOffset.UtcNow))
            return AccessTier.Free;
        if (!IsSupportedSignedTuple(signedTier, trial, product, edition))
            return AccessTier.Free;

        string normalizedProduct = product?.Trim().ToLowerInvariant() ?? "";
        string normalizedEdition = edition?.Trim().ToLowerInvariant() ?? "";
        string? normalizedSignedTier = signedTier?.Trim().ToLowerInvariant();

        if (normalizedProduct == "plus") return AccessTier.Plus;
        // Trials reaching here passed validation with edition "pro" and are granted Plus.
        if (trial) return AccessTier.Plus;

        if (signedTier is null)
        {
            return IsLegacyPremiumProduct(normalizedProduct) && normalizedEdition == "pro"
                ? AccessTier.Premium
                : AccessTier.Free;
        }

        if (string.IsNullOrWhiteSpace(signedTier)) return AccessTier.Free;

        // After validation, only "free" and "premium" can reach this switch.
        return normalizedSignedTier switch
        {
            "free" => AccessTier.Free,
            "premium" => IsLegacyPremiumProduct(normalizedProduct) && normalizedEdition == "pro"
                ? AccessTier.Premium
                : AccessTier.Free,
            _ => AccessTier.Free
        };
    }

    /// <summary>
    /// An empty product, meaning null or blank input, counts as legacy premium.
    /// </summary>
    private static bool IsLegacyPremiumProduct(string product) =>
        product is "" or "standard" or "pro";
}
