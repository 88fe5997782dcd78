/*
 * Lists the names of the providers taking part in asset tracking.
 */
using EPiServer.Core;

namespace EPiServer.Cms.DamIntegration.UI.Internal;

/// <summary>
/// Implemented by all providers whose content items may be tracked (synced) with DAM.
/// </summary>
internal interface IDamTrackingProviders
{
    IEnumerable<string> Providers { get; }
}
