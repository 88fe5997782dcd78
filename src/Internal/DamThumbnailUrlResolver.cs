/*
 * Builds a thumbnail URL for DAM content from its Url property or, failing that, from the url
 * property of its _assetMetadata block, then shapes it by content type.
 */
using System;
using System.Globalization;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal class DamThumbnailUrlResolver
    {
        public string? GetThumbnailUrl(IContent? content, ContentType? contentType, int width)
        {
            if (content is null)
            {
                return null;
            }

            var maybeUrl = content.Property[PropertyConstants.Url]?.Value;

            // The metadata fallback applies only when Url is absent, not when it is empty.
            if (maybeUrl is null && content.Property.TryGetPropertyValue("_assetMetadata", out BlockData? metadata) && metadata.Property.TryGetPropertyValue("url", out string? metadataUrl))
            {
                maybeUrl = metadataUrl;
            }

            if (maybeUrl is null)
            {
                return null;
            }

            // Empty, whitespace-only or relative values all give null.
            if (string.IsNullOrWhiteSpace(maybeUrl.ToString()))
            {
                return null;
            }

            if (!Uri.TryCreate(maybeUrl.ToString(), UriKind.Absolute, out var url))
            {
                return null;
            }

            // Images get a width query value, so a width of 150 adds width=150. Videos get the URL
            // unchanged, and any other base type, or no content type at all, gives null.
            if (contentType?.Base == ContentTypeBase.Image)
            {
                return new UrlBuilder(url)
                {
                    QueryCollection =
                    {
                        ["width"] = width.ToString(CultureInfo.InvariantCulture)
                    }
                }.ToString();
            }
            if (contentType?.Base == ContentTypeBase.Video)
            {
                return url.ToString();
            }

            return null;
        }
    }
}
