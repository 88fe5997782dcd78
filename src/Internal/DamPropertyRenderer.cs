/*
 * Renders ContentReference properties that point at DAM images, videos or raw files.
 * ShouldRenderAsync accepts a reference only when its provider name exactly equals one of the
 * three configured content source keys. RenderAsync then loads the content and hands it, with the
 * tag helper output, to the service method for that asset type. All work is synchronous, and a
 * completed task is returned.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Core;
using EPiServer.Web.Mvc.TagHelpers;
using EPiServer.Web.Mvc.TagHelpers.Internal;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    [PropertyRenderer<ContentReference>(1)]
    internal class DamPropertyRenderer : IPropertyRenderer
    {
        private readonly IContentLoader _contentLoader;
        private readonly IDamPropertyRendererService _damPropertyRendererService;
        private readonly IOptions<DamUIOptions> _options;

        public DamPropertyRenderer(IContentLoader contentLoader, IDamPropertyRendererService damPropertyRendererService,
            IOptions<DamUIOptions> damUiOptions)
        {
            _contentLoader = contentLoader;
            _damPropertyRendererService = damPropertyRendererService;
            _options = damUiOptions;
        }

        public Task RenderAsync(ModelExpression propertyExpression, TagHelperOutput output,
            PropertyRenderingContext? propertyRenderingContext)
        {
            // A null model throws before any lookup.
            ArgumentNullException.ThrowIfNull(propertyExpression.Model, nameof(propertyExpression.Model));

            var model = propertyExpression.Model as ContentReference;
            // If the content cannot be loaded, nothing is written to the output.
            if (_contentLoader.TryGet(model, out IContent? value))
            {
                var providerName = model?.ProviderName;

                // This is exact, case-sensitive equality, unlike the prefix match used for
                // thumbnails. If two keys were equal, image would win because it is checked first.
                if (providerName == _options.Value.ContentSourceKeys[DamAssetType.Image])
                {
                    _damPropertyRendererService.RenderDamImage(value, output);
                }
                else if (providerName == _options.Value.ContentSourceKeys[DamAssetType.Video])
                {
                    _damPropertyRendererService.RenderDamVideo(value, output);
                }
                else if (providerName == _options.Value.ContentSourceKeys[DamAssetType.RawFile])
                {
                    _damPropertyRendererService.RenderDamRawFile(value, output);
                }
                else
                {
                    // Reached for a loadable reference from another provider, which
                    // ShouldRenderAsync would have rejected.
                    throw new ArgumentException(GetType().Name + " cannot be used to render model of type " +
                                                propertyExpression.Name);
                }
            }

            return Task.CompletedTask;
        }

        public ValueTask<bool> ShouldRenderAsync(object property)
        {
            var contentReference = property as ContentReference;
            // A null property or one that is not a ContentReference yields false.
            var shouldRender = contentReference != null &&
                               (contentReference.ProviderName == _options.Value.ContentSourceKeys[DamAssetType.Image]||
                                contentReference.ProviderName == _options.Value.ContentSourceKeys[DamAssetType.Video]||
                                contentReference.ProviderName == _options.Value.ContentSourceKeys[DamAssetType.RawFile]);
            return ValueTask.FromResult(shouldRender);
        }
    }
}
