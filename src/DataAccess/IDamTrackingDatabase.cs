/*
 * Storage contract for tracking rows. Each row ties a content item and language branch to an asset
 * id and a tracking id. Untracking goes by tracking id alone, and the tracked check goes by
 * content, branch and asset.
 */
using EPiServer.Core;

namespace EPiServer.Cms.DamIntegration.UI.DataAccess;

/// <summary>
/// Represents abstraction layer to the database where the track is saved.
/// </summary>
internal interface IDamTrackingDatabase
{
    Task TrackAssetAsync(ContentReference contentLink, int languageBranchId, Guid damAssetId, Guid damAssetTrackingId, CancellationToken cancellationToken);
    Task<IReadOnlyList<TrackedRow>> GetTrackedRowsAsync(CancellationToken cancellationToken);
    Task UntrackAssetAsync(Guid damAssetTrackingId, CancellationToken cancellationToken);
    Task<bool> IsItemTrackedAsync(ContentReference contentLink, int languageBranchId, Guid damAssetId, CancellationToken cancellationToken);
}
