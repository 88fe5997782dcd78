/*
 * Each test starts an app through StartAsync, which adds the SiteController assembly as an
 * application part, and calls routes under /EPiServer/standin or the site page /site/{id}. The
 * tests cover the content selector's browse commands: which asset kinds they offer, the allowed
 * types, retrying after a failed registry lookup, and an unindexed library. They also cover the
 * content sources formatter, item and structure models with renditions as variants, rendering of
 * asset references on the site page, and the upload resolver listing. Fixed asset GUIDs whose last
 * two digits name a seeded item tie the requests to entries in the graph seed.
 */
using System.Text;
using System.Text.Json.Nodes;
using EPiServer.ContentSources;
using EPiServer.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

/// <summary>Jobs 11 to 17: the editor extension points through the stand-in's back office, and the example's site page.</summary>
public class EditorExtensionTests
{
    private const string Commands = "/EPiServer/standin/contentselector/commands";

    /// <summary>The example host's wiring, with the example's site page.</summary>
    private static Task<WebApplication> StartAsync(IDictionary<string, string?>? settings = null) =>
        TestHost.StartAsync(settings, services => services.AddControllersWithViews().AddApplicationPart(typeof(SiteController).Assembly));

    /// <summary>
    /// The two digits fill the end of the GUID: "01" gives aa000000-0000-4000-8000-000000000001.
    /// </summary>
    private static Guid Asset(string n) => Guid.Parse($"aa000000-0000-4000-8000-0000000000{n}");

    /// <summary>
    /// The link is the InMemoryCms id of the asset, then "_0_", then the source key; with no asset
    /// it is the source alone, as with "5" in the structure test.
    /// </summary>
    private static string Link(string? asset, string source) => asset is null ? source : $"{InMemoryCms.IdFor(Asset(asset))}_0_{source}";

    /// <summary>
    /// Library file URLs use the same trailing digits followed by the extension, so Url("01.jpg")
    /// ends in 000000000001.jpg.
    /// </summary>
    private static string Url(string file) => $"http://127.0.0.1:5001/files/aa000000-0000-4000-8000-0000000000{file}";

    private static async Task<JsonNode> GetAsync(WebApplication app, string path) => JsonNode.Parse(await app.GetTestClient().GetStringAsync(path))!;

