using EPiServer.DataAbstraction;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Contract for resolving DAM asset type names against filtering rules constrained by base
/// content types and allowed content type guids.
/// </summary>
internal interface IDamAssetTypeResolver
{
    /// <summary>
    /// Returns the list of dam asset names which are valid according to the supplied constraints.
    ///  - We try to re-use the same logic for Assets & Contents.
    /// </summary>
    /// <param name="baseTypes">Base content types (Image/Video/RawFile) to constrain results.</param>
    /// <param name="allowedContentTypeGuids">content type guids permitted by selector. Pass null to skip this filter.</param>
    /// <returns>List of gateway content type names which are valid.</returns>
    IReadOnlyList<string> GetValidPickerAssetTypes(
        IEnumerable<ContentTypeBase> baseTypes,
        IEnumerable<Guid>? allowedContentTypeGuids);

    /// <summary>
    /// Gets available CMS content types and their inheritance chain, including the base types.
    ///  - We try to re-use the same logic for Assets & Contents.
    /// </summary>
    /// <returns>The list of valid CMS content Types.</returns>
    Task<IReadOnlyList<Type>> GetAvailableContentTypesAsync(CancellationToken cancellationToken = default);
}
