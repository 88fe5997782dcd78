/*
 * Contract to load one content item by its GUID from the named content source, with optional
 * cancellation.
 */
using EPiServer.Core;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Encapsulates methods to return content of any type in DAM.
/// </summary>
internal interface IDamContentService
{
    Task<IContent> GetItemAsync(Guid contentGuid, string contentSourceKey, CancellationToken cancellationToken = default);
}
