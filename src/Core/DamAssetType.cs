/*
 * The kinds of library asset: image, video or raw file.
 */
namespace EPiServer.Cms.DamIntegration.UI.Core;

public enum DamAssetType
{
    Image,
    Video,
    RawFile
}
