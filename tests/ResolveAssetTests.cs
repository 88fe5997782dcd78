/*
 * Exercises the endpoints that turn a DAM asset id into CMS content, each through its route
 * aliases, against one host shared by the whole class. HostFixture starts that host once.
 * Client(user) tags every request with a user, so a test can read back only its own notifications.
 * Post sends JSON and returns the status with the parsed body. The tests check that body for
 * resolved links, for validation messages keyed by property and for batch results. The last test
 * inspects the content sources the host's startup left behind.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.ContentSources;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

/// <summary>
/// Through IClassFixture, xUnit creates one instance for the test class. It calls InitializeAsync
/// before the first test and DisposeAsync after the last, so all tests share one host and its
/// state.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    public async Task InitializeAsync() => App = await TestHost.StartAsync();

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>A client signed in as a user of its own, so that notifications can be told apart.</summary>
    public HttpClient Client(string user)
    {
        var client = App.GetTestClient();
        // Set as a default header, so every request from this client carries the same user.
        client.DefaultRequestHeaders.Add("X-StandIn-User", user);
        return client;
    }
}

public class ResolveAssetTests(HostFixture host) : IClassFixture<HostFixture>
{
    private const string Module = "/EPiServer/DamIntegration/";
    /// <summary>
    /// Ids of assets in the host's seed data. Image, Video and ImageRendition resolve in the tests
    /// below, while the lookup for Pdf fails.
    /// </summary>
    private const string Image = "aa000000-0000-4000-8000-000000000001", Video = "aa000000-0000-4000-8000-000000000003",
        Pdf = "aa000000-0000-4000-8000-000000000004", ImageRendition = "aa000000-0000-4000-8000-000000000011";

    private static async Task<(HttpStatusCode Status, JsonNode? Body)> Post(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(Module + path, body);
        var text = await response.Content.ReadAsStringAsync();
        // Bodies can be empty, as with a 404, and JsonNode.Parse throws on an empty string, so
        // those bodies give null.
        return (response.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
    }

    [Theory]
    [InlineData("stores/damcontent")]
    [InlineData("DamContent/Post")]
    [InlineData("DamContent/Resolve")]
    public async Task KnownImage_ResolvesToContent(string path)
    {
        // assetType 0 is used for images throughout, and all three routes must give the same
        // content for the same request.
        var (status, body) = await Post(host.Client("editor"), path, new { id = Image, assetType = 0 });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(Image, (string?)body!["contentGuid"]);
        Assert.EndsWith("_DamImageSource", (string?)body["contentLink"]);
        // The permanent link carries the GUID in the "N" format: 32 hex digits without hyphens.
        Assert.Equal($"/link/{Guid.Parse(Image):N}", (string?)body["permanentLink"]);
    }

    /// <summary>
    /// The rows pin the checking order. An empty id is refused before the GUID check. "abc" with
    /// assetType 7 reports only the Id error, so the type is checked only once the id is a valid
    /// GUID. Errors come back keyed by property name, each as an array of messages.
    /// </summary>
    [Theory]
    [InlineData("stores/damcontent", "", 0, "Id", "'Id' must be specified")]
    [InlineData("DamContent/Post", "", 0, "Id", "'Id' must be specified")]
    [InlineData("stores/damcontent", "abc", 0, "Id", "'Id' must be valid GUID")]
    [InlineData("DamContent/Post", "abc", 7, "Id", "'Id' must be valid GUID")]
    [InlineData("stores/damcontent", Image, 7, "AssetType", "'assetType' not supported")]
    [InlineData("DamContent/Post", Image, 7, "AssetType", "'assetType' not supported")]
    public async Task InvalidRequests_AreRefusedInOrder(string path, string id, int assetType, string key, string message)
    {
        var (status, body) = await Post(host.Client("editor"), path, new { id, assetType });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(message, (string?)body![key]![0]);
    }

    [Theory]
    [InlineData("stores/damcontent")]
    [InlineData("DamContent/Post")]
    public async Task UnknownAsset_IsNotFound(string path) =>
        Assert.Equal(HttpStatusCode.NotFound, (await Post(host.Client("editor"), path, new { id = Guid.NewGuid(), assetType = 0 })).Status);

    [Fact]
    public async Task Rendition_ResolvesThroughTheRenditionSource_OnlyForTypesWithRenditions()
    {
        var client = host.Client("editor");
        // With isRendition set, an image id resolves through the image rendition source, whose
        // name ends the content link.
        var (status, body) = await Post(client, "DamContent/Post", new { id = ImageRendition, assetType = 0, isRendition = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.EndsWith("_DamImageSourceRendition", (string?)body!["contentLink"]);

        (status, body) = await Post(client, "DamContent/Post", new { id = Pdf, assetType = 2, isRendition = true });
        // assetType 2 with isRendition is refused as unsupported. This matches the Start test
        // below, which finds rendition sources only for images and videos.
        Assert.Equal("'assetType' not supported", (string?)body!["AssetType"]![0]);
    }

    [Theory]
    [InlineData("stores/damcontent")]
    [InlineData("DamContent/Post")]
    public async Task FailingLookup_IsRefusedAndNotifiesTheUser(string path)
    {
        // A user name of its own keeps this test's notifications apart from those of other tests
        // on the shared host.
        var user = $"user-{Guid.NewGuid():N}";
        var client = host.Client(user);
        var (status, body) = await Post(client, path, new { id = Pdf, assetType = 2 });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        var notification = Assert.Single((await client.GetFromJsonAsync<JsonArray>("/EPiServer/standin/notifications"))!);
        // The message under damAssetRequest in the 400 body is the same text the user is notified
        // with, and it names the asset id.
        Assert.Equal((string?)body!["damAssetRequest"]![0], (string?)notification!["content"]);
        Assert.Contains(Pdf, (string?)notification["content"]);
    }

    [Theory]
    [InlineData("stores/damcontent/PostBatch")]
    [InlineData("DamContent/PostBatch")]
    [InlineData("DamContent/ResolveBatch")]
    public async Task Batch_ReturnsTheResolvedItems_AndFailsOnlyWhenNoneResolve(string path)
    {
        var user = $"user-{Guid.NewGuid():N}";
        var client = host.Client(user);
        // The batch holds one valid video, one id that is not a GUID and one unknown GUID. It
        // answers 200 with the video alone and drops the other two.
        var (status, body) = await Post(client, path, new { assets = new object[] { new { id = Video, assetType = 1 }, new { id = "abc", assetType = 0 }, new { id = Guid.NewGuid(), assetType = 0 } } });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(Video, (string?)Assert.Single(body!.AsArray())!["contentGuid"]);

        (status, _) = await Post(client, path, new { assets = new object[] { new { id = "", assetType = 0 }, new { id = Pdf, assetType = 2 } } });
        // When no asset in the batch resolves, the call fails with 400. After both calls the user
        // holds a single notification, which joins the messages for the empty id and the PDF in
        // one text.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var notification = (string?)Assert.Single((await client.GetFromJsonAsync<JsonArray>("/EPiServer/standin/notifications"))!)!["content"];
        Assert.Contains("Asset with empty Id was skipped; ", notification);
        Assert.Contains($"Asset '{Pdf}' failed to process", notification);
    }

    [Theory]
    [InlineData("stores/damcontent/GetAvailableTypes")]
    [InlineData("DamContent/GetAvailableTypes")]
    public async Task AvailableTypes_ListTheInterfacesOfExistingSources(string path) =>
        Assert.Equal(["EPiServer.Core.IContentImage", "EPiServer.Core.IContentVideo"], await host.Client("editor").GetFromJsonAsync<string[]>(Module + path));

    [Fact]
    public void Start_CreatesRenditionSources_AndRemovesTheOldAssetSourceWithItsUses()
    {
        // Reads the registry and content types in the state the host's startup left them.
        var registry = host.App.Services.GetRequiredService<IContentSourceRegistry>();
        var pageType = host.App.Services.GetRequiredService<IContentTypeRepository>().Load(1)!;

        Assert.NotNull(registry.GetModel("DamImageSourceRendition"));
        Assert.NotNull(registry.GetModel("DamVideoSourceRendition"));
        // The old source is gone from the registry. The content type loaded by ID 1 lists no
        // contracts, and none of its property definitions still references an item type.
        Assert.Null(registry.GetModel("DamAssetSource"));
        Assert.Empty(pageType.Contracts);
        Assert.All(pageType.PropertyDefinitions, p => Assert.Null(p.ItemTypeReference));
    }
}
