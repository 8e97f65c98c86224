/*
 * Builds the community overview from the cloud bridge, falling back to a fixed default when the
 * cloud is unavailable, the request fails or the call is cancelled.
 */
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class CommunityService
{
    private readonly LogService _log;
    private readonly MelbeVelCloudBridge _cloud;

    public CommunityService(LogService log, MelbeVelCloudBridge cloud)
    {
        _log = log;
        _cloud = cloud;
    }

    public async Task<CommunityOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var community = await _cloud.GetCommunityAsync(cancellationToken).ConfigureAwait(false);
            // Only the user count, Discord link and update time come from the cloud; ProUsers is
            // always zero and News always comes from the fallback.
            return new CommunityOverview
            {
                ActivatedUsers = community.ActivatedUsers,
                ProUsers = 0,
                DiscordUrl = community.DiscordUrl,
                UpdatedAt = community.UpdatedAt,
                News = CommunityOverview.Fallback.News
            };
        }
        catch (Exception ex) when (ex is MelbeVelCloudBridge.CloudUnavailableException or HttpRequestException or OperationCanceledException)
        {
            // Cancellation is caught as well, so callers get the fallback instead of an exception;
            // other exception types still propagate.
            _log.Warning("Community API unavailable", ex.Message);
            return CommunityOverview.Fallback;
        }
    }
}
