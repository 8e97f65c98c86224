/*
 * Carries the key, device id and app version sent for activation, with the product defaulting to
 * "pro".
 */
namespace AlveRex.Models;

internal sealed record LicenseActivationRequest(
    string Key,
    string DeviceId,
    string AppVersion,
    string Product = "pro");
