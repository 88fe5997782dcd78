/*
 * Source-generated log methods for the provisioner. Event 17 is logged at Information after a
 * successful delete, and event 18 is logged at Error, with the exception attached, when detaching
 * or deleting throws.
 */
using System;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Log messages
/// </summary>
internal static partial class CmpAssetContentSourceProvisionerLoggerExtensions
{
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Deleted content source {Key}.",
        EventId = 17)]
    public static partial void DeletedContentSource(this ILogger<CmpAssetContentSourceProvisioner> logger, string key);

    /// <summary>
    /// The exception parameter is attached to the log entry as its exception, not placed into the
    /// message text.
    /// </summary>
    [LoggerMessage(
        EventId = 18,
        Message = "Failed to deleted Content source '{Key}'.",
        Level = LogLevel.Error)]
    public static partial void ContentSourceDeletionFailed(this ILogger<CmpAssetContentSourceProvisioner> logger, string key, Exception ex);
}
