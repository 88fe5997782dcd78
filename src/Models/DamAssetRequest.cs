/*
 * Identifies one DAM asset by ID, with its asset type (raw file by default) and a rendition flag.
 */
using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI.Models
{
    internal record DamAssetRequest
    {
        public required string Id { get; set; }
        public DamAssetType AssetType { get; set; } = DamAssetType.RawFile;
        public bool IsRendition { get; set; }
    }
}
