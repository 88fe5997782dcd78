/*
 * Pairs the trackings to add with the obsolete trackings to remove.
 */
using EPiServer.Cms.DamIntegration.UI.DataAccess;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal sealed record DamTrackingDiff(IReadOnlyList<DamTrackingNewItem> NewItems, IReadOnlyList<DamTrackingRemovedItem> RemovedItems);
}
