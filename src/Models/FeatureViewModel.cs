/*
 * Flags whether image, video and raw file support are each switched on.
 */
namespace EPiServer.Cms.DamIntegration.UI.Models
{
    internal class FeatureViewModel
    {
        public bool IsImageActivated { get; set; }
        public bool IsVideoActivated { get; set; }
        public bool IsRawFileActivated { get; set; }
    }
}
