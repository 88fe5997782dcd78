using EPiServer.Cms.Shell.Service;

namespace EPiServer.Cms.DamIntegration.UI.Models
{
    /// <summary>
    /// Provides a content selector configuration that filters content based on configured asset types
    /// </summary>
    public class DamContentSelectorConfiguration : IContentSelectorConfiguration
    {
        /// <summary>
        /// Initializes a new DAM content selector configuration
        /// </summary>
        public DamContentSelectorConfiguration()
        {
        }

        /// <summary>
        /// The upload API endpoint
        /// </summary>
        public string Endpoint { get; set; } = string.Empty;

        /// <summary>
        /// The initial browsing path or query
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// The react application URL
        /// </summary>
        public string ModuleUrl { get; set; } = string.Empty;

        /// <summary>
        /// The asset types that the content area can contain
        /// </summary>
        public string[] AssetTypes { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// The CMP clientSsoId
        /// </summary>
        public string? InstanceSsoId { get; set; }

        /// <summary>
        /// The CMP global folder GUID
        /// </summary>
        public string? GlobalRootFolderGuid { get; set; }
        
        /// <inheritdoc />
        public bool MultiSelect { get; set; }
    }
}
