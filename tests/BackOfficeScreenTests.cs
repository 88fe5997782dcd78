/*
 * Each test starts its own in-process app through TestHost.StartAsync, optionally with
 * configuration overrides, and calls the module's back-office screens under
 * /EPiServer/DamIntegration/ with the test client. The tests check that the features screen lists,
 * saves and validates features and refuses users who lack the admin role. They check what the
 * embedded screen shows for each configured SsoId, and which menu entries appear for a given auth
 * type, SsoId and library index state. They also check that a "not indexed" answer is cached
 * against a manual clock, and what JSON the module view model carries.
 */
using System.Net;
using System.Text.Json.Nodes;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.ContentSources;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class BackOfficeScreenTests
{
    /// <summary>
    /// The prefix's length is also used when reading the menu, to cut it from each entry's URL, so
    /// "/EPiServer/DamIntegration/damfeatures" becomes "damfeatures".
    /// </summary>
    private const string Module = "/EPiServer/DamIntegration/";

    [Fact]
    public async Task FeaturesScreen_ListsAndSavesFeatures_ForAdminsOnly()
    {
        await using var app = await TestHost.StartAsync();
        var client = app.GetTestClient();

        // The screen's page must refer to the Get action, which the next line then calls directly
        // for the feature list.
        Assert.Contains("DamFeatures/Get", await client.GetStringAsync(Module + "damfeatures"));
        var features = JsonNode.Parse(await client.GetStringAsync(Module + "DamFeatures/Get"))!.AsArray();
        // The order is asserted because the rest of the test reaches features by index: 2 is
        // rawfile and 3 is the settings feature.
        Assert.Equal(["image", "video", "rawfile", "damcmpsettingfeature"], features.Select(f => (string)f!["name"]!));
        Assert.Equal("local-editor-sso", (string)features[3]!["selectedOption"]!["ssoId"]!);
        // The raw file feature starts inactive, so activating and saving it can be seen in two
        // places: the DamRawFileSource content source model exists afterwards, and a fresh Get
        // reports it as active.
        Assert.False((bool)features[2]!["isActivated"]!);

        features[2]!["isActivated"] = true;
        // The whole array, with only the rawfile entry changed, is sent back as the request body.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync(Module + "DamFeatures/Save", new StringContent(features.ToJsonString()))).StatusCode);
        Assert.NotNull(await app.Services.GetRequiredService<IContentSourceModelRepository>().GetAsync("DamRawFileSource"));
        Assert.True((bool)JsonNode.Parse(await client.GetStringAsync(Module + "DamFeatures/Get"))![2]!["isActivated"]!);

        // "[{" is cut-off JSON; Save must answer 400 with a body that mentions JSON rather than
        // fail with a server error.
        var malformed = await client.PutAsync(Module + "DamFeatures/Save", new StringContent("[{"));
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.Contains("JSON", await malformed.Content.ReadAsStringAsync());

        // The same client got the page above; sending only the CmsEditors role through this header
        // must turn the same page into 403.
        var editor = new HttpRequestMessage(HttpMethod.Get, Module + "damfeatures") { Headers = { { "X-StandIn-Roles", "CmsEditors" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(editor)).StatusCode);
    }

    [Theory]
    [InlineData("local-editor-sso", "<iframe src=\"http://127.0.0.1:5001/library\"")]
    [InlineData("", "No DAM instance is selected.")]
    public async Task EmbeddedScreen_ShowsTheSelectedInstance(string ssoId, string expected)
    {
        await using var app = await TestHost.StartAsync(new Dictionary<string, string?> { ["Optimizely:Cms:DamUI:SsoId"] = ssoId });

        Assert.Contains(expected, await app.GetTestClient().GetStringAsync(Module + "EmbeddableDam/Index"));
    }

    [Theory]
    [InlineData("oid", "local-editor-sso", true, "damfeatures EmbeddableDam/Index")]
    [InlineData("Cookies", "local-editor-sso", true, "damfeatures")]
    [InlineData("oid", "", true, "damfeatures")]
    [InlineData("oid", "local-editor-sso", false, "")]
    public async Task Menu_ListsEntriesForTheUserWhileTheLibraryIsAvailable(string authType, string ssoId, bool cmpIndexed, string expected)
    {
        var settings = new Dictionary<string, string?> { ["Optimizely:Cms:DamUI:SsoId"] = ssoId };
        if (!cmpIndexed)
        {
            // The seed path replaces the default graph with one that lacks the cmp source, which
            // is what makes the library count as not indexed.
            settings["CmsStandIn:GraphSeed"] = TestHost.GraphSeedWithoutCmp();
        }

        await using var app = await TestHost.StartAsync(settings);
        var client = app.GetTestClient();
        var request = new HttpRequestMessage(HttpMethod.Get, "/EPiServer/standin/menu") { Headers = { { "X-StandIn-AuthType", authType } } };
        var items = JsonNode.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync())!.AsArray();

        // The entries' URLs are joined by spaces after the module prefix is cut off, so an empty
        // menu compares equal to "".
        Assert.Equal(expected, string.Join(' ', items.Select(i => ((string)i!["url"]!)[Module.Length..])));
        foreach (var page in new[] { "damfeatures", "EmbeddableDam/Index" })
        {
            // Both pages follow the index state alone: they answer 404 without the library even
            // where the menu would have listed them.
            Assert.Equal(cmpIndexed ? HttpStatusCode.OK : HttpStatusCode.NotFound, (await client.GetAsync(Module + page)).StatusCode);
        }
    }

    [Fact]
    public async Task Screens_AppearOnceTheLibraryIsIndexed_ThoughAskedForOftenWhileItWasNot()
    {
        var (seed, clock) = (TestHost.GraphSeedWithoutCmp(), new TestHost.ManualClock());
        // UseClock puts the manual clock into the app, so the test moves time by setting UtcNow
        // instead of waiting.
        await using var app = await TestHost.StartAsync(new Dictionary<string, string?> { ["CmsStandIn:GraphSeed"] = seed }, s => s.UseClock(clock));
        var client = app.GetTestClient();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Module + "damfeatures")).StatusCode);

        // Rewriting the seed with the cmp source makes the library indexed, but the "not indexed"
        // result read just before is still cached.
        File.WriteAllText(seed, """{ "Sources": ["cmp"], "Items": {} }""");
        // "Not indexed" is kept for 30 minutes from when it was asked, however often it is read.
        foreach (var expected in new[] { HttpStatusCode.NotFound, HttpStatusCode.OK })
        {
            // At +20 minutes the answer cached at minute 0 still holds and the page gives 404; at
            // +40 minutes more than 30 minutes have passed since it was asked, so the index is
            // read again and the page gives 200.
            clock.UtcNow += TimeSpan.FromMinutes(20);
            Assert.Equal(expected, (await client.GetAsync(Module + "damfeatures")).StatusCode);
        }
    }

    [Fact]
    public async Task ModuleViewModel_CarriesTheBoundOptionsAndEveryAssetType()
    {
        await using var app = await TestHost.StartAsync(new Dictionary<string, string?> { ["Optimizely:Cms:DamUI:SsoId"] = "bound-sso" });

        var model = JsonNode.Parse(await app.GetTestClient().GetStringAsync("/EPiServer/standin/module"))!;
        Assert.Equal("bound-sso", (string)model["options"]!["ssoId"]!);
        // Every DamAssetType name must appear, in the enum's declaration order.
        Assert.Equal(Enum.GetNames<DamAssetType>(), model["assetTypes"]!.AsArray().Select(t => (string)t!["name"]!));
    }
}
