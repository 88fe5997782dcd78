/*
 * Loads one content item by GUID from the content source registered under a given key. An unknown
 * key throws InvalidOperationException naming that key; otherwise the call, with its cancellation
 * token, goes to that source's GetAsync.
 */
using EPiServer.ContentSources;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class DefaultDamContentService : IDamContentService
{
    private IContentSourceRegistry _contentSourceRegistry;

    public DefaultDamContentService(IContentSourceRegistry contentSourceRegistry)
    {
        _contentSourceRegistry = contentSourceRegistry;
    }

    public async Task<IContent> GetItemAsync(Guid contentGuid, string contentSourceKey, CancellationToken cancellationToken = default)
    {
        var contentSource = _contentSourceRegistry.Get(contentSourceKey) ??
                            throw new InvalidOperationException($"Content source with key '{contentSourceKey}' not found.");

        return await contentSource.GetAsync(contentGuid, cancellationToken);
    }
}
