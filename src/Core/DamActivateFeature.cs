/*
 * Models an on/off DAM feature tied to one asset type, with one subclass each for images, videos
 * and raw files. Each subclass takes its Name from its enum value in lower case, so
 * DamAssetType.RawFile becomes "rawfile". Every subclass also carries the same Type label,
 * "DamActivateFeature", because this constructor always passes nameof(DamActivateFeature) to the
 * base. The IsActivated flag is whatever the caller supplies; nothing here checks it against a
 * store.
 */
namespace EPiServer.Cms.DamIntegration.UI.Core;

/// <summary>
/// Represents a DAM feature that can be activated or deactivated.
/// </summary>
public class DamActivateFeature : DamFeature
{
    /// <summary>
    /// Gets or sets a value indicating whether the DAM feature is activated.
    /// </summary>
    public bool IsActivated { get; set; }

    /// <summary>
    /// Gets or sets the asset type associated with this feature.
    /// </summary>
    public DamAssetType AssetType { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DamActivateFeature"/> class.
    /// </summary>
    /// <param name="name">The name of the DAM feature.</param>
    /// <param name="assetType">The asset type for this feature.</param>
    /// <param name="isActivated">Indicates whether the feature is activated.</param>
    public DamActivateFeature(string name, DamAssetType assetType, bool isActivated) : base(name, nameof(DamActivateFeature))
    {
        // Both properties stay settable after construction, but Name is fixed when the object is
        // built and does not follow a later change to AssetType.
        IsActivated = isActivated;
        AssetType = assetType;
    }
}

/// <summary>
/// DAM image asset feature.
/// </summary>
public class DamImageAssetFeature : DamActivateFeature
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DamImageAssetFeature"/> class.
    /// </summary>
    public DamImageAssetFeature(bool isActivated) : base(DamAssetType.Image.ToString().ToLowerInvariant(), DamAssetType.Image, isActivated) { }
}

/// <summary>
/// DAM video asset feature.
/// </summary>
public class DamVideoAssetFeature : DamActivateFeature
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DamVideoAssetFeature"/> class.
    /// </summary>
    public DamVideoAssetFeature(bool isActivated) : base(DamAssetType.Video.ToString().ToLowerInvariant(), DamAssetType.Video, isActivated) { }
}

/// <summary>
/// DAM raw file asset feature.
/// </summary>
public class DamRawFileAssetFeature : DamActivateFeature
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DamRawFileAssetFeature"/> class.
    /// </summary>
    public DamRawFileAssetFeature(bool isActivated) : base(DamAssetType.RawFile.ToString().ToLowerInvariant(), DamAssetType.RawFile, isActivated) { }
}
