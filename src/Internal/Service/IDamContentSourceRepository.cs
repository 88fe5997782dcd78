/*
 * Contract to check for and create the CMS content source for each asset type. A second
 * Exists/Create pair does the same for that type's rendition source. Each Exists call pairs with
 * the Create call for the same source.
 */
using EPiServer.Cms.DamIntegration.UI.Core;

using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Encapsulates operations for accessing data about CMS content sources.
/// </summary>
internal interface IDamContentSourceRepository
{
    Task<bool> ExistsAsync(DamAssetType assetType, CancellationToken cancellationToken = default);
    Task CreateAsync(DamAssetType assetType, CancellationToken cancellationToken = default);

    Task<bool> ExistsRenditionAsync(DamAssetType assetType, CancellationToken cancellationToken = default);
    Task CreateRenditionAsync(DamAssetType assetType, CancellationToken cancellationToken = default);
}
