/*
 * Holds what a DAM view needs: the module URL, the DAM API base URL and, optionally, the selected
 * CMP setting data.
 */
using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI.Models
{
    internal class DamViewModel
    {
        public required string ModuleUrl { get; set; }
        public DamCmpSettingFeatureData? SelectedDamCmpSettingData { get; set; }
        public required string DamApiBaseUrl { get; set; }
    }
}
