/*
 * Adapts ICmpLineageClient to IDamAssetTracker by passing asset IDs, tracking IDs, extra data and
 * the cancellation token straight through, with T chosen by the caller as the response type.
 */
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Service;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class DefaultDamAssetTracker : IDamAssetTracker
{
    private ICmpLineageClient _damTrackingClient;

    public DefaultDamAssetTracker(ICmpLineageClient damTrackingClient)
    {
        _damTrackingClient = damTrackingClient;
    }

    public async Task<T> TrackAsync<T>(string assetId, object extraData,
                                       CancellationToken cancellationToken = default)
    {
        return await _damTrackingClient.Track<T>(assetId, extraData, cancellationToken: cancellationToken);
    }

    public async Task<T> UnTrackAsync<T>(string assetId, string trackingId, object extraData,
                                         CancellationToken cancellationToken = default)
    {
        return await _damTrackingClient.UnTrack<T>(assetId, trackingId, extraData, cancellationToken: cancellationToken);
    }
}
