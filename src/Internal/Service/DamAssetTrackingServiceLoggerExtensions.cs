/*
 * Defines the structured log calls for asset tracking as extension methods on the tracking
 * service's typed logger. The logging source generator writes each partial method's body, which
 * checks that the level is enabled before formatting the message. Each method has its own event
 * id, one to eight, so entries can be filtered by the kind of failure.
 */
using Microsoft.Extensions.Logging;

using System;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal static partial class DamAssetTrackingServiceLoggerExtensions
{
    /// <summary>
    /// The exception parameter has no placeholder in the template; the generator attaches it as the
    /// entry's exception, so its stack trace is logged alongside the message.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Something went wrong when tracking {ReferencedContentLink}")]
    public static partial void TrackingError(this ILogger<DamAssetTrackingServiceBase> logger, global::EPiServer.Core.ContentReference referencedContentLink, global::System.Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Tracking operation returned null or empty tracking ID for asset {ReferencedContentLink}.")]
    public static partial void TrackingNullError(this ILogger<DamAssetTrackingServiceBase> logger, global::EPiServer.Core.ContentReference referencedContentLink);

    /// <summary>
    /// Events 3 and 4 take the same owner parameters and differ only in which lookup failed, so the
    /// event id is what tells them apart.
    /// </summary>
    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Something went wrong when GetReferencesToContent for {OwnerName} with {OwnerID} in {OwnerLanguage} inside GetReferences")]
    public static partial void GetReferencesToContentWarning(this ILogger<DamAssetTrackingServiceBase> logger, string ownerName, global::EPiServer.Core.ContentReference ownerID, string? ownerLanguage, global::System.Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Something went wrong when get content for {OwnerName} with {OwnerID} in {OwnerLanguage} inside GetReferences")]
    public static partial void GetContentWarning(this ILogger<DamAssetTrackingServiceBase> logger, string ownerName, global::EPiServer.Core.ContentReference ownerID, string? ownerLanguage, global::System.Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Error, Message = "Something went wrong when get reference to DAM Asset: {ReferencedContentLink}")]
    public static partial void GetReferenceError(this ILogger<DamAssetTrackingServiceBase> logger, global::EPiServer.Core.ContentReference referencedContentLink, global::System.Exception ex);

    /// <summary>
    /// ErrorMessage is a separate template value, so the configuration problem text is kept as its
    /// own structured property in addition to the exception.
    /// </summary>
    [LoggerMessage(EventId = 6, Level = LogLevel.Error, Message = "DAM tracking configuration error for {ReferencedContentLink}: {ErrorMessage}")]
    public static partial void TrackingConfigurationError(this ILogger<DamAssetTrackingServiceBase> logger, global::EPiServer.Core.ContentReference referencedContentLink, string errorMessage, global::System.Exception ex);

    [LoggerMessage(EventId = 7, Level = LogLevel.Warning, Message = "Skipping DAM asset tracking for empty or null ContentReference: {ContentReference}")]
    public static partial void EmptyContentReferenceWarning(this ILogger<DamAssetTrackingServiceBase> logger, global::EPiServer.Core.ContentReference contentReference);

    /// <summary>
    /// Placeholder names bind to parameters by name, ignoring case, so ContentUrl and
    /// OwnerContentLink take the values of contentUrl and ownerContentLink.
    /// </summary>
    [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Skipping DAM asset track/untrack for empty or null AssetId of Url: {ContentUrl} with OwnerContentLink: {OwnerContentLink}")]
    public static partial void EmptyAssetIdWarning(this ILogger<DamAssetTrackingServiceBase> logger, string contentUrl, global::EPiServer.Core.ContentReference ownerContentLink);
}
