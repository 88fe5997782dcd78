/*
 * Pairs a DAM asset ID with the tracking IDs recorded for it.
 */
namespace EPiServer.Cms.DamIntegration.UI.DataAccess;

internal class DamTrackingRemovedItem
{
    public required Guid DamAssetId { get; set; }
    public required IEnumerable<Guid> DamAssetTrackingIDs { get; set; }
}