    /// <summary>Activates the raw file type on the admin screen (job 5).</summary>
    private static async Task ActivateRawFilesAsync(WebApplication app)
    {
        // Only the rawfile feature, marked active, is sent; assetType 2 is the value this body
        // gives it.
        var response = await app.GetTestClient().PutAsync("/EPiServer/DamIntegration/DamFeatures/Save", new StringContent(
            """[{"$type":"DamRawFileAssetFeature","isActivated":true,"assetType":2,"name":"rawfile","type":"DamActivateFeature"}]""", Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task ContentSelector_ImageBaseType_GivesOneBrowseCommandForImages()
    {
        // The endpoint is configured with a trailing slash, and the command's configuration must
        // give it without one.
        await using var app = await StartAsync(new Dictionary<string, string?> { ["Optimizely:Cms:DamUI:Endpoint"] = "https://library.test/api/" });

        var command = Assert.Single((await GetAsync(app, $"{Commands}?baseTypes=Image&multiSelect=true")).AsArray())!;
        var configuration = command["configuration"]!;
        Assert.Equal("Browse DAM", (string?)command["label"]);
        Assert.Equal(["image"], configuration["assetTypes"]!.AsArray().Select(t => (string?)t));
        Assert.Equal("https://library.test/api", (string?)configuration["endpoint"]);
        Assert.Equal("local-editor-sso", (string?)configuration["instanceSsoId"]);
        Assert.True((bool)configuration["multiSelect"]!);
    }

    [Theory]
    [InlineData("", false, "image,video")]
    [InlineData("baseTypes=Media", true, "image,video,raw_file")]
    [InlineData("baseTypes=Image&baseTypes=Video", true, "image,video")]
    [InlineData("baseTypes=Video", false, "video")]
    public async Task ContentSelector_OffersTheRequestedKindsThatHaveSources(string query, bool rawFiles, string expected)
    {
        await using var app = await StartAsync();
        if (rawFiles)
        {
            await ActivateRawFilesAsync(app);
        }

        var command = Assert.Single((await GetAsync(app, $"{Commands}?{query}")).AsArray())!;
        Assert.Equal(expected, string.Join(",", command["configuration"]!["assetTypes"]!.AsArray().Select(t => (string?)t)));
    }

    [Theory]
    [InlineData("DamImageSource", 1)]
    [InlineData("DamVideoSource", 0)]
    public async Task ContentSelector_AllowedTypes_MustIncludeTheImageSourcesType(string allowedSource, int commands)
    {
        await using var app = await StartAsync();
        // The ContentTypeGuid of the given source model is sent as allowedTypes; with
        // baseTypes=Image, only the image source's type leaves a command.
        var allowed = app.Services.GetRequiredService<IContentSourceRegistry>().GetModel(allowedSource)!.ContentTypeGuid;

        Assert.Equal(commands, (await GetAsync(app, $"{Commands}?baseTypes=Image&allowedTypes={allowed}")).AsArray().Count);
    }

    /// <summary>The stand-in's content source registry, whose lookups fail while <see cref="Fail"/> is set.</summary>
    private sealed class FailingRegistry(InMemoryCms cms) : IContentSourceRegistry
    {
        /// <summary>
        /// This is a public field so the test can flip it between requests on the same instance
        /// that the app holds as its singleton.
        /// </summary>
        public bool Fail;
        /// <summary>
        /// Only GetModel fails when Fail is set; Get and ListModel pass straight to the in-memory
        /// CMS.
        /// </summary>
        public ContentSourceModel? GetModel(string key) => Fail ? throw new InvalidOperationException("registry unavailable") : cms.GetModel(key);
        public IContentSource? Get(string key) => cms.Get(key);
        public IEnumerable<ContentSourceModel> ListModel(ListContentSourceModelOptions options) => cms.ListModel(options);
    }

    [Fact]
    public async Task ContentSelector_AfterAFailedRegistryLookup_OffersTheKindsAgainFiveMinutesLater_ThoughAskedForOften()
    {
        var clock = new TestHost.ManualClock();
        await using var app = await TestHost.StartAsync(null, s => s.UseClock(clock).AddSingleton<IContentSourceRegistry>(sp => new FailingRegistry(sp.GetRequiredService<InMemoryCms>())));
        var registry = (FailingRegistry)app.Services.GetRequiredService<IContentSourceRegistry>();

        registry.Fail = true;
        // GetStringAsync throws on a failure status, so the failed lookup must still give a
        // successful, empty command list.
        Assert.Empty((await GetAsync(app, $"{Commands}?baseTypes=Image")).AsArray());
        registry.Fail = false;
        foreach (var commands in new[] { 0, 1 })
        {
            // At +3 minutes the failed result from minute 0 is still used and gives no command; at
            // +6 minutes five minutes have passed, the registry is asked again and one command
            // appears.
            clock.UtcNow += TimeSpan.FromMinutes(3);
            Assert.Equal(commands, (await GetAsync(app, $"{Commands}?baseTypes=Image")).AsArray().Count);
        }
    }

    [Fact]
    public async Task ContentSelector_LibraryNotIndexed_GivesNoCommand()
    {
        await using var app = await StartAsync(new Dictionary<string, string?> { ["CmsStandIn:GraphSeed"] = TestHost.GraphSeedWithoutCmp() });

        // Even with no query at all, an unindexed library gives an empty list.
        Assert.Empty((await GetAsync(app, Commands)).AsArray());
    }

    [Fact]
    public async Task ContentSources_AndAnImageItem_AsTheFormatterShowsThem()
    {
        await using var app = await StartAsync();
        var registry = app.Services.GetRequiredService<IContentSourceRegistry>();

        var formatter = Assert.Single((await GetAsync(app, "/EPiServer/standin/contentsources")).AsArray())!;
        Assert.Equal("Image", (string?)formatter["sources"]!.AsArray().Single(s => (string?)s!["key"] == "DamImageSource")!["displayName"]);
        Assert.Equal(("AssetItem", "DAM"), ((string?)formatter["rootKey"], (string?)formatter["rootName"]));
        // Both rendition sources' content types must be in contentTypesToIgnore; the lists are
        // sorted first because their order is not asserted.
        Assert.Equal(new[] { "DamImageSourceRendition", "DamVideoSourceRendition" }.Select(k => registry.GetModel(k)!.ContentTypeGuid.ToString()).Order(),
            formatter["contentTypesToIgnore"]!.AsArray().Select(g => (string?)g).Order());

        var item = await GetAsync(app, $"/EPiServer/standin/content/{Link("01", "DamImageSource")}");
        // The thumbnail is the file URL with width=100, and viewUrl opens the embedded screen with
        // the asset GUID in N format, 32 hex digits without hyphens.
        Assert.Equal($"{Url("01.jpg")}?width=100", (string?)item["thumbnailUrl"]);
        Assert.Equal($"/EPiServer/DamIntegration/EmbeddableDam/Index/?assetId={Asset("01"):N}", (string?)item["viewUrl"]);
        Assert.Equal("Image", (string?)item["contentTypeBase"]);
    }

    [Theory]
    [InlineData("application/pdf", "Media")]
    [InlineData("IMAGE/PNG", "Image")]
    [InlineData("video/mp4", "Video")]
    public async Task RawFileItem_ContentTypeBaseFollowsItsMimeType(string mimeType, string expected)
    {
        // Each case copies the shipped graph.json to its own temp file with the raw file's
        // application/pdf replaced by the case's MIME type.
        var seed = Path.Combine(Path.GetTempPath(), $"graph-{Guid.NewGuid():N}.json");
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "App_Data", "graph.json")).Replace("application/pdf", mimeType));
        await using var app = await StartAsync(new Dictionary<string, string?> { ["CmsStandIn:GraphSeed"] = seed });
        await ActivateRawFilesAsync(app);

        var item = await GetAsync(app, $"/EPiServer/standin/content/{Link("04", "DamRawFileSource")}");
        Assert.Equal(expected, (string?)item["contentTypeBase"]);
    }

