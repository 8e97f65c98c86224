using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;
using AlveRex.Services;
using AlveRex.Stubs;

namespace AlveRex.Tests;

public class CloudTests
{
    /// <summary>
    /// An empty url gives a bridge with no server, used for the offline cases.
    /// </summary>
    private static MelbeVelCloudBridge Bridge(string url) => new(AppBrand.Version, AppPaths.Root, url);

    [Fact]
    public async Task TheServerRefusesKeyAndTrialAndTheTierStaysFree()
    {
        using var server = new CloudServerStub();
        var license = new LicenseService(new LogService(), Bridge(server.BaseUrl));

        // A stub made with no arguments refuses every key and every trial.
        var result = await license.ActivateAsync("AAAA-BBBB-CCCC-DDDD");
        Assert.False(result.Success);
        Assert.Equal("invalid_key", result.ErrorCode);
        Assert.False(await license.TryStartTrialAsync());
        Assert.Equal(TrialState.Unavailable, license.LoadTrial().State);
        Assert.Equal(AccessTier.Free, license.CurrentTier);
        // A refused activation must leave no license file behind.
        Assert.False(File.Exists(AppPaths.LicenseFile));
    }

    /// <summary>
    /// Each kind spoils the file in one way; reason is a fragment of the failure text expected for
    /// it.
    /// </summary>
    [Theory]
    [InlineData("no-key", "открытого ключа")]
    [InlineData("unsigned", "не задан")]
    [InlineData("tampered", "не задан")]
    [InlineData("other-key", "не задан")]
    [InlineData("own-key", "не задан")]
    [InlineData("garbage", "не читается")]
    public void ALicenseFileThatDoesNotVerifyIsRefused(string kind, string reason)
    {
        // The key written into the data folder is the test's own: only the fingerprint built into the program is trusted.
        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // "other-key" signs with this key while the key file holds serverKey, so the signature
        // cannot verify.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload carries this machine's hash, so a device mismatch cannot be why it is
        // refused.
        var deviceHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        var payload = JsonSerializer.Serialize(new { licenseId = "L1", edition = "pro", product = "pro", tier = "premium", deviceHash, issuedAt = DateTimeOffset.UtcNow });
        var signature = Convert.ToBase64String((kind == "other-key" ? otherKey : serverKey).SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        Directory.CreateDirectory(AppPaths.Root);
        // "own-key" is signed correctly with the key written here and is still refused with the
        // same reason as a broken signature.
        if (kind != "no-key") File.WriteAllText(AppPaths.LicenseServerPublicKeyFile, serverKey.ExportSubjectPublicKeyInfoPem());
        File.WriteAllText(AppPaths.LicenseFile, kind == "garbage" ? "{ not json" : JsonSerializer.Serialize(new LicenseTokenEnvelope(
            kind == "tampered" ? payload.Replace("\"L1\"", "\"L2\"") : payload, kind == "unsigned" ? "" : signature)));
        try
        {
            var bridge = Bridge("");
            Assert.False(bridge.TryLoadLocalLicense(out var loaded, out var failure));
            Assert.Null(loaded);
            Assert.Contains(reason, failure);
            Assert.Equal(AccessTier.Free, new LicenseService(new LogService(), bridge).CurrentTier);
        }
        finally
        {
            // The files sit in the shared data folder and are removed even when an assertion
            // fails, since other tests expect no license file there.
            File.Delete(AppPaths.LicenseFile);
            File.Delete(AppPaths.LicenseServerPublicKeyFile);
        }
    }

    [Fact]
    public async Task TheCommunityOverviewComesFromTheServerAndFallsBackWhenItIsDown()
    {
        // Not in a using block: the server is stopped midway to reach the fallback.
        var server = new CloudServerStub(activatedUsers: 1234, discordUrl: "https://discord.example/invite");
        var community = new CommunityService(new LogService(), Bridge(server.BaseUrl));

        var overview = await community.GetOverviewAsync();
        Assert.Equal(1234, overview.ActivatedUsers);
        Assert.Equal("https://discord.example/invite", overview.DiscordUrl);
        Assert.NotNull(overview.UpdatedAt);

        server.Dispose();
        // Fallback is one shared instance, so Assert.Same proves the service returned it; a
        // stopped server and a missing url both give it.
        Assert.Same(CommunityOverview.Fallback, await community.GetOverviewAsync());
        Assert.Same(CommunityOverview.Fallback, await new CommunityService(new LogService(), Bridge("")).GetOverviewAsync());
    }

    [Fact]
    public async Task AnUpdateCheckFindsTheNumericallyNewerVersionAndDownloadsItWithProgress()
    {
        // 300 000 random bytes give several progress reports, and a wrong file cannot match by
        // chance.
        var file = RandomNumberGenerator.GetBytes(300_000);
        // Version parts must compare as numbers; compared as text, "8.10.0" would sort below
        // "8.9.0".
        using var server = new CloudServerStub(updateVersion: "8.10.0", updateTitle: "Big update", updateChanges: ["Faster"], updateFile: file);
        var updates = new UpdateService(new LogService(), Bridge(server.BaseUrl));

        var update = await updates.CheckAsync();
        Assert.Equal("8.10.0", update?.Version);
        Assert.True(updates.IsUpdateAvailableMessage(updates.LastCheckMessage));

        var reports = new List<UpdateDownloadProgress>();
        var path = await updates.DownloadAsync(update!, new Recorder(reports.Add));
        Assert.Equal(file, File.ReadAllBytes(path));
        // The last report must be the finished one: 100 percent of the full size.
        Assert.Equal(100, reports[^1].Percent);
        Assert.Equal(file.Length, reports[^1].TotalBytes);
    }

    [Fact]
    public async Task NoUpdateIsOfferedForTheSameVersionOrWithoutAServer()
    {
        // The file is present, so only the equal version keeps this from being an update.
        using var server = new CloudServerStub(updateVersion: AppBrand.Version, updateFile: [1]);
        var current = new UpdateService(new LogService(), Bridge(server.BaseUrl));
        Assert.Null(await current.CheckAsync());
        Assert.False(current.IsUpdateAvailableMessage(current.LastCheckMessage));

        var offline = new UpdateService(new LogService(), Bridge(""));
        Assert.Null(await offline.CheckAsync());
        Assert.False(offline.IsUpdateAvailableMessage(offline.LastCheckMessage));
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which may post to a context, so the list is
    /// complete once DownloadAsync returns.
    /// </summary>
    private sealed class Recorder(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
