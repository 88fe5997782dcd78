/*
 * Outcome codes for a tracking operation: success or a specific kind of failure.
 */
namespace EPiServer.Cms.DamIntegration.UI.Service;

public enum TrackingOperationStatus
{
    Success,
    Tracked,
    TooEarly,
    Unauthorized,
    NotFound,
    Forbidden,
    RateLimited,
    TransientFailureExhausted,
    ConfigurationError,
    Indeterminate
}
