/*
 * Contract for listing, tracking and untracking asset usage in the library. Each call takes extra
 * request data and may override the client options. Track and UnTrack are also cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.CmpClient;

/// <summary>
/// Abstracts DAM http requests for lineage
/// </summary>
internal interface ICmpLineageClient
{
    Task<T> List<T>(object extraData, CmpClientOptions? cmpClientOptions = null);
    Task<T> Track<T>(string assetId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default);
    Task<T> UnTrack<T>(string assetId, string trackingId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default);
}
