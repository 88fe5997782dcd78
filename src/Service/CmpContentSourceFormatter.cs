/*
 * Adapts library content from the graph source for the CMS content listing. It decides which
 * content types belong to the library, names content sources, builds thumbnail and view URLs,
 * narrows the media base type from the asset's MIME type, and supplies the content types to
 * ignore. MimeTypeHelper maps MIME prefixes to image, video or generic media. GlobalContracts
 * holds contract key names, and AssetItem among them serves as the root content source key.
 */
using EPiServer.Cms.DamIntegration.UI.Internal;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.Shell.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Shell;

namespace EPiServer.Cms.DamIntegration.UI.Service;

internal class CmpContentSourceFormatter : IContentSourceFormatter
{
    private readonly DamThumbnailUrlResolver _damThumbnailUrlResolver;
    private readonly ContentSources.IContentSourceRegistry _contentSourceRegistry;
    public const string DamProductName = "DAM";

    public CmpContentSourceFormatter(DamThumbnailUrlResolver damThumbnailUrlResolver, ContentSources.IContentSourceRegistry contentSourceRegistry)
    {
        _damThumbnailUrlResolver = damThumbnailUrlResolver;
        _contentSourceRegistry = contentSourceRegistry;
    }

    public bool IsApplicable(ContentType contentType) =>
        IsCmpContentType(contentType);

    /// <summary>
    /// A type counts as library content only when its source is exactly "graph" and its display
    /// name starts with "cmp" in any letter case. For example, "CmpImage" qualifies but "MyCmp"
    /// does not. The rendition variant provider reuses this test.
    /// </summary>
    internal static bool IsCmpContentType(ContentType contentType) =>
        contentType.Source is "graph" && contentType.DisplayName.StartsWith("cmp", StringComparison.OrdinalIgnoreCase);

    public string GetContentSourceDisplayName(ContentSources.ContentSourceModel contentSourceModel)
    {
        if (contentSourceModel.DisplayName is null)
        {
            return DamProductName;
        }

        // Removes every occurrence of DamContentSourceRepository's source name and then trims
        // surrounding spaces. A null display name falls back to DAM instead.
        return contentSourceModel.DisplayName.Replace(DamContentSourceRepository.CmpSourceName, string.Empty).Trim();
    }

    public string GetThumbnailUrl(IContent content, ContentType contentType, int width)
    {
        return _damThumbnailUrlResolver.GetThumbnailUrl(content, contentType, width);
    }

    public string GetViewUrl(IContent content)
    {
        // The GUID is formatted with N, which gives 32 hex digits without hyphens, and is passed
        // as the assetId query value of the embeddable library page.
        return Paths.ToResource(typeof(DamUIModule), $"EmbeddableDam/Index/?assetId={content.ContentGuid:N}");
    }

    public ContentTypeBase GetContentTypeBase(IContent content, ContentTypeBase contentTypeBase)
    {
        // Only the generic Media base is narrowed. When a MimeType string property exists it
        // selects Image, Video or Media; otherwise the given base is returned unchanged.
        if (contentTypeBase == ContentTypeBase.Media &&
            content.Property.TryGetPropertyValue<string>("MimeType", out var mimeType))
        {
            return MimeTypeHelper.GetContentTypeBase(mimeType);
        }

        return contentTypeBase;
    }

    public string RootContentSourceKey => GlobalContracts.AssetItemContractKey;
    public string RootContentSourceDisplayName => DamProductName;

    public string DefaultSortOrder => "DateModified";

    public string SourceSchemaName => "cmp";

    public int SortIndex => 0;

    /// <summary>
    /// Lists all registered sources on every read. It keeps those whose key ends in "Rendition" in
    /// any case and that have a display name, then returns their content type GUIDs as the types to
    /// ignore.
    /// </summary>
    public Guid[] ContentTypesToIgnore => _contentSourceRegistry
        .ListModel(new ContentSources.ListContentSourceModelOptions())
        .Where(x => x.Key.EndsWith("Rendition", StringComparison.OrdinalIgnoreCase))
        .Where(x => x.DisplayName is not null)
        .Select(x => x.ContentTypeGuid!.Value).ToArray();

}

/// <summary>
/// Helper class that creates a <see cref="DataAbstraction.ContentTypeBase"/> from a mime type.
/// </summary>
internal static class MimeTypeHelper
{
    /// <summary>
    /// Gets a <see cref="DataAbstraction.ContentTypeBase"/> from a mime type such as image/jpeg.
    /// </summary>
    public static DataAbstraction.ContentTypeBase GetContentTypeBase(string mimeType)
    {
        // Null or blank MIME types count as generic media.
        if (string.IsNullOrWhiteSpace(mimeType))
        {
            return DataAbstraction.ContentTypeBase.Media;
        }

        // Prefixes match regardless of case, so "IMAGE/PNG" gives Image, while "application/pdf"
        // falls through to Media.
        if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return DataAbstraction.ContentTypeBase.Image;
        }

        if (mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
        {
            return DataAbstraction.ContentTypeBase.Video;
        }

        return DataAbstraction.ContentTypeBase.Media;
    }
}


/// <summary>
/// Contract key names; AssetItem is used as the formatter's root content source key.
/// </summary>
internal class GlobalContracts
{
    public const string GlobalContractFilterKey = "contract";
    public const string ItemContractKey = "Item";
    public const string AssetItemContractKey = "AssetItem";
    public const string ImageItemContractKey = "ImageItem";
}
