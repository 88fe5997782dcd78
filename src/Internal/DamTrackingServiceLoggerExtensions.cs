/*
 * Defines the structured log events raised while a content site tracks or untracks its use of
 * library assets. Each event is bound to ILogger<DamTrackingService>, so only that logger type can
 * call it. The LoggerMessage generator supplies every body. Message placeholders are filled from
 * the parameters of the same name, and an Exception parameter is attached to the entry rather than
 * written into the text.
 */
#pragma warning disable 1591

using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal static partial class DamTrackingServiceLoggerExtensions
    {
        /// <summary>
        /// Logged at Information rather than as an error because a 404 on untrack means the library
        /// no longer holds the tracking, so the removal counts as done.
        /// </summary>
        [LoggerMessage(
            EventId = 1556282618,
            EventName = "UntrackNotFound",
            Message = "The UNTRACK for tracking ID {DamTrackingId} (DAM asset {DamAssetId}) returned 404. Treating it as already removed.",
            Level = LogLevel.Information)]
        public static partial void UntrackNotFound(this ILogger<DamTrackingService> logger, Guid damTrackingId, Guid damAssetId);

        /// <summary>
        /// Raised on that 404 path when clearing the local record for the same tracking ID throws;
        /// the exception is attached to the entry.
        /// </summary>
        [LoggerMessage(
            EventId = 571274140,
            EventName = "ClearLocalTrackingRecordFailed",
            Message = "Could not clear the local tracking record for tracking ID {DamTrackingId} (DAM asset {DamAssetId}) after a 404 from CMP.",
            Level = LogLevel.Error)]
        public static partial void ClearLocalTrackingRecordFailed(this ILogger<DamTrackingService> logger, Exception exception, Guid damTrackingId, Guid damAssetId);

        /// <summary>
        /// Covers an untrack that throws for any other reason; both IDs are logged so the failed
        /// pair can be found again.
        /// </summary>
        [LoggerMessage(
            EventId = 1377455704,
            EventName = "UntrackFailed",
            Message = "Could not UNTRACK the asset with tracking ID {DamTrackingId} and DAM asset ID {DamAssetId}.",
            Level = LogLevel.Error)]
        public static partial void UntrackFailed(this ILogger<DamTrackingService> logger, Exception exception, Guid damTrackingId, Guid damAssetId);

        /// <summary>
        /// A warning, not an error: tracking is skipped because the edit link sent to the library
        /// must be absolute. The resolved URL and the configured UIOptions.EditUrl are both logged
        /// so they can be compared, and the configured value may be null.
        /// </summary>
        [LoggerMessage(
            EventId = 368989817,
            EventName = "EditUrlNotResolved",
            Message = "Skipping DAM tracking for content {ContentLink}: could not resolve an absolute CMS edit URL (resolved '{EditUrl}', UIOptions.EditUrl '{ConfiguredEditUrl}'). The lineage link would not be navigable from the DAM portal. Ensure that UIOptions.EditUrl is configured with an absolute host.",
            Level = LogLevel.Warning)]
        public static partial void EditUrlNotResolved(this ILogger<DamTrackingService> logger, ContentReference contentLink, Url editUrl, Uri? configuredEditUrl);

        /// <summary>
        /// Tracking is skipped when the content cannot be loaded, for example after it has been
        /// deleted.
        /// </summary>
        [LoggerMessage(
            EventId = 1933033279,
            EventName = "ContentNotFound",
            Message = "Skipping DAM tracking for content {ContentLink}: the content could not be loaded, it may have been deleted.",
            Level = LogLevel.Warning)]
        public static partial void ContentNotFound(this ILogger<DamTrackingService> logger, ContentReference contentLink);

        /// <summary>
        /// Covers a track call that throws, with the exception attached.
        /// </summary>
        [LoggerMessage(
            EventId = 1603912623,
            EventName = "TrackFailed",
            Message = "Could not TRACK the asset with content link {ContentLink} and DAM asset ID {DamAssetId}.",
            Level = LogLevel.Error)]
        public static partial void TrackFailed(this ILogger<DamTrackingService> logger, Exception exception, ContentReference contentLink, Guid damAssetId);

        /// <summary>
        /// Error level when the reply itself is null, while the two reply checks below are only
        /// warnings.
        /// </summary>
        [LoggerMessage(
            EventId = 879042761,
            EventName = "TrackResponseMissing",
            Message = "Could not TRACK the asset with content link {ContentLink} and DAM asset ID {DamAssetId} because the DAM responded with a null response.",
            Level = LogLevel.Error)]
        public static partial void TrackResponseMissing(this ILogger<DamTrackingService> logger, ContentReference contentLink, Guid damAssetId);

        /// <summary>
        /// The reply is present, but its tracking ID is empty.
        /// </summary>
        [LoggerMessage(
            EventId = 1170594470,
            EventName = "TrackResponseHasEmptyTrackingId",
            Message = "Could not TRACK the asset with content link {ContentLink} and DAM asset ID {DamAssetId} because the DAM responded with an empty tracking ID.",
            Level = LogLevel.Warning)]
        public static partial void TrackResponseHasEmptyTrackingId(this ILogger<DamTrackingService> logger, ContentReference contentLink, Guid damAssetId);

        /// <summary>
        /// Unlike the empty case, the raw tracking ID string that was rejected is included in the
        /// message.
        /// </summary>
        [LoggerMessage(
            EventId = 584908104,
            EventName = "TrackResponseHasInvalidTrackingId",
            Message = "Could not TRACK the asset with content link {ContentLink} and DAM asset ID {DamAssetId} because the DAM responded with the invalid tracking ID '{TrackingId}'.",
            Level = LogLevel.Warning)]
        public static partial void TrackResponseHasInvalidTrackingId(this ILogger<DamTrackingService> logger, ContentReference contentLink, Guid damAssetId, string trackingId);
    }
}
