/*
 * Outcome codes for a tracking operation: success or a specific kind of failure.
 */
namespace EPiServer.Cms.DamIntegration.UI.Service;

public enum TrackingOperationStatus
{
    Success,
    NotFound,
    Forbidden,
    RateLimited,
    TransientFailureExhausted,
    ConfigurationError,
    Indeterminate,
    Tracked,
    TooEarly,
    Unauthorized
}
