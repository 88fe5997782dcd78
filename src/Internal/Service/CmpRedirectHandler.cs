/*
 * Follows redirects on the CMP HttpClient, whose primary handler has automatic redirects off. The
 * Location is resolved against the request URI, for at most MaxRedirects hops. A 303, and a 301 or
 * 302 after a POST, go on as a GET without a body; 307 and 308 keep the method and the body. The
 * credentials (Authorization, X-USER-SSO-ID) go along only while the redirect stays on the same host.
 */
using System.Net;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal sealed class CmpRedirectHandler : DelegatingHandler
{
    internal const int MaxRedirects = 5;

    private static readonly string[] CredentialHeaders = ["Authorization", "X-USER-SSO-ID"];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        for (var hop = 0; hop < MaxRedirects && IsRedirect(response.StatusCode) && response.Headers.Location is { } location; hop++)
        {
            var target = new Uri(request.RequestUri!, location);
            var asGet = response.StatusCode == HttpStatusCode.SeeOther
                || (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found && request.Method == HttpMethod.Post);
            var sameHost = string.Equals(target.Host, request.RequestUri!.Host, StringComparison.OrdinalIgnoreCase);

            var redirect = new HttpRequestMessage(asGet ? HttpMethod.Get : request.Method, target)
            {
                Version = request.Version,
                Content = asGet ? null : request.Content
            };
            foreach (var header in request.Headers)
            {
                if (sameHost || !CredentialHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                {
                    redirect.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            response.Dispose();
            request = redirect;
            response = await base.SendAsync(request, cancellationToken);
        }

        return response;
    }

    private static bool IsRedirect(HttpStatusCode statusCode) => statusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found
        or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}
