/*
 * Answers whether Optimizely Graph has a source named cmp, caching the answer under one fixed key
 * in the synchronized object cache so that most calls skip the Graph request.
 */
using EPiServer.Framework.Cache;
using Optimizely.Graph.Core.Client;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class GraphCmpSourceChecker : ICmpSourceChecker
{
    private IGraphClient _graphClient;
    private ISynchronizedObjectInstanceCache _cache;

    private const string CacheKeyCmpSourceIndexed = "DamContentSourceRepository:graph_cmp_indexed";

    private static readonly TimeSpan CacheTimeoutWhenIndexed = TimeSpan.FromHours(4);
    private static readonly TimeSpan CacheTimeoutWhenNotIndexed = TimeSpan.FromMinutes(30);

    public GraphCmpSourceChecker(IGraphClient graphClient, ISynchronizedObjectInstanceCache cache)
    {
        _graphClient = graphClient;
        _cache = cache;
    }

    public async Task<bool> IsCmpSourceIndexedAsync(CancellationToken cancellationToken = default)
    {
        // A cached entry is used only if it is a bool; anything else falls through to a fresh
        // query whose result overwrites it.
        if (_cache.TryGet(CacheKeyCmpSourceIndexed, ReadStrategy.Immediate, out object? cachedResult) &&
            cachedResult is bool isIndexedCacheValue)
        {
            return isIndexedCacheValue;
        }

        var result = await _graphClient.SourceExistsAsync(DamContentSourceRepository.CmpSourceKey, cancellationToken);
        // A positive answer is kept for 4 hours and a negative one for 30 minutes, so a source
        // indexed later is noticed sooner. Both timeouts are absolute, so reads do not keep the
        // entry alive longer.
        var cacheTimeout = result ? CacheTimeoutWhenIndexed : CacheTimeoutWhenNotIndexed;
        _cache.Insert(CacheKeyCmpSourceIndexed, result, new CacheEvictionPolicy(cacheTimeout, CacheTimeoutType.Absolute));

        return result;
    }
}
