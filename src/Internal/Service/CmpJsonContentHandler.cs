/*
 * The outer handler on the CMP HttpClient. CmpClient attaches its body as JsonContent, which has no
 * length and would go out chunked; this handler buffers such a body first, so the request carries a
 * Content-Length and its content can be sent again, for example after a redirect.
 */
using System.Net.Http.Json;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal sealed class CmpJsonContentHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is JsonContent jsonContent)
        {
            var buffered = new ByteArrayContent(await jsonContent.ReadAsByteArrayAsync(cancellationToken));
            foreach (var header in jsonContent.Headers)
            {
                buffered.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            request.Content = buffered;
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
