// Stand-in for the CMS host's editor extension points (EPiServer.Cms.Shell.*) that the module implements.
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.Shell.Service
{
    public interface IContentSelectorConfiguration { }

    public class ContentSelectorCommandContext
    {
        public IEnumerable<ContentTypeBase> BaseTypes { get; init; } = [];
        public IEnumerable<Guid> AllowedContentTypeGuids { get; init; } = [];
        public bool SupportsMultiSelect { get; init; }
    }

    public class ContentSelectorCommand
    {
        public required string CommandId { get; init; }
        public string? Label { get; init; }
        public string? Icon { get; init; }
        public string? ClientModuleUrl { get; init; }
        public IContentSelectorConfiguration? Configuration { get; init; }
    }

    public interface IContentSelectorCommandProvider
    {
        Task<IEnumerable<ContentSelectorCommand>> GetCommandsAsync(ContentSelectorCommandContext context, CancellationToken cancellationToken = default);
    }

    public interface IUploadConfigurationResolver
    {
        int Rank { get; }
        bool IsEnabled { get; }
        string ContentSourceKey { get; }
        string UploadUrl { get; }
        long FileSizeLimit { get; }
        bool CanHandleDuplicates { get; }
        string DefaultUploadFolderId { get; }
    }
}

namespace EPiServer.Cms.Shell.ContentSources
{
    public interface IContentSourceFormatter
    {
        bool IsApplicable(ContentType contentType);
        string GetContentSourceDisplayName(ContentSourceModel contentSourceModel);
        string? GetThumbnailUrl(IContent content, ContentType contentType, int width);
        string GetViewUrl(IContent content);
        ContentTypeBase GetContentTypeBase(IContent content, ContentTypeBase contentTypeBase);
        string RootContentSourceKey { get; }
        string RootContentSourceDisplayName { get; }
        string DefaultSortOrder { get; }
        string SourceSchemaName { get; }
        int SortIndex { get; }
        Guid[] ContentTypesToIgnore { get; }
    }

    public class ContentVariant
    {
        public required string Id { get; init; }
        public string? Name { get; init; }
        public string? Description { get; init; }
        public string? ThumbnailUrl { get; init; }
        public int? Width { get; init; }
        public int? Height { get; init; }
    }

    public interface IContentVariantProvider
    {
        bool IsApplicable(ContentType contentType);
        string GetDisplayName(ContentType contentType);
        IEnumerable<ContentVariant> GetVariants(IContent content, ContentType contentType);
        string? GetOwnerId(IContent content, ContentType contentType);
        bool TryGetDimensions(IContent content, ContentType contentType, out int width, out int height);
    }
}

namespace EPiServer.Cms.Shell.UI.Rest
{
    public interface IScheduledJobFilter
    {
        int Rank { get; }
        Task<IEnumerable<ScheduledJob>> FilterAsync(IEnumerable<ScheduledJob> jobs, CancellationToken cancellation = default);
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models
{
    public class StructureStoreContentDataModel
    {
        public ContentReference? ContentLink { get; set; }
        public string? Name { get; set; }
        public string? ThumbnailUrl { get; set; }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models.Transforms
{
    public enum TransformOrder { First, Default, Last }

    public interface IModelTransformContext
    {
        IContent Source { get; }
    }

    public interface IModelTransform
    {
        TransformOrder Order { get; }

        /// <summary>Transforms the target model of the context's source when the transform applies to it.</summary>
        Task TransformAsync(object target, IModelTransformContext context, CancellationToken cancellationToken = default);
    }

    public abstract class TransformBase<TTarget> : IModelTransform where TTarget : class
    {
        public virtual TransformOrder Order => TransformOrder.Default;

        protected virtual bool ShouldTransformInstance(IModelTransformContext context) => true;

        public abstract Task TransformInstanceAsync(IContent source, TTarget target, IModelTransformContext context, CancellationToken cancellationToken = default);

        public Task TransformAsync(object target, IModelTransformContext context, CancellationToken cancellationToken = default) =>
            target is TTarget typed && ShouldTransformInstance(context)
                ? TransformInstanceAsync(context.Source, typed, context, cancellationToken)
                : Task.CompletedTask;
    }
}
