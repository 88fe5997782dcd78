/*
 * Defines the source-generated log messages used by DamRenditionContentSourceProvisioner: an
 * information entry naming each asset type whose rendition source was created, and an error entry
 * for a failed provisioning run.
 */
namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

using System;
using Microsoft.Extensions.Logging;
using EPiServer.Cms.DamIntegration.UI.Core;

/// <summary>
/// Extension methods for the <see cref="ILogger"/> instances.
/// </summary>
internal static partial class DamRenditionContentSourceProvisionerLoggerExtensions
{
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Created the DAM rendition content source for {AssetType}.")]
    public static partial void RenditionContentSourceCreated(this ILogger<DamRenditionContentSourceProvisioner> logger, DamAssetType assetType);

    /// <summary>
    /// The exception parameter is attached to the log entry itself and does not appear in the
    /// message text.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Failed to create the missing DAM rendition content sources.")]
    public static partial void RenditionContentSourceProvisioningFailed(this ILogger<DamRenditionContentSourceProvisioner> logger, Exception exception);
}
