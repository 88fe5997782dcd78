/*
 * Contract for typed library API calls by relative URI and HTTP method, using either default
 * options or per-call options with cancellation.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.CmpClient;

internal interface ICmpClient
{
    Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData);

    Task<T> SendAsync<T>(
        CmpClientOptions cmpClientOptions,
        string relativeUri,
        HttpMethod method,
        object extraData,
        CancellationToken cancellationToken = default);

    Task<T> PostAsync<T>(string relativeUri, object extraData);
}
