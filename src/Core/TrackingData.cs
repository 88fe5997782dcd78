/*
 * Holds one tracking entry: a content usage GUID, a content URI and a tracking id, all kept as
 * strings.
 */
namespace EPiServer.Cms.DamIntegration.UI.Core;

internal record TrackingData(string ContentUsageGuid, string ContentUri, string TrackingId);