    [Fact]
    public async Task ImageItem_ListsItsRenditionsAsVariants_AndARenditionReportsItsOwner()
    {
        await using var app = await StartAsync();

        var item = await GetAsync(app, $"/EPiServer/standin/content/{Link("01", "DamImageSource")}");
        // The item has one variant group, holding renditions 11 and 12 described as "width ×
        // height", with thumbnails at width=80.
        var variants = Assert.Single(item["variants"]!.AsArray())!["variants"]!.AsArray();
        Assert.Equal(["320 × 180", "600 × 600"], variants.Select(v => (string?)v!["description"]));
        Assert.Equal([$"{Url("11.jpg")}?width=80", $"{Url("12.jpg")}?width=80"], variants.Select(v => (string?)v!["thumbnailUrl"]));
        Assert.Null(item["ownerId"]);

        var rendition = await GetAsync(app, $"/EPiServer/standin/content/{Link("11", "DamImageSourceRendition")}");
        // The rendition's ownerId is the owning asset's GUID in the default hyphenated format,
        // while the owner itself has no ownerId.
        Assert.Equal(Asset("01").ToString(), (string?)rendition["ownerId"]);
        Assert.Equal((320, 180), ((int)rendition["dimensions"]!["width"]!, (int)rendition["dimensions"]!["height"]!));
    }

