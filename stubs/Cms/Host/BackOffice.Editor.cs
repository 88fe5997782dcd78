// Stand-in for the CMS host's editor UI: endpoints that call the module's editor extension points the
// way the host's UI does (content selector commands, content source formatters, content variants,
// structure model transforms, upload configurations).
using EPiServer.Cms.Shell.ContentSources;
using EPiServer.Cms.Shell.Service;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EPiServer.StandIn;

public static partial class BackOffice
{
    static partial void MapEditorExtensions(RouteGroupBuilder standIn)
    {
        // The commands every provider offers a content selector for these base types, allowed content types and selection mode.
        standIn.MapGet("/contentselector/commands", async (ContentTypeBase[]? baseTypes, Guid[]? allowedTypes, bool? multiSelect,
            IEnumerable<IContentSelectorCommandProvider> providers, CancellationToken cancellationToken) =>
        {
            var context = new ContentSelectorCommandContext { BaseTypes = baseTypes ?? [], AllowedContentTypeGuids = allowedTypes ?? [], SupportsMultiSelect = multiSelect ?? false };
            var commands = new List<object>();
            foreach (var provider in providers)
            {
                commands.AddRange((await provider.GetCommandsAsync(context, cancellationToken))
                    .Select(c => new { c.CommandId, c.Label, c.Icon, c.ClientModuleUrl, Configuration = (object?)c.Configuration }));
            }

            return commands;
        });

        // Each formatter with its root and the types it hides, and the content sources whose content type it applies to.
        standIn.MapGet("/contentsources", (IEnumerable<IContentSourceFormatter> formatters, IContentSourceRegistry registry, IContentTypeRepository contentTypes) =>
            formatters.OrderBy(f => f.SortIndex).Select(f => new
            {
                Formatter = f.GetType().Name, RootKey = f.RootContentSourceKey, RootName = f.RootContentSourceDisplayName, f.ContentTypesToIgnore,
                Sources = registry.ListModel(new ListContentSourceModelOptions())
                    .Where(m => m.ContentTypeGuid is { } guid && contentTypes.Load(guid) is { } type && f.IsApplicable(type))
                    .Select(m => new { m.Key, DisplayName = f.GetContentSourceDisplayName(m), m.ContentTypeGuid })
            }));

        // One content item as the first applicable formatter and the variant providers show it.
        standIn.MapGet("/content/{contentLink}", (string contentLink, int? thumbnailWidth, IContentLoader loader, IContentTypeRepository contentTypes,
            IEnumerable<IContentSourceFormatter> formatters, IEnumerable<IContentVariantProvider> variantProviders) =>
        {
            if (!loader.TryGet(ContentReference.Parse(contentLink), out IContent content) || contentTypes.Load(content.ContentTypeID) is not { } type)
            {
                return Results.NotFound();
            }

            var formatter = formatters.OrderBy(f => f.SortIndex).FirstOrDefault(f => f.IsApplicable(type));
            var dimensions = variantProviders.Select(p => p.TryGetDimensions(content, type, out var w, out var h) ? new { Width = w, Height = h } : null).FirstOrDefault(d => d is not null);
            return Results.Ok(new
            {
                content.ContentLink, content.ContentGuid, content.Name, ContentType = type.Name,
                ThumbnailUrl = formatter?.GetThumbnailUrl(content, type, thumbnailWidth ?? 100),
                ViewUrl = formatter?.GetViewUrl(content),
                ContentTypeBase = (formatter?.GetContentTypeBase(content, type.Base) ?? type.Base).ToString(),
                Variants = variantProviders.Where(p => p.IsApplicable(type)).Select(p => new { DisplayName = p.GetDisplayName(type), Variants = p.GetVariants(content, type).ToList() }),
                OwnerId = variantProviders.Select(p => p.GetOwnerId(content, type)).FirstOrDefault(id => id is not null),
                Dimensions = dimensions
            });
        });

        // The structure listing's model of one content item, after every model transform in order.
        standIn.MapGet("/structure/{contentLink}", async (string contentLink, IContentLoader loader, IEnumerable<IModelTransform> transforms, CancellationToken cancellationToken) =>
        {
            if (!loader.TryGet(ContentReference.Parse(contentLink), out IContent content))
            {
                return Results.NotFound();
            }

            var model = new StructureStoreContentDataModel { ContentLink = content.ContentLink, Name = content.Name };
            foreach (var transform in transforms.OrderBy(t => t.Order))
            {
                await transform.TransformAsync(model, new ModelTransformContext(content), cancellationToken);
            }

            return Results.Ok(model);
        });

        // The media uploader's configurations, by rank.
        standIn.MapGet("/uploadconfigurations", (IEnumerable<IUploadConfigurationResolver> resolvers) =>
            resolvers.OrderBy(r => r.Rank).Select(r => new
            {
                Resolver = r.GetType().Name, r.Rank, r.IsEnabled, r.ContentSourceKey, r.UploadUrl, r.FileSizeLimit, r.CanHandleDuplicates, r.DefaultUploadFolderId
            }));
    }

    private sealed class ModelTransformContext(IContent source) : IModelTransformContext
    {
        public IContent Source { get; } = source;
    }
}
