/*
 * Carries a set of DAM asset requests to be handled together in one call.
 */
using System.Collections.Generic;

namespace EPiServer.Cms.DamIntegration.UI.Models
{
    /// <summary>
    /// Represents a batch request containing multiple DAM asset requests.
    /// </summary>
    internal record DamAssetBatchRequest
    {
        public required IEnumerable<DamAssetRequest> Assets { get; set; }
    }
}
