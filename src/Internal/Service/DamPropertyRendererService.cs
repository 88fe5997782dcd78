/*
 * Writes DAM asset data onto tag helper output. An image or video gets its src from the content's
 * url property, and a document link gets its href and a label. The url always replaces any src or
 * href the markup already had. Alt, title and the image loading hints are filled in only when the
 * markup leaves them out, so attributes written in the view win. Each method throws
 * ArgumentNullException for null content and reads properties by the lowercase keys in
 * HtmlStrings.
 */
using EPiServer.Cms.DamIntegration.UI.Helpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service
{
    internal class DamPropertyRendererService : IDamPropertyRendererService
    {
        public void RenderDamImage(IContent image, TagHelperOutput output)
        {
            ArgumentNullException.ThrowIfNull(image);

            image.Property.TryGetPropertyValue<string>(HtmlStrings.Url, out var imageUrl);
            // RemoveAll before Add keeps a single src attribute, because Add appends to the
            // attribute list rather than replacing an existing entry.
            if (output.Attributes.ContainsName(HtmlStrings.Src))
            {
                output.Attributes.RemoveAll(HtmlStrings.Src);
            }

            output.Attributes.Add(HtmlStrings.Src, imageUrl);
            if (!output.Attributes.ContainsName(HtmlStrings.Alt))
            {
                if (image.Property.TryGetPropertyValue<string>(HtmlStrings.AltText, out var altText))
                {
                    output.Attributes.Add(HtmlStrings.Alt, altText);
                }
            }

            // These defaults make the image lazy-loaded, decoded asynchronously and fetched at low
            // priority; a view that needs an eagerly loaded image sets these attributes itself.
            if (!output.Attributes.ContainsName(HtmlStrings.Loading))
            {
                output.Attributes.Add(HtmlStrings.Loading, HtmlStrings.Lazy);
            }

            if (!output.Attributes.ContainsName(HtmlStrings.Decoding))
            {
                output.Attributes.Add(HtmlStrings.Decoding, HtmlStrings.Async);
            }

            if (!output.Attributes.ContainsName(HtmlStrings.FetchPriority))
            {
                output.Attributes.Add(HtmlStrings.FetchPriority, HtmlStrings.Low);
            }
        }

        public void RenderDamVideo(IContent video, TagHelperOutput output)
        {
            ArgumentNullException.ThrowIfNull(video);

            video.Property.TryGetPropertyValue<string>(HtmlStrings.Url, out var videoUrl);

            if (output.Attributes.ContainsName(HtmlStrings.Src))
            {
                output.Attributes.RemoveAll(HtmlStrings.Src);
            }

            output.Attributes.Add(HtmlStrings.Src, videoUrl);
            // Videos get no loading hints, only src and an alt taken from the alttext property
            // when the markup has no alt.
            if (!output.Attributes.ContainsName(HtmlStrings.Alt))
            {
                if (video.Property.TryGetPropertyValue<string>(HtmlStrings.AltText, out var altText))
                {
                    output.Attributes.Add(HtmlStrings.Alt, altText);
                }
            }
        }

        public void RenderDamRawFile(IContent rawFile, TagHelperOutput output)
        {
            ArgumentNullException.ThrowIfNull(rawFile);

            // Any src is dropped because the output is treated as a link whose target goes in
            // href.
            output.Attributes.RemoveAll(HtmlStrings.Src);
            rawFile.Property.TryGetPropertyValue<string>(HtmlStrings.Url, out var documentUrl);

            if (output.Attributes.ContainsName(HtmlStrings.Href))
            {
                output.Attributes.RemoveAll(HtmlStrings.Href);
            }

            output.Attributes.Add(HtmlStrings.Href, documentUrl);
            if (!output.Attributes.ContainsName(HtmlStrings.Title))
            {
                // The title attribute comes from the content's description property, while the
                // label below uses the title property.
                if (rawFile.Property.TryGetPropertyValue<string>("description", out var titleText))
                {
                    output.Attributes.Add(HtmlStrings.Title, titleText);
                }
            }

            // A label is written when the tag is self-closing or its body is blank. For example, a
            // self-closing tag for a document named Report, with no title property, becomes a
            // start and end tag around the text Report; content the view already put inside a full
            // tag is kept.
            if (output.TagMode != TagMode.StartTagAndEndTag ||
                output.Content.IsEmptyOrWhiteSpace)
            {
                output.TagMode = TagMode.StartTagAndEndTag;
                if (rawFile.Property.TryGetPropertyValue<string>(HtmlStrings.Title, out var labelText))
                {
                    output.Content.SetContent(labelText);
                }
                else if (!string.IsNullOrEmpty(rawFile.Name))
                {
                    output.Content.SetContent(rawFile.Name);
                }
                else
                {
                    // With no title property and an empty name there is nothing to use as a label,
                    // so rendering fails instead of writing an empty link.
                    throw new ArgumentException($"Could not assign label text for document {rawFile.ContentGuid}");
                }
            }
        }

        public static class HtmlStrings
        {
            public const string Url = "url";
            public const string AltText = "alttext";
            public const string Src = "src";
            public const string Alt = "alt";
            public const string Loading = "loading";
            public const string Lazy = "lazy";
            public const string Decoding = "decoding";
            public const string Async = "async";
            public const string FetchPriority = "fetchpriority";
            public const string Low = "low";
            public const string Href = "href";
            public const string Type = "type";
            public const string Title = "title";
        }
    }
}
