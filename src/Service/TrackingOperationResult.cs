using System.Net;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Describes the outcome of a tracking operation against the CMP instance.
/// </summary>
/// <typeparam name="T">The <see cref="Type"/> of the response body.</typeparam>
/// <param name="Value">The parsed response body, or the default value when the operation did not succeed.</param>
/// <param name="Status">The status of the tracking operation.</param>
/// <param name="StatusCode">The HTTP status code reported for an unsuccessful operation, if any.</param>
/// <param name="Exception">The exception raised by an unsuccessful operation, if any.</param>
public sealed record TrackingOperationResult<T>(
    T? Value,
    TrackingOperationStatus Status,
    HttpStatusCode? StatusCode,
    Exception? Exception);
