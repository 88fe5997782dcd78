/*
 * Turns a content item's properties into one HTML element chosen by its MimeType property: img or
 * video for media, a download link for listed document types, and a div for other application
 * types. The url property becomes src or href. The title, description and alttext properties
 * become attributes. For media, caller attributes and image loading hints are added as well. A
 * missing MimeType, an empty MimeType, a missing url or an unknown type family yields empty HTML.
 * All members are static and stateless.
 */
using EPiServer.Core;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class DAMAssetHtmlContentService
{
    /// <summary>
    /// Matched with List.Contains, which is exact and case-sensitive, while the prefix checks
    /// ignore case: "Application/PDF" passes the prefix test but renders as a div.
    /// </summary>
    private static readonly List<string> AvailableApplicationTypes = ["application/zip", "application/x-7z-compressed",
        "application/pdf", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/msword",
        "application/vnd.ms-powerpoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation", "application/vnd.ms-excel",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"];

    /// <summary>
    /// Caller attributes only reach image and video output; application files ignore them.
    /// </summary>
    public static IHtmlContent GetHtmlContent(IContent content, Dictionary<string, string>? additionalAttributes = null)
    {
        if(!content.Property.TryGetPropertyValue("MimeType", out string mimeType))
        {
            return HtmlString.Empty;
        }

        if (string.IsNullOrEmpty(mimeType))
        {
            return HtmlString.Empty;
        }

        // Images and videos share one path; GetTagFromMimeType picks the element from the same
        // MIME type again.
        return mimeType switch
        {
            var mime when mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => RenderMedia(content, mime, renderImageDimensions: true, additionalAttributes: additionalAttributes),
            var mime when mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => RenderMedia(content, mime, renderImageDimensions: true, additionalAttributes: additionalAttributes),
            var mime when mime.StartsWith("application/", StringComparison.OrdinalIgnoreCase) => RenderRawFiles(content, mime),
            _ => HtmlString.Empty
        };
    }

    /// <summary>
    /// Order matters: common attributes come first, then caller attributes overwrite them, then img
    /// hints are added only where missing, and finally width and height overwrite anything the
    /// caller set.
    /// </summary>
    internal static IHtmlContent RenderMedia(IContent content, string mimeType, bool renderImageDimensions = true, Dictionary<string, string>? additionalAttributes = null)
    {
        if (!content.Property.TryGetPropertyValue("url", out string url))
        {
            return HtmlString.Empty;
        }

        var tag = AttachCommonAttributes(GetTagFromMimeType(mimeType, url), content);
        if(additionalAttributes is not null)
        {
            foreach (var kvp in additionalAttributes)
            {
                // The indexer replaces existing values, so a caller entry for "title" or "alt"
                // wins over the content's own value.
                tag.Attributes[kvp.Key] = kvp.Value;
            }
        }

        // Add lazy loading and async decoding for images
        if (tag.TagName == "img")
        {
            // Add lazy loading by default
            if (!tag.Attributes.ContainsKey("loading"))
            {
                // A caller can override this: passing loading="eager" in additionalAttributes
                // keeps that value.
                tag.Attributes["loading"] = "lazy";
            }

            // Add async decoding for better performance
            if (!tag.Attributes.ContainsKey("decoding"))
            {
                tag.Attributes["decoding"] = "async";
            }

            // Add fetchpriority for better resource loading performance
            if (!tag.Attributes.ContainsKey("fetchpriority"))
            {
                tag.Attributes["fetchpriority"] = "low";
            }
        }

        // Both properties must exist and hold values. With width 800 and height 600 the tag gets
        // width="800" and height="600".
        if (renderImageDimensions && content.Property.TryGetPropertyValue("width", out int? width) && content.Property.TryGetPropertyValue("height", out int? height))
        {
            if (width.HasValue && height.HasValue)
            {
                tag.Attributes["width"] = width.ToString()!;
                tag.Attributes["height"] = height.ToString()!;
            }
        }

        return tag;
    }

    /// <summary>
    /// Builds an a link for listed document types, or a div for others, with the title as its text.
    /// </summary>
    private static IHtmlContent RenderRawFiles(IContent content, string mimeType)
    {
        if (!content.Property.TryGetPropertyValue("url", out string url))
        {
            return HtmlString.Empty;
        }

        // The tag is built before the title check, but it is discarded when the content has no
        // title property.
        var tag = AttachCommonAttributes(GetTagFromMimeType(mimeType, url), content);

        if (!content.Property.TryGetPropertyValue("title", out string title))
        {
            return HtmlString.Empty;
        }

        if (!string.IsNullOrEmpty(title))
        {
            // Append encodes the title as text, so markup in it is not rendered.
            tag.InnerHtml.Append(title);
        }

        return tag;
    }

    /// <summary>
    /// Examples: "image/png" gives an img with src, "application/pdf" gives an a that opens in a
    /// new tab, and "application/json" gives an empty div carrying only the common attributes.
    /// </summary>
    private static TagBuilder GetTagFromMimeType(string mimeType, string url)
    {
        return mimeType switch
        {
            var mime when mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => new TagBuilder("img") { Attributes = { { "src", url } } },
            var mime when mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => CreateVideoTag(url),
            var mime when mime.StartsWith("application/", StringComparison.OrdinalIgnoreCase) && AvailableApplicationTypes.Contains(mimeType) => new TagBuilder("a") { Attributes = { { "href", url }, { "target", "_blank" } } },
            _ => new TagBuilder("div"),
        };
    }

    private static TagBuilder CreateVideoTag(string url)
    {
        // The controls attribute is set without a value, so the browser shows its playback
        // controls.
        var video = new TagBuilder("video") { Attributes = { { "controls", null } } };
        var source = new TagBuilder("source");
        source.Attributes.Add("src", url);
        video.InnerHtml.AppendHtml(source);
        // Text shown only by browsers that cannot play the video element; AppendLine encodes it as
        // text.
        video.InnerHtml.AppendLine("Your browser does not support HTML5 video.");
        return video;
    }

    /// <summary>
    /// Attributes.Add throws on an existing name; the tag reaching here holds at most src, href,
    /// target or controls, so these names don't collide.
    /// </summary>
    private static TagBuilder AttachCommonAttributes(TagBuilder tag, IContent content)
    {
        if (content.Property.TryGetPropertyValue("title", out string title))
        {
            tag.Attributes.Add("title", title);
        }

        if (content.Property.TryGetPropertyValue("description", out string? description))
        {
            tag.Attributes.Add("description", description);
        }

        if (content.Property.TryGetPropertyValue("alttext", out string? altText))
        {
            tag.Attributes.Add("alt", altText);
        }

        return tag;
    }
}
