namespace AlveRex.Core;

public static class AppBrand
{
    /// <summary>
    /// These are const values, so they are compiled into the assemblies that reference them. Those
    /// assemblies need a rebuild after any change.
    /// </summary>
    public const string DisplayName = "melbevel's optimizer";
    public const string ShortName = "melbevel";
    public const string AssemblyName = "AlveRex";
    public const string Version = "8.2.2";
    public const string Tagline = "Free · Plus · Premium";
    public const string LegacyName = "VantaBoost";
    public const string ProLegacyAssemblyName = "AlveRexPro";
    public const string ProductId = "pro";
    public const string LicenseEdition = "PRO";
    public const string UpdateChannel = "standard";
    public const string CommunityApiPath = "/public/v1/overview";

    /// <summary>
    /// SHA-256 (hex) of the licence server's public key as SubjectPublicKeyInfo DER, the form
    /// <c>LicensePublicKeyResponse.FingerprintSha256</c> carries. Only a key file whose key has this
    /// fingerprint is trusted. Empty until the server's key is provisioned, so no licence verifies.
    /// </summary>
    public const string LicenseServerKeyFingerprintSha256 = "";
}
