/*
 * Contract that writes an image, video or raw file asset into a tag helper output, with one method
 * for each asset kind.
 */
using EPiServer.Core;

using Microsoft.AspNetCore.Razor.TagHelpers;


namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Encapsulates methods to return rendering data of DAM asset properties (image, video, raw file)
/// </summary>
internal interface IDamPropertyRendererService
{
    void RenderDamImage (IContent image, TagHelperOutput output );
    void RenderDamVideo(IContent video, TagHelperOutput output );
    void RenderDamRawFile(IContent rawFile, TagHelperOutput output );
}
