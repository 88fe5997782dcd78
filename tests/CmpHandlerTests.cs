/*
 * Requests pass through CmpJsonContentHandler, then CmpRedirectHandler, then a fake Server that
 * records each request it gets and answers with the test's function. The tests assert only on what
 * the server received. They check that JSON bodies arrive buffered with a Content-Length, and that
 * credential headers survive a redirect to the same host but not to another. They also check that
 * POST becomes GET on redirect except for 307 and 308, and that a redirect loop stops after
 * CmpRedirectHandler.MaxRedirects hops.
 */
using System.Net;
using System.Net.Http.Json;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class CmpHandlerTests
{
    /// <summary>Answers each request with the response the test gives for it, and keeps what it was sent.</summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry holds the request, its Content-Length header and its body text read at send
        /// time; both are null when the request has no content.
        /// </summary>
        public List<(HttpRequestMessage Request, long? Length, string? Body)> Received { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Received.Add((request, request.Content?.Headers.ContentLength, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return answer(request);
        }
    }

    private static HttpResponseMessage Redirect(HttpStatusCode status, string location) =>
        new(status) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    private static async Task<Server> SendThroughHandlers(HttpRequestMessage request, Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var server = new Server(answer);
        // The redirect handler sits between the JSON handler and the server, so every hop it
        // follows reaches Server and is recorded in Received.
        using var client = new HttpMessageInvoker(new CmpJsonContentHandler { InnerHandler = new CmpRedirectHandler { InnerHandler = server } });
        (await client.SendAsync(request, CancellationToken.None)).Dispose();
        return server;
    }

    [Fact]
    public async Task JsonContent_IsBufferedWithContentLength()
    {
        var server = await SendThroughHandlers(new HttpRequestMessage(HttpMethod.Post, "http://cmp.test/v3/assets") { Content = JsonContent.Create(new { title = "a" }) },
            _ => new HttpResponseMessage(HttpStatusCode.OK));

        var (_, length, body) = Assert.Single(server.Received);
        Assert.Equal("""{"title":"a"}""", body);
        // JsonContent computes no length of its own, so a matching Content-Length shows the
        // handler buffered the body: {"title":"a"} is 13 ASCII characters, so 13 bytes.
        Assert.Equal(body!.Length, length);
    }

    [Fact]
    public async Task Redirects_KeepCredentialsOnlyOnTheSameHost()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "http://cmp.test/v3/assets") { Headers = { { "Authorization", "Bearer t" }, { "X-USER-SSO-ID", "u" } } };
        // The first hop is a relative 302 to /v3/moved on the same host, and the second an
        // absolute 307 to other.test.
        var server = await SendThroughHandlers(request, r => r.RequestUri!.AbsolutePath switch
        {
            "/v3/assets" => Redirect(HttpStatusCode.Found, "/v3/moved"),
            "/v3/moved" => Redirect(HttpStatusCode.TemporaryRedirect, "http://other.test/files"),
            _ => new HttpResponseMessage(HttpStatusCode.OK)
        });

        Assert.Equal(["http://cmp.test/v3/assets", "http://cmp.test/v3/moved", "http://other.test/files"], server.Received.Select(r => r.Request.RequestUri!.ToString()));
        // After the same-host hop, Authorization and X-USER-SSO-ID are both still sent; after the
        // move to other.test, neither is.
        Assert.True(server.Received[1].Request.Headers.Contains("Authorization") && server.Received[1].Request.Headers.Contains("X-USER-SSO-ID"));
        Assert.False(server.Received[2].Request.Headers.Contains("Authorization") || server.Received[2].Request.Headers.Contains("X-USER-SSO-ID"));
    }

    [Theory]
    [InlineData(HttpStatusCode.SeeOther, "GET", null)]
    [InlineData(HttpStatusCode.Found, "GET", null)]
    [InlineData(HttpStatusCode.PermanentRedirect, "POST", """{"title":"a"}""")]
    public async Task PostRedirect_ChangesToGetExceptFor307And308(HttpStatusCode status, string method, string? body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "http://cmp.test/v3/assets") { Content = JsonContent.Create(new { title = "a" }) };
        var server = await SendThroughHandlers(request, r => r.RequestUri!.AbsolutePath == "/v3/assets" ? Redirect(status, "/v3/next") : new HttpResponseMessage(HttpStatusCode.OK));

        Assert.Equal(method, server.Received[1].Request.Method.Method);
        Assert.Equal(body, server.Received[1].Body);
    }

    [Fact]
    public async Task Redirects_StopAfterTheHopLimit()
    {
        var server = await SendThroughHandlers(new HttpRequestMessage(HttpMethod.Get, "http://cmp.test/loop"), _ => Redirect(HttpStatusCode.Found, "/loop"));

        // Every answer redirects to /loop again, so the server sees the first request plus
        // MaxRedirects followed hops and no more.
        Assert.Equal(CmpRedirectHandler.MaxRedirects + 1, server.Received.Count);
    }
}