    [Theory]
    [InlineData("01", "DamImageSource", "01.jpg?width=150")]
    [InlineData("11", "DamImageSourceRendition", "11.jpg?width=150")]
    [InlineData("03", "DamVideoSource", null)]
    [InlineData(null, "5", null)]
    public async Task StructureModel_GetsAThumbnailForImagesOnly(string? asset, string source, string? thumbnail)
    {
        await using var app = await StartAsync();

        var model = await GetAsync(app, $"/EPiServer/standin/structure/{Link(asset, source)}");
        Assert.Equal(thumbnail is null ? null : Url(thumbnail), (string?)model["thumbnailUrl"]);
    }

    [Fact]
    public async Task SitePage_RendersAssetReferencesThroughThePropertyRenderer()
    {
        await using var app = await StartAsync();
        // Before raw files are active the report link renders as an empty anchor; after
        // activation, all three asset kinds render.
        Assert.Contains("<p><a></a></p>", await app.GetTestClient().GetStringAsync("/site/5"));
        await ActivateRawFilesAsync(app);

        var html = await app.GetTestClient().GetStringAsync("/site/5");
        // These are matched as exact strings, so attribute order and values such as width 480 and
        // lazy loading are part of the check.
        Assert.Contains($"""<img width="480" src="{Url("01.jpg")}" alt="Mountain lake" loading="lazy" decoding="async" fetchpriority="low" />""", html);
        Assert.Contains($"""<video controls width="480" src="{Url("03.mp4")}"></video>""", html);
        Assert.Contains($"""<a href="{Url("04.pdf")}" title="The annual report as PDF">Annual report</a>""", html);
    }

    [Fact]
    public async Task SitePage_RenderTagWithMetadata_ByReferenceAndByGuid()
    {
        await using var app = await StartAsync();
        await ActivateRawFilesAsync(app);

        var html = await app.GetTestClient().GetStringAsync("/site/5");
        var image = Between(html, """<div id="by-reference">""", "</div>");
        // Rendering by reference and rendering by GUID must produce identical markup.
        Assert.Equal(image, Between(html, """<div id="by-guid">""", "</div>"));
        // Here width and height come from the asset's own metadata, 1920 × 1080, not the fixed 480
        // width used on the other page.
        Assert.All(new[] { $"src=\"{Url("01.jpg")}\"", "alt=\"Mountain lake\"", "loading=\"lazy\"", "width=\"1920\"", "height=\"1080\"" }, a => Assert.Contains(a, image));
        Assert.Contains($"<source src=\"{Url("03.mp4")}\">", Between(html, """<div id="video"><video""", "</video>"));
        Assert.Contains($"href=\"{Url("04.pdf")}\" target=\"_blank\" title=\"Annual report\">Annual report</a>", Between(html, """<div id="report">""", "</div>"));
    }

    [Fact]
    public async Task SitePage_ReferenceToAMissingItem_RendersEmpty()
    {
        await using var app = await StartAsync();

        var html = await app.GetTestClient().GetStringAsync("/site/6");
        // A reference to an item that does not exist renders as an empty tag rather than failing
        // the page.
        Assert.Contains("""<p id="missing"><img /></p>""", html);
        Assert.Contains("""<div id="missing-reference"></div>""", html);
    }

    [Fact]
    public async Task UploadConfigurations_ListTheCmpResolver_Disabled()
    {
        await using var app = await StartAsync();

        var resolver = Assert.Single((await GetAsync(app, "/EPiServer/standin/uploadconfigurations")).AsArray())!;
        Assert.Equal("CmpUploadConfigurationResolver", (string?)resolver["resolver"]);
        Assert.False((bool)resolver["isEnabled"]!);
        // The resolver is listed with its upload URL under the module prefix even though it is
        // disabled.
        Assert.Equal("/EPiServer/DamIntegration/FileUpload", (string?)resolver["uploadUrl"]);
    }

    private static string Between(string text, string start, string end)
    {
        // Returns the text after the first occurrence of start up to the next occurrence of end;
        // callers pass markers that occur in the page.
        var from = text.IndexOf(start, StringComparison.Ordinal) + start.Length;
        return text[from..text.IndexOf(end, from, StringComparison.Ordinal)];
    }
}
