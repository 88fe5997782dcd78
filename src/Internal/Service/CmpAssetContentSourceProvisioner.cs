/*
 * Deletes the content source registered under DamAssetSourceKey, after first detaching its content
 * type from every other content type. Contracts that point at that type are dropped, and property
 * definitions whose item type points at it are cleared. Nothing happens unless the registry
 * returns a model for the key. The content type edits run before the repository delete, and any
 * exception from either step is logged, so the success message is written only when both finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Removes the "Files" (cmp_asset) content source and its usages from content types.
/// </summary>
internal class CmpAssetContentSourceProvisioner
{
    private readonly IContentSourceModelRepository _contentSourceModelRepository;
    private readonly IContentSourceRegistry _contentSourceRegistry;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentModelUsage _contentModelUsage;
    private readonly ILogger<CmpAssetContentSourceProvisioner> _logger;
    /// <summary>
    /// Key used for the registry lookup, the repository delete and both log messages.
    /// </summary>
    internal const string DamAssetSourceKey = "DamAssetSource";

    public CmpAssetContentSourceProvisioner(IContentSourceModelRepository contentSourceModelRepository,
        IContentSourceRegistry contentSourceRegistry,
        IContentTypeRepository contentTypeRepository,
        IContentModelUsage contentModelUsage,
        ILogger<CmpAssetContentSourceProvisioner> logger)
    {
        _contentSourceModelRepository = contentSourceModelRepository;
        _contentSourceRegistry = contentSourceRegistry;
        _contentTypeRepository = contentTypeRepository;
        _contentModelUsage = contentModelUsage;
        _logger = logger;
    }

    /// <summary>
    /// Exceptions are caught, logged and not rethrown, and this includes cancellation, so a caller
    /// never sees a failure. Content types saved before a throw stay as they were saved.
    /// </summary>
    public async Task RemoveContentSourceAsync(CancellationToken cancellationToken)
    {
        var existing = _contentSourceRegistry.GetModel(DamAssetSourceKey);
        if (existing is not null)
        {
            try
            {
                RemoveCmpAssetUsage(existing.ContentTypeGuid);
                await _contentSourceModelRepository.DeleteAsync(DamAssetSourceKey, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.ContentSourceDeletionFailed(DamAssetSourceKey, ex);
                return;
            }
            _logger.DeletedContentSource(DamAssetSourceKey);
        }
    }

    /// <summary>
    /// A null GUID means the model has no content type to detach, so no content type is loaded or
    /// saved.
    /// </summary>
    private void RemoveCmpAssetUsage(Guid? contentTypeGuid)
    {
        if (contentTypeGuid is not null)
        {
            // The loaded type is needed below, where usages are listed by content type rather than
            // by GUID.
            var contentType = _contentTypeRepository.Load(contentTypeGuid.Value);

            // Removes contract value from content types
            var ctsWithReference = _contentTypeRepository.List().Where(ct => ct.Contracts.Any(c => c.GUID == contentTypeGuid));
            foreach (var ct in ctsWithReference)
            {
                var writable = ct.CreateWritableClone();
                // content types are immutable so create a clone and modify it instead
                writable.Contracts = ct.Contracts.Where(c => c.GUID != contentTypeGuid).ToList();
                _contentTypeRepository.Save(writable);
            }

            // Only property usages are handled here; other reference types are left untouched.
            var usage = _contentModelUsage.ListContentTypeUsages(contentType).Where(u => u.ReferenceType == ContentTypeUsageType.Property);
            foreach (var u in usage)
            {
                // find content types that hosts cmp asset content type to clear them
                foreach (var loadedContentType in u.Usages.OfType<KeyValuePair<int, string>>())
                {
                    var writable = _contentTypeRepository.Load(loadedContentType.Key).CreateWritableClone();

                    // content types are immutable so create a clone and modify it instead
                    foreach (var property in writable.PropertyDefinitions.Where(pd => pd.ItemTypeReference?.GUID == contentTypeGuid))
                    {
                        // The property definition stays on the type but no longer restricts its
                        // items to the removed content type.
                        property.ItemTypeReference = null;
                    }
                    // Saved even when no property matched, which writes an unchanged clone.
                    _contentTypeRepository.Save(writable);
                }
            }
        }
    }
}
