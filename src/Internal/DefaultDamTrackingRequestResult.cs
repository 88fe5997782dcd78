/*
 * Carries one string Id, which must be set when an instance is created.
 */
namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal record DefaultDamTrackingRequestResult
    {
        public required string Id { get; set; }
    }
}
