/*
 * Defines fixed content source models for DAM images, videos and documents, plus rendition sources
 * for images and videos. All of them point at the "cmp" graph source and map Id and Name to item
 * metadata. Keys come from ContentSourceKeys in the options, and a rendition key is its main key
 * with "Rendition" appended. The Create methods save these models through the content source model
 * repository, and the Exists methods look them up by key.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.ContentSources;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class DamContentSourceRepository : IDamContentSourceRepository
{
    private readonly IContentSourceModelRepository _contentSourceRepository;
    private readonly IOptions<DamUIOptions> _options;

    internal const string CmpSourceKey = "cmp"; // The source key for the CMP graph source.
    internal const string ItemMetadataKey = "_itemMetadata.key"; // The property name for the CMP item ID in the content source.
    internal const string ItemMetadataDisplayName = "_itemMetadata.displayName"; // The property name for the CMP item display name in the content source.
    /// <summary>
    /// Prefix for display names; the image source, for example, is named this text followed by "
    /// Image".
    /// </summary>
    public static readonly string CmpSourceName = "Optimizely DAM";        
    /// <summary>
    /// One model per asset type, built once, so every save writes the same instance.
    /// </summary>
    private readonly Dictionary<DamAssetType, ContentSourceModel> _damContentSources;
    private readonly Dictionary<DamAssetType, ContentSourceModel> _renditionContentSources;

    public DamContentSourceRepository(IContentSourceModelRepository contentSourceRepository, IOptions<DamUIOptions> options)
    {
        _contentSourceRepository = contentSourceRepository;
        _options = options;
        // Options are read here once, so the models keep the keys present at construction.
        _damContentSources = new Dictionary<DamAssetType, ContentSourceModel>
        {
            { DamAssetType.Image, new()
                {
                    KeyFormat = GuidFormat.Digits,
                    Key = _options.Value.ContentSourceKeys[DamAssetType.Image],
                    SourceKey = CmpSourceKey,
                    SourceType = "cmp_PublicImageAsset",
                    Type = "graph",
                    DisplayName = $"{CmpSourceName} Image",
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { PropertyConstants.Id, ItemMetadataKey },
                        { PropertyConstants.Name, ItemMetadataDisplayName },
                    },
                    ContentTypeBase = ContentTypeBase.Image
                }
            },
            { DamAssetType.Video, new()
                {
                    KeyFormat = GuidFormat.Digits,
                    Key = _options.Value.ContentSourceKeys[DamAssetType.Video],
                    SourceKey = CmpSourceKey,
                    SourceType = "cmp_PublicVideoAsset",
                    Type = "graph",
                    DisplayName = $"{CmpSourceName} Video",
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { PropertyConstants.Id, ItemMetadataKey },
                        { PropertyConstants.Name, ItemMetadataDisplayName },
                    },
                    ContentTypeBase = ContentTypeBase.Video
                }
            },
            { DamAssetType.RawFile, new()
                {
                    KeyFormat = GuidFormat.Digits,
                    Key = _options.Value.ContentSourceKeys[DamAssetType.RawFile],
                    SourceKey = CmpSourceKey,
                    SourceType = "cmp_PublicRawFileAsset",
                    Type = "graph",
                    DisplayName = $"{CmpSourceName} Document",
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { PropertyConstants.Id, ItemMetadataKey },
                        { PropertyConstants.Name, ItemMetadataDisplayName },
                    },
                    ContentTypeBase = ContentTypeBase.Media
                }
            }
        };

        // There is no document entry, which matches SupportsRenditions, so rendition lookups for
        // documents fail.
        _renditionContentSources = new Dictionary<DamAssetType, ContentSourceModel>
        {
            { DamAssetType.Image, new()
                {
                    KeyFormat = GuidFormat.Digits,
                    Key = GetRenditionContentSourceKey(_options.Value.ContentSourceKeys[DamAssetType.Image]),
                    SourceKey = CmpSourceKey,
                    SourceType = "cmp_PublicImageAssetRendition",
                    Type = "graph",
                    DisplayName = $"{CmpSourceName} Image Rendition",
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { PropertyConstants.Id, ItemMetadataKey },
                        { PropertyConstants.Name, ItemMetadataDisplayName },
                    },
                    ContentTypeBase = ContentTypeBase.Image
                }
            },
            { DamAssetType.Video, new()
                {
                    KeyFormat = GuidFormat.Digits,
                    Key = GetRenditionContentSourceKey(_options.Value.ContentSourceKeys[DamAssetType.Video]),
                    SourceKey = CmpSourceKey,
                    SourceType = "cmp_PublicVideoAssetRendition",
                    Type = "graph",
                    DisplayName = $"{CmpSourceName} Video Rendition",
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { PropertyConstants.Id, ItemMetadataKey },
                        { PropertyConstants.Name, ItemMetadataDisplayName },
                    },
                    ContentTypeBase = ContentTypeBase.Video
                }
            }
        };
    }

    /// <summary>
    /// Only images and videos have rendition sources.
    /// </summary>
    internal static bool SupportsRenditions(DamAssetType assetType) => assetType is DamAssetType.Image or DamAssetType.Video;

    /// <summary>
    /// Example: a main key of "DamImage" gives "DamImageRendition".
    /// </summary>
    internal static string GetRenditionContentSourceKey(string contentSourceKey) => $"{contentSourceKey}Rendition"; // Rendition content sources are linked to the main content sources by their keys.

    /// <summary>
    /// Skips documents and empty keys. With Image "a", Video "" and RawFile "c", the result is only
    /// "aRendition".
    /// </summary>
    internal static IEnumerable<string> GetRenditionContentSourceKeys(DamUIOptions options)
    {
        return options.ContentSourceKeys
            .Where(x => SupportsRenditions(x.Key) && !string.IsNullOrEmpty(x.Value))
            .Select(x => GetRenditionContentSourceKey(x.Value));
    }

    /// <summary>
    /// Checks only the main source, reading its key from the options, which is the same key the
    /// model holds.
    /// </summary>
    public async Task<bool> ExistsAsync(DamAssetType assetType, CancellationToken cancellationToken = default)
    {
        var contentSource = await _contentSourceRepository.GetAsync(_options.Value.ContentSourceKeys[assetType], cancellationToken);
        return contentSource is not null;
    }

    /// <summary>
    /// Returns false for documents without querying the repository.
    /// </summary>
    public async Task<bool> ExistsRenditionAsync(DamAssetType assetType, CancellationToken cancellationToken = default)
    {
        if (!_renditionContentSources.TryGetValue(assetType, out var renditionSource))
        {
            return false;
        }

        var contentSource = await _contentSourceRepository.GetAsync(renditionSource.Key, cancellationToken);
        return contentSource is not null;
    }

    /// <summary>
    /// Saves the main model and, for images and videos, its rendition as well. The dictionary
    /// indexer throws KeyNotFoundException for any asset type other than the three defined.
    /// </summary>
    public async Task CreateAsync(DamAssetType assetType, CancellationToken cancellationToken = default)
    {
        await _contentSourceRepository.SaveAsync(_damContentSources[assetType], cancellationToken);
        if (_renditionContentSources.TryGetValue(assetType, out var renditionSource))
        {
            await _contentSourceRepository.SaveAsync(renditionSource, cancellationToken);
        }
    }

    /// <summary>
    /// Saves only the rendition, leaving the main source untouched; for documents it does nothing.
    /// </summary>
    public async Task CreateRenditionAsync(DamAssetType assetType, CancellationToken cancellationToken = default)
    {
        if (_renditionContentSources.TryGetValue(assetType, out var renditionSource))
        {
            await _contentSourceRepository.SaveAsync(renditionSource, cancellationToken);
        }
    }   
}
