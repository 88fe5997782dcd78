/*
 * Repository contract that joins the stored tracking links with the library. It computes their
 * diff, and it adds or removes one link at a time.
 */
using EPiServer.Core;

namespace EPiServer.Cms.DamIntegration.UI.Internal;

/// <summary>
/// Implemented in order to be able to track (synchronize) the local content with DAM.
/// </summary>
internal interface IDamTrackingRepository
{
    /// <summary>
    /// Gets the diff between the database and DAM.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A <see cref="DamTrackingDiff"/> object with the number of assets deleted and updated.</returns>
    Task<DamTrackingDiff> GetTrackingDiffAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Removal is keyed by the tracking id alone, not by content item or asset.
    /// </summary>
    Task UntrackAssetAsync(Guid damAssetTrackingId, CancellationToken cancellationToken);

    /// <summary>
    /// Stores both the asset id and the tracking id. The tracking id is the key that
    /// UntrackAssetAsync later needs.
    /// </summary>
    Task TrackAssetAsync(ContentReference contentLink, int languageBranchId, Guid damAssetId, Guid damAssetTrackingId, CancellationToken cancellationToken);
}
