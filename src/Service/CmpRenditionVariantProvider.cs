/*
 * Exposes a library asset's renditions as content variants. A content type qualifies when it is
 * library content and defines a Renditions property. Each rendition item then becomes a variant
 * with its id, name, size text and thumbnail URL, and renditions without an id are dropped. The
 * provider also links a rendition back to its owning asset through the AssetId property. It reads
 * pixel sizes from the Width and Height properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EPiServer.Cms.DamIntegration.UI.Internal;
using EPiServer.Cms.Shell.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;

namespace EPiServer.Cms.DamIntegration.UI.Service;

internal class CmpRenditionVariantProvider : IContentVariantProvider
{
    private readonly LocalizationService _localizationService;

    internal const string RenditionsPropertyName = "Renditions";
    /// <summary>
    /// Width in pixels requested for image rendition thumbnails through the width query parameter.
    /// </summary>
    internal const int ThumbnailWidth = 80;
    internal const string AssetIdPropertyName = "AssetId";
    internal const string RenditionIdPropertyName = "RenditionId";

    public CmpRenditionVariantProvider(LocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    /// <summary>
    /// The property name is matched without regard to case, so a definition named "renditions" also
    /// qualifies.
    /// </summary>
    public bool IsApplicable(ContentType contentType)
    {
        return CmpContentSourceFormatter.IsCmpContentType(contentType)
               && GetRenditionsDefinition(contentType) is not null;
    }

    public string GetDisplayName(ContentType contentType)
    {
        return _localizationService.GetString("/episerver/cmpdamintegration/variants/renditions", RenditionsPropertyName);
    }

    public IEnumerable<ContentVariant> GetVariants(IContent content, ContentType contentType)
    {
        // A missing property, or a value that is not a sequence of content data, gives an empty
        // result.
        var renditions = content.Property[RenditionsPropertyName]?.Value as IEnumerable<IContentData>;
        if (renditions is null)
        {
            return Array.Empty<ContentVariant>();
        }

        // Variants are built lazily on each enumeration, and OfType removes the null results
        // produced by renditions that lack an id.
        return renditions
            .Select(rendition => CreateVariant(rendition, contentType.Base))
            .OfType<ContentVariant>();
    }

    public string? GetOwnerId(IContent content, ContentType contentType)
    {
        // Content is treated as a rendition only when it is library content and carries both a
        // non-blank RenditionId and a non-blank AssetId. The owner is then the AssetId; in every
        // other case the result is null.
        if (!CmpContentSourceFormatter.IsCmpContentType(contentType)
            || !content.Property.TryGetPropertyValue<string>(RenditionIdPropertyName, out var renditionId)
            || string.IsNullOrWhiteSpace(renditionId)
            || !content.Property.TryGetPropertyValue<string>(AssetIdPropertyName, out var assetId)
            || string.IsNullOrWhiteSpace(assetId))
        {
            return null;
        }

        return assetId;
    }

    public bool TryGetDimensions(IContent content, ContentType contentType, out int width, out int height)
    {
        return TryGetDimensions(content, out width, out height);
    }

    private static ContentVariant? CreateVariant(IContentData rendition, ContentTypeBase contentTypeBase)
    {
        // The id is required; Name and Url are optional and may stay null.
        if (!rendition.Property.TryGetPropertyValue<string>(PropertyConstants.Id, out var id) || string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        rendition.Property.TryGetPropertyValue<string>(PropertyConstants.Name, out var name);
        rendition.Property.TryGetPropertyValue<string>(PropertyConstants.Url, out var url);
        // For example, a width of 1920 and a height of 1080 give the description "1920 × 1080" in
        // invariant culture. If either side is missing or not positive, the description, width and
        // height are all null.
        var hasDimensions = TryGetDimensions(rendition, out var width, out var height);

        return new ContentVariant
        {
            Id = id,
            Name = name,
            Description = hasDimensions ? string.Create(CultureInfo.InvariantCulture, $"{width} × {height}") : null,
            ThumbnailUrl = GetThumbnailUrl(url, contentTypeBase),
            Width = hasDimensions ? width : null,
            Height = hasDimensions ? height : null
        };
    }

    private static bool TryGetDimensions(IContentData content, out int width, out int height)
    {
        content.Property.TryGetPropertyValue<int?>("Width", out var widthValue);
        content.Property.TryGetPropertyValue<int?>("Height", out var heightValue);

        // Missing or null values become 0, and both sides must be positive. So a size of 0 × 600
        // reports no dimensions, while the out values are still 0 and 600.
        width = widthValue ?? 0;
        height = heightValue ?? 0;

        return width > 0 && height > 0;
    }

    private static string? GetThumbnailUrl(string? url, ContentTypeBase contentTypeBase)
    {
        // Relative or unparsable URLs give no thumbnail.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Video renditions use their URL unchanged, with no width parameter.
        if (contentTypeBase == ContentTypeBase.Video)
        {
            return uri.ToString();
        }

        return new UrlBuilder(uri)
        {
            QueryCollection =
            {
                ["width"] = ThumbnailWidth.ToString(CultureInfo.InvariantCulture)
            }
        }.ToString();
    }

    private static PropertyDefinition? GetRenditionsDefinition(ContentType contentType)
    {
        return contentType.PropertyDefinitions
            .FirstOrDefault(x => x.Name.Equals(RenditionsPropertyName, StringComparison.OrdinalIgnoreCase));
    }
}
