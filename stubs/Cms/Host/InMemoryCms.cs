// Stand-in for the CMS host's content repositories, held in memory. Languages, content types, content
// source models and pages come from the JSON seed file named by "CmsStandIn:CmsSeed"; a content source
// model of type "graph" serves the Graph seed's items of its SourceType as content.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Optimizely.Graph.Core.Client;

namespace EPiServer.StandIn;

public class InMemoryCms : IContentLoader, IContentTypeRepository, IContentModelUsage, ILanguageBranchRepository,
    IContentSoftLinkRepository, IPermanentLinkMapper, IContentSourceRegistry, IContentSourceModelRepository
{
    private sealed record LanguageSeed(int ID, string Code);
    private sealed record PropertyDefinitionSeed(string Name, Guid? ItemType);
    private sealed record ContentTypeSeed(int ID, Guid GUID, string Name, string? DisplayName, string? Source, ContentTypeBase Base, Guid[]? Contracts, PropertyDefinitionSeed[]? PropertyDefinitions);
    private sealed record PageLanguageSeed(string Name, Dictionary<string, JsonNode?>? Properties);
    private sealed record PageSeed(int ID, Guid Guid, int ContentType, Dictionary<string, PageLanguageSeed> Languages);
    private sealed record Seed(LanguageSeed[]? Languages, ContentTypeSeed[]? ContentTypes, ContentSourceModel[]? ContentSources, PageSeed[]? Pages);

    private static readonly JsonSerializerOptions SeedOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private readonly SeededGraphClient _graph;
    private readonly List<LanguageBranch> _languages;
    private readonly List<ContentType> _contentTypes;
    private readonly Dictionary<string, ContentSourceModel> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Language, StandInContent Page)> _pages = new();
    private readonly List<SoftLink> _softLinks = new();
    private readonly object _lock = new();

    public InMemoryCms(IConfiguration configuration, IHostEnvironment environment, SeededGraphClient graph)
    {
        _graph = graph;
        var path = configuration["CmsStandIn:CmsSeed"];
        var seed = path is null ? new Seed(null, null, null, null)
            : JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(environment.ContentRootPath, path)), SeedOptions)!;

        _languages = (seed.Languages ?? []).Select(l => new LanguageBranch { ID = l.ID, Culture = CultureInfo.GetCultureInfo(l.Code) }).ToList();
        _contentTypes = (seed.ContentTypes ?? []).Select(t => new ContentType
        {
            ID = t.ID, GUID = t.GUID, Name = t.Name, DisplayName = t.DisplayName ?? t.Name, Source = t.Source, Base = t.Base,
            Contracts = (t.Contracts ?? []).Select(g => new ContentTypeReference(g)).ToList(),
            PropertyDefinitions = (t.PropertyDefinitions ?? []).Select(p => new PropertyDefinition
            {
                Name = p.Name, ItemTypeReference = p.ItemType is { } item ? new ContentTypeReference(item) : null
            }).ToList()
        }).ToList();

        foreach (var model in seed.ContentSources ?? [])
        {
            SaveModel(model);
        }

        foreach (var page in seed.Pages ?? [])
        {
            foreach (var (language, content) in page.Languages)
            {
                var item = new StandInContent { ContentLink = new ContentReference(page.ID), ContentGuid = page.Guid, Name = content.Name, ContentTypeID = page.ContentType };
                foreach (var (name, value) in content.Properties ?? [])
                {
                    // A property given as { "provider": key, "assetId": guid } is a reference to that source's item.
                    var reference = value?["provider"] is { } provider && value["assetId"] is { } assetId
                        ? new ContentReference(IdFor(Guid.Parse((string)assetId!)), 0, (string?)provider)
                        : null;
                    item.Property.Set(name, reference ?? ToValue(value));
                    if (reference is not null)
                    {
                        _softLinks.Add(new SoftLink { OwnerContentLink = item.ContentLink, OwnerLanguage = CultureInfo.GetCultureInfo(language), ReferencedContentLink = reference });
                    }
                }

                _pages.Add((language, item));
            }
        }
    }

    /// <summary>The content id of a source item, derived from all of its GUID (never 0).</summary>
    public static int IdFor(Guid guid) =>
        Math.Max(1, Enumerable.Range(0, 4).Aggregate(0, (id, i) => id ^ BitConverter.ToInt32(guid.ToByteArray(), i * 4)) & 0x7FFFFFFF);

    // Content loading

    public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData =>
        TryGet(contentLink, _languages.FirstOrDefault()?.Culture, out content);

    public bool TryGet<T>(ContentReference contentLink, CultureInfo? language, out T content) where T : IContentData =>
        Found(contentLink.ProviderName is { } provider
            ? Items(provider).FirstOrDefault(c => c.ContentLink.ID == contentLink.ID)
            : _pages.Where(p => p.Page.ContentLink.ID == contentLink.ID)
                .OrderByDescending(p => p.Language == language?.Name).Select(p => p.Page).FirstOrDefault(), out content);

    public bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData =>
        Found(_pages.Select(p => p.Page).FirstOrDefault(p => p.ContentGuid == contentGuid)
            ?? ListModel(new()).SelectMany(m => Items(m.Key)).FirstOrDefault(c => c.ContentGuid == contentGuid), out content);

    private static bool Found<T>(IContent? item, out T content)
    {
        content = item is T typed ? typed : default!;
        return item is T;
    }

    public PermanentLinkMap? Find(ContentReference contentReference) =>
        TryGet(contentReference, out IContent content) ? new PermanentLinkMap { Guid = content.ContentGuid, ContentReference = contentReference } : null;

    public IEnumerable<SoftLink> Load(string providerName, ref int? totalCount, DateTime? modifiedSince, int startIndex, int maxRows, bool includeDeleted)
    {
        var links = _softLinks.Where(l => l.ReferencedContentLink.ProviderName == providerName).ToList();
        totalCount = links.Count;
        return links.Skip((startIndex - 1) * maxRows).Take(maxRows).ToList();
    }

    // Languages and content types

    public LanguageBranch? Load(int id) => _languages.FirstOrDefault(l => l.ID == id);

    public LanguageBranch? Load(CultureInfo language) => _languages.FirstOrDefault(l => l.Culture.Name == language.Name);

    ContentType? IContentTypeRepository.Load(Guid guid) { lock (_lock) { return _contentTypes.FirstOrDefault(t => t.GUID == guid); } }

    ContentType? IContentTypeRepository.Load(int id) { lock (_lock) { return _contentTypes.FirstOrDefault(t => t.ID == id); } }

    public IEnumerable<ContentType> List() { lock (_lock) { return _contentTypes.ToList(); } }

    public void Save(ContentType contentType)
    {
        lock (_lock)
        {
            _contentTypes.RemoveAll(t => t.ID == contentType.ID);
            _contentTypes.Add(contentType);
        }
    }

    public IEnumerable<ContentTypeModelUsage> ListContentTypeUsages(ContentType contentType)
    {
        var usages = List().SelectMany(t => t.PropertyDefinitions
            .Where(p => p.ItemTypeReference?.GUID == contentType.GUID)
            .Select(p => new KeyValuePair<int, string>(t.ID, p.Name))).ToList();
        return usages.Count == 0 ? [] : [new ContentTypeModelUsage { ReferenceType = ContentTypeUsageType.Property, Usages = usages }];
    }

    // Content sources

    public ContentSourceModel? GetModel(string key) { lock (_lock) { return _sources.GetValueOrDefault(key); } }

    public IContentSource? Get(string key) => GetModel(key) is null ? null : new Source(this, key);

    public IEnumerable<ContentSourceModel> ListModel(ListContentSourceModelOptions options) { lock (_lock) { return _sources.Values.ToList(); } }

    public Task<ContentSourceModel?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(GetModel(key));

    public Task SaveAsync(ContentSourceModel model, CancellationToken cancellationToken = default)
    {
        SaveModel(model);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _sources.Remove(key);
        }

        return Task.CompletedTask;
    }

    private void SaveModel(ContentSourceModel model)
    {
        lock (_lock)
        {
            // A saved graph source gets a content type of its own, with a property for each item property.
            if (model.Type == "graph" && model.ContentTypeGuid is null)
            {
                var contentType = new ContentType
                {
                    ID = _contentTypes.Select(t => t.ID).DefaultIfEmpty().Max() + 1, GUID = Guid.NewGuid(), Name = model.Key,
                    DisplayName = model.SourceType ?? model.Key, Source = "graph", Base = model.ContentTypeBase,
                    PropertyDefinitions = _graph.Items(model.SourceType).SelectMany(i => i.Select(p => p.Key))
                        .Distinct(StringComparer.OrdinalIgnoreCase).Select(name => new PropertyDefinition { Name = name }).ToList()
                };
                _contentTypes.Add(contentType);
                model.ContentTypeGuid = contentType.GUID;
            }

            _sources[model.Key] = model;
        }
    }

    private IEnumerable<StandInContent> Items(string key)
    {
        var model = GetModel(key);
        if (model?.Type != "graph")
        {
            return [];
        }

        var contentTypeId = model.ContentTypeGuid is { } guid ? ((IContentTypeRepository)this).Load(guid)?.ID ?? 0 : 0;
        return _graph.Items(model.SourceType).Select(item =>
        {
            var contentGuid = Guid.Parse((string)Lookup(item, (model.PropertyMappings.TryGetValue("Id", out var idKey) ? idKey : "Id"))!);
            var content = new StandInContent
            {
                ContentLink = new ContentReference(IdFor(contentGuid), 0, model.Key), ContentGuid = contentGuid, ContentTypeID = contentTypeId,
                Name = (string?)Lookup(item, (model.PropertyMappings.TryGetValue("Name", out var nameKey) ? nameKey : "Name")) ?? contentGuid.ToString()
            };
            foreach (var (name, value) in item)
            {
                content.Property.Set(name, ToValue(value));
            }

            return content;
        });
    }

    private static JsonNode? Lookup(JsonObject item, string path) =>
        path.Split('.').Aggregate((JsonNode?)item, (node, name) => node is JsonObject o
            ? o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null);

    /// <summary>A JSON value as a property value: objects become blocks, arrays of objects lists of blocks.</summary>
    private static object? ToValue(JsonNode? node) => node switch
    {
        JsonObject o => o.Aggregate(new BlockData(), (block, p) => { block.Property.Set(p.Key, ToValue(p.Value)); return block; }),
        JsonArray a when a.All(i => i is JsonObject) => a.Select(i => (IContentData)ToValue(i)!).ToList(),
        JsonArray a => a.Select(ToValue).ToList(),
        JsonValue v when v.TryGetValue(out int i) => i,
        JsonValue v when v.TryGetValue(out double d) => d,
        JsonValue v when v.TryGetValue(out bool b) => b,
        JsonValue v => v.ToString(),
        _ => null
    };

    private sealed class Source(InMemoryCms cms, string key) : IContentSource
    {
        public Task<IContent?> GetAsync(Guid contentGuid, CancellationToken cancellationToken = default) =>
            Task.FromResult<IContent?>(cms.Items(key).FirstOrDefault(c => c.ContentGuid == contentGuid));
    }
}
