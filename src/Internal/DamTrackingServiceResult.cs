/*
 * Holds two counts: trackings added and trackings removed.
 */
namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal record DamTrackingServiceResult
    {
        public int AddedTrackings { get; set; }
        public int RemovedTrackings { get; set; }
    }
}
