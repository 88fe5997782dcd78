/*
 * Names one content item in one language and the DAM asset IDs it refers to.
 */
namespace EPiServer.Cms.DamIntegration.UI.DataAccess;

internal class DamTrackingNewItem
{
    public required ContentReference ContentLink { get; set; }
    public required int LanguageBranchId { get; set; }
    public required IEnumerable<Guid> DamAssetIDs { get; set; }
}
