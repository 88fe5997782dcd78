// Stand-in for the CMS host's content sources (EPiServer.ContentSources): models of remote sources
// and the registry that serves their items as content.
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.ContentSources;

public enum GuidFormat { Digits, Hyphens }

public class ContentSourceModel
{
    public string Key { get; set; } = string.Empty;
    public GuidFormat KeyFormat { get; set; }
    public string? SourceKey { get; set; }
    public string? SourceType { get; set; }
    public string? Type { get; set; }
    public string? DisplayName { get; set; }
    public IDictionary<string, string> PropertyMappings { get; set; } = new Dictionary<string, string>();
    public ContentTypeBase ContentTypeBase { get; set; }
    public Guid? ContentTypeGuid { get; set; }
}

public class ListContentSourceModelOptions { }

public interface IContentSource
{
    Task<IContent?> GetAsync(Guid contentGuid, CancellationToken cancellationToken = default);
}

public interface IContentSourceRegistry
{
    ContentSourceModel? GetModel(string key);
    IContentSource? Get(string key);
    IEnumerable<ContentSourceModel> ListModel(ListContentSourceModelOptions options);
}

public interface IContentSourceModelRepository
{
    Task<ContentSourceModel?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SaveAsync(ContentSourceModel model, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
