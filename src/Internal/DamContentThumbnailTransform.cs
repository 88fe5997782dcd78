/*
 * Sets the thumbnail URL shown for DAM image content in CMS structure listings. The transform
 * applies only to items whose provider name starts with the configured image key. It then loads
 * the DAM item by GUID and provider name, loads its content type, and asks DamThumbnailUrlResolver
 * for a URL with width 150. A missing item gives a null thumbnail.
 */
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    using DataAbstraction;
    using DamIntegration.UI.Core;
    using Service;

    internal class DamContentThumbnailTransform : TransformBase<StructureStoreContentDataModel>
    {
        private readonly IDamContentService _damContentService;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly DamThumbnailUrlResolver _damThumbnailUrlResolver;
        private readonly IOptions<DamUIOptions> _options;

        public DamContentThumbnailTransform(
            IDamContentService damContentService,
            IContentTypeRepository contentTypeRepository,
            DamThumbnailUrlResolver damThumbnailUrlResolver, IOptions<DamUIOptions> options)
        {
            _damContentService = damContentService;
            _contentTypeRepository = contentTypeRepository;
            _damThumbnailUrlResolver = damThumbnailUrlResolver;
            _options = options;
        }

        protected override bool ShouldTransformInstance(IModelTransformContext context)
        {
            // This is a prefix match on the provider name, so any provider whose name begins with
            // the image key qualifies. Only the image entry is checked, so video and raw file
            // items are not transformed here.
            return _options!.Value.ContentSourceKeys.Any(kv =>
                kv.Key == DamAssetType.Image &&
                context.Source.ContentLink != null &&
                !string.IsNullOrWhiteSpace(context.Source.ContentLink.ProviderName) &&
                context.Source.ContentLink.ProviderName.StartsWith(kv.Value));
        }

        public override async Task TransformInstanceAsync(IContent source, StructureStoreContentDataModel target,
            IModelTransformContext context, CancellationToken cancellationToken = default)
        {
            // ContentLink can be dereferenced here only because ShouldTransformInstance already
            // required it to be non-null.
            var input = await _damContentService.GetItemAsync(source.ContentGuid, source.ContentLink!.ProviderName,
                cancellationToken);

            var contentType = input is null ? null : _contentTypeRepository.Load(input.ContentTypeID);
            target.ThumbnailUrl = _damThumbnailUrlResolver.GetThumbnailUrl(input, contentType, 150);
        }

        /// <summary>
        /// Running last means transforms with an earlier order cannot replace the URL set here.
        /// </summary>
        public override TransformOrder Order => TransformOrder.Last;
    }
}
