/*
 * Supplies the names of the content sources whose use is reported back to the asset library, built
 * from DamUIOptions each time Providers is read.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    /// <summary>
    /// Default provider to be used to track the DAM connector.
    /// </summary>
    internal class DefaultDamTrackingProviders: IDamTrackingProviders
    {
        /// <summary>
        /// Appended after the configured and rendition keys, so the list holds this entry even when
        /// no sources are configured.
        /// </summary>
        internal const string DamAssetSourceKey = "DamAssetSource";

        private readonly IOptions<DamUIOptions> options;

        public DefaultDamTrackingProviders(IOptions<DamUIOptions> options)
        {
            this.options = options;
        }

        /// <summary>
        /// Get the list of the providers of the Dam integration.
        /// </summary>
        public IEnumerable<string> Providers => options.Value.ContentSourceKeys.Values
            .Concat(DamContentSourceRepository.GetRenditionContentSourceKeys(options.Value))
            .Append(DamAssetSourceKey);
    }
}
