/*
 * Holds the DAM picker UI settings that are bound from configuration. These cover the library
 * endpoint and picker path, the SSO and navigation values, the root folder settings, the content
 * source key for each asset type, and a telemetry switch. Every property has an initializer, so a
 * missing or empty section still yields a working endpoint, picker path and source key map. The
 * SSO, navigation and root folder strings fall back to empty, RootFolderForTypes stays null, and
 * tracking stays off.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Core;

namespace EPiServer.Cms.DamIntegration.UI;

/// <summary>
/// Represents the configuration for the DAM UI, including the endpoint URL, the picker path and the navigation URL.
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Used in configuration binding.")]
public class DamUIOptions
{
    /// <summary>
    /// Colon-separated path of the configuration section that these options are read from. Any key
    /// absent from that section keeps the value from its property initializer.
    /// </summary>
    internal const string ConfigSectionPath = "Optimizely:Cms:DamUI";

    /// <summary>
    /// API endpoint for the DAM that will be communicating with
    /// </summary>
    public Uri Endpoint { get; set; } = new Uri("https://cmp.optimizely.com");

    /// <summary>
    ///  Gets or sets the path to the library picker in CMP
    /// </summary>
    public string Path { get; set; } = "/cloud/library-picker";

    /// <summary>
    /// Sso id which is used for SSO integration
    /// </summary>
    public string SsoId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the hostname used to navigate to the correct instance of CMP
    /// </summary>
    public string NavigationUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the GUID for the DAM root folder.
    /// </summary>
    public string GlobalRootFolderGuid { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the root folders for content types.
    /// </summary>
    public IDictionary<string, IEnumerable<Type>>? RootFolderForTypes { get; set; }

    /// <summary>
    /// Gets or sets the source keys used to identify different content sources for Image, Video, and RawFile assets.
    /// </summary>
    /// <remarks>Source keys determine how assets are retrieved and managed within the DAM system. The keys must
    /// be configured to match the corresponding sources in your environment.</remarks>
    public IDictionary<DamAssetType, string> ContentSourceKeys { get; set; } = new Dictionary<DamAssetType, string>
    {
        { DamAssetType.Image, "DamImageSource" },
        { DamAssetType.Video, "DamVideoSource" },
        { DamAssetType.RawFile, "DamRawFileSource" }
    };

    /// <summary>
    /// Gets or sets a value indicating whether telemetry is enabled.
    /// </summary>
    public bool TrackingEnabled { get; set; }
}
