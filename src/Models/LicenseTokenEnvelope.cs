/*
 * Holds a license token as a payload string paired with its signature string.
 */
namespace AlveRex.Models;

public sealed record LicenseTokenEnvelope(string Payload, string Signature);
