/*
 * Defines tracking and untracking of asset usage in the CMP instance. Implementations supply
 * TrackAsync and UnTrackAsync, which may throw. The default UnTrackWithOutcomeAsync wraps
 * UnTrackAsync and turns two expected CMP failures into a TrackingOperationResult, so callers can
 * branch on a status instead of catching exceptions.
 */
using System.Net;

using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Records tracking events in the CMP instance for Digital Asset Management assets.
/// </summary>
public interface IDamAssetTracker
{
    /// <summary>
    /// Asynchronously tracks the use of an asset in Content Marketplace and parses the response body to the desired type <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The <see cref="Type"/> of the expected response body from the CMP endpoint.</typeparam>
    /// <param name="assetId">The primary identifier of the asset being tracked.</param>
    /// <param name="extraData">Contextual data associated with the tracking event, such as the used URL or application identifier.</param>
    /// <param name="cancellationToken">The token used to cancel the tracking operation.</param>
    /// <returns>The asynchronous tracking operation result, parsed to the expected response body at <typeparamref name="T"/>.</returns>
    Task<T> TrackAsync<T>(
        string assetId,
        object extraData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously untracks the use of an asset in Content Marketplace. 
    /// Parses the response body to the desired state.
    /// </summary>
    /// <typeparam name="T">The <see cref="Type"/> of the expected response body.</typeparam>
    /// <param name="assetId">The primary identifier of the asset being untracked.</param>
    /// <param name="trackingId">The tracking identifier returned by the tracking operation.</param>
    /// <param name="extraData">Contextual data associated with the tracking event, such as the used URL or application identifier.</param>
    /// <param name="cancellationToken">The token used to cancel the task before the asset is untracked.</param>
    /// <returns>The asynchronous untrack operation result, parsed to the expected response body at <typeparamref name="T"/>.</returns>
    Task<T> UnTrackAsync<T>(
        string assetId,
        string trackingId,
        object extraData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously untracks the use of an asset in Content Marketplace.
    /// Returns the tracking operation outcome instead of throwing for expected CMP outcomes.
    /// </summary>
    /// <typeparam name="T">The <see cref="Type"/> of the expected response body.</typeparam>
    /// <param name="assetId">The primary identifier of the asset being untracked.</param>
    /// <param name="trackingId">The tracking identifier returned by the tracking operation.</param>
    /// <param name="extraData">Contextual data associated with the tracking event, such as the used URL or application identifier.</param>
    /// <param name="cancellationToken">The token used to cancel the task before the asset is untracked.</param>
    /// <returns>The tracking operation outcome.</returns>
    async Task<TrackingOperationResult<T>> UnTrackWithOutcomeAsync<T>(
        string assetId,
        string trackingId,
        object extraData,
        CancellationToken cancellationToken = default)
    {
        // Only the two cases below are converted. Any other exception, including cancellation,
        // propagates to the caller unchanged.
        try
        {
            // A successful untrack reports the status named Tracked, together with the parsed body
            // and no status code or exception.
            return new TrackingOperationResult<T>(
                Value: await UnTrackAsync<T>(assetId, trackingId, extraData, cancellationToken),
                Status: TrackingOperationStatus.Tracked,
                StatusCode: null,
                Exception: null);
        }
        catch (CmpUntrackTooEarlyException ex)
        {
            // Checked first. Carries the exception's status code and the exception itself, with a
            // default Value.
            return new TrackingOperationResult<T>(
                Value: default,
                Status: TrackingOperationStatus.TooEarly,
                StatusCode: ex.StatusCode,
                Exception: ex);
        }
        catch (CmpTrackingFailureException ex) when (
            ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new TrackingOperationResult<T>(
                Value: default,
                Status: TrackingOperationStatus.Unauthorized,
                StatusCode: ex.StatusCode,
                Exception: ex);
        }
    }
}
