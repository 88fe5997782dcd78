/*
 * Pairs a readable name with a DamAssetType value so that asset types can be offered with labels.
 */
using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI;

internal class AssetType
{
    public AssetType(string name, DamAssetType type)
    {
        Name = name;
        Value = type;
    }

    public string? Name { get; set; }

    public DamAssetType Value { get; set; }
}
