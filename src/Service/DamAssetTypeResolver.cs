/*
 * Works out which picker asset kinds (image, video, raw file) can be offered, by mapping
 * configured content source keys to models registered in the content source registry. That map is
 * built once and kept in a shared cache under a fixed key for five minutes, sliding unless it is empty.
 * Both public methods read the same cached map: one intersects it with the requested base types
 * and allowed content type GUIDs, and the other turns it into CMS content interfaces.
 */
using EPiServer.ContentSources;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Cache;

using EPiServer.Cms.DamIntegration.UI.Core;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Resolves the picker asset types that are currently available based on the configured content source keys.
/// </summary>
internal class DamAssetTypeResolver : IDamAssetTypeResolver
{
    /// <summary>
    /// Sliding lifetime for a map with entries, so each read within five minutes pushes expiry
    /// forward; registry changes show up only once the entry has gone unread for that long. An
    /// empty map, as after a failed lookup, expires five minutes after it was loaded.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One process-wide key, so all callers share a single map no matter which base types they
    /// request.
    /// </summary>
    private const string AvailableAssetTypesCacheKey = "DamAssetTypeResolver:available-asset-types";
    private readonly IContentSourceRegistry _contentSourceRegistry;
    private readonly IOptions<DamUIOptions> _options;
    private readonly ISynchronizedObjectInstanceCache _cache;
    private readonly ILogger<DamAssetTypeResolver> _logger;

    public DamAssetTypeResolver(
        IContentSourceRegistry contentSourceRegistry,
        IOptions<DamUIOptions> options,
        ISynchronizedObjectInstanceCache cache,
        ILogger<DamAssetTypeResolver> logger)
    {
        _contentSourceRegistry = contentSourceRegistry;
        _options = options;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetValidPickerAssetTypes( 
        IEnumerable<ContentTypeBase> baseTypes, 
        IEnumerable<Guid> allowedContentTypeGuids)
    {
        var requestedBaseTypes = baseTypes.ToHashSet();
        var allowedContentTypeGuidSet = allowedContentTypeGuids.ToHashSet();
        // An empty base type set counts as a request for all media. For example, no base types
        // gives image, video and raw file, while {Image} gives only image. Only all-media enables
        // raw files.
        var requestsAllMedia = requestedBaseTypes.Count == 0 || requestedBaseTypes.Contains(ContentTypeBase.Media);
        var requestsImage = requestsAllMedia || requestedBaseTypes.Contains(ContentTypeBase.Image);
        var requestsVideo = requestsAllMedia || requestedBaseTypes.Contains(ContentTypeBase.Video);
        var availableAssetTypes = GetAvailableAssetTypes();
        var validAssetTypes = new List<string>(3);

        // The fixed order keeps the output in the order image, video, raw_file, with at most three
        // entries.
        foreach (var (isRequested, assetType) in new[]
        {
            (requestsImage, DamAssetType.Image),
            (requestsVideo, DamAssetType.Video),
            (requestsAllMedia, DamAssetType.RawFile)
        })
        {
            // Requested kinds are skipped if no registered model backs them in this environment.
            if (!isRequested || !availableAssetTypes.TryGetValue(assetType, out var sourceModel))
            {
                continue;
            }

            // An empty GUID set means no content type limit. Otherwise the model must have a
            // ContentTypeGuid in the set, and a model with no GUID is always excluded.
            if (allowedContentTypeGuidSet.Count > 0 && (
                !sourceModel.ContentTypeGuid.HasValue || 
                !allowedContentTypeGuidSet.Contains(sourceModel.ContentTypeGuid.Value)
            ))
            {
                continue;
            }

            validAssetTypes.Add(ToPickerAssetType(assetType));
        }

        return validAssetTypes;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Type>> GetAvailableContentTypesAsync(
            CancellationToken cancellationToken)
    {
        // Computed synchronously from the cached map and wrapped in a completed task.
        var availableAssetTypes = GetAvailableAssetTypes();

        var availableContentTypes = new List<Type>(3);

        if (availableAssetTypes.ContainsKey(DamAssetType.Image))
        {
            availableContentTypes.Add(typeof(EPiServer.Core.IContentImage));
        }

        if (availableAssetTypes.ContainsKey(DamAssetType.Video))
        {
            availableContentTypes.Add(typeof(EPiServer.Core.IContentVideo));
        }

        if (availableAssetTypes.ContainsKey(DamAssetType.RawFile))
        {
            availableContentTypes.Add(typeof(EPiServer.Core.IContentMedia));
        }

        return Task.FromResult<IReadOnlyList<Type>>(availableContentTypes);
    }

    private Dictionary<DamAssetType, ContentSourceModel> GetAvailableAssetTypes()
    {
        // ReadStrategy.Wait makes concurrent callers on a cache miss wait for a single load
        // instead of each querying the registry.
        return _cache.ReadThrough(
            AvailableAssetTypesCacheKey,
            LoadAvailableAssetTypes,
            map => new CacheEvictionPolicy(CacheDuration, map.Count == 0 ? CacheTimeoutType.Absolute : CacheTimeoutType.Sliding),
            ReadStrategy.Wait);
    }

    private Dictionary<DamAssetType, ContentSourceModel> LoadAvailableAssetTypes()
    {
        // Keys whose GetModel result is null are dropped. A throw anywhere here, including a
        // duplicate key in ToDictionary, yields an empty map.
        try
        {
            // Resolve all configured asset types and filter out any that are not available (not registered) in the current environment.
            return _options.Value.ContentSourceKeys
                .Select(keyMapping => (keyMapping.Key, Model: _contentSourceRegistry.GetModel(keyMapping.Value)))
                .Where(x => x.Model is not null)
                .ToDictionary(x => x.Key, x => x.Model!);
        }
        catch (Exception ex)
        {
            // The empty map is returned and cached with an absolute lifetime, so no asset kinds
            // are offered until the entry expires five minutes later, however often it is read.
            _logger.LogError(ex, "Failed to resolve available DAM content sources.");
            return [];
        }
    }

    /// <summary>
    /// Maps a <see cref="DamAssetType"/> to its picker protocol value (<c>image</c>, <c>video</c> or <c>raw_file</c>).
    /// </summary>
    /// <param name="assetType">The asset type to convert. Must be one of the known <see cref="DamAssetType"/> values.</param>
    /// <returns>The picker asset type value used by the DAM content selector.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="assetType"/> is not a known <see cref="DamAssetType"/>.</exception>
    private static string ToPickerAssetType(DamAssetType assetType)
    => assetType switch
    {
        DamAssetType.Image => "image",
        DamAssetType.Video => "video",
        DamAssetType.RawFile => "raw_file",
        _ => throw new ArgumentOutOfRangeException(nameof(assetType), assetType, "Unknown DAM asset type.")
    };
}
