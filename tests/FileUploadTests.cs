/*
 * Runs the module's upload and duplicate-check endpoints end to end against a separate CMP app
 * listening on loopback, so every upload really reaches CMP over HTTP. StartAsync starts the CMP
 * app first, because the host's client settings need its bound address. It then lays each test's
 * "Key=Value" pairs over those settings before starting the host. Tests send requests to the host
 * through Apps.Client and then read the CMP app's CmpStore directly to see which assets and how
 * many tokens the host's calls produced.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Cmp.StandIn;
using EPiServer.Cms.DamIntegration.CmpClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class FileUploadTests
{
    private const string Folder = "folder-1";

    /// <summary>The CMP stand-in on a free loopback port, and the host whose CMP client points at it.</summary>
    private sealed class Apps(WebApplication cmp, WebApplication host) : IAsyncDisposable
    {
        /// <summary>
        /// Resolved from the CMP app's container rather than the host's, so assertions read the
        /// store behind the CMP endpoints the host called.
        /// </summary>
        public CmpStore Store => cmp.Services.GetRequiredService<CmpStore>();
        public IServiceProvider Services => host.Services;
        /// <summary>
        /// Built once per Apps from the host's test server, so requests to the host stay in memory
        /// while the host's own calls to CMP go over the loopback port.
        /// </summary>
        public HttpClient Client { get; } = host.GetTestClient();

        public async ValueTask DisposeAsync()
        {
            // The host is disposed before the CMP app it calls.
            await host.DisposeAsync();
            await cmp.DisposeAsync();
        }
    }

    /// <summary>Starts both apps; <paramref name="clientSettings"/> holds "Key=Value" pairs for Optimizely:Cmp:Client, split by ';'.</summary>
    private static async Task<Apps> StartAsync(string clientSettings)
    {
        // Registers a second CMP client, "other-client". Token_IsFetchedOncePerClientId reuses its
        // id and secret to force a token for a different client id.
        var cmp = await TestHost.StartCmpAsync(new Dictionary<string, string?> { ["Cmp:Clients:1:ClientId"] = "other-client", ["Cmp:Clients:1:ClientSecret"] = "b3RoZXI=" });
        var settings = TestHost.CmpClientAt(cmp.Urls.Single());
        // RemoveEmptyEntries makes "" add nothing. The count of 2 in the '=' split keeps any later
        // '=' in the value, so "ClientSecret=d3Jvbmc=" sets key ClientSecret to "d3Jvbmc=". A pair
        // without '=' throws at index 1. Assigning through the indexer overrides the ApiUrl or
        // TokenUrl from CmpClientAt when a pair names them.
        foreach (var pair in clientSettings.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            settings["Optimizely:Cmp:Client:" + pair.Split('=', 2)[0]] = pair.Split('=', 2)[1];
        }

        return new Apps(cmp, await TestHost.StartAsync(settings));
    }

    private static async Task<JsonElement[]> UploadAsync(HttpClient client, params (string Name, string Text)[] files)
    {
        // Every file goes under the same form field name "file"; the results identify files by
        // their position in the form.
        using var form = new MultipartFormDataContent();
        foreach (var (name, text) in files)
        {
            form.Add(new StringContent(text), "file", name);
        }

        var response = await client.PostAsync($"/EPiServer/DamIntegration/FileUpload/Upload?targetFolderId={Folder}", form);
        // Only a failed request throws here. Refused files come back inside a successful response
        // as entries with an errorMessage, which the tests below rely on.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement[]>())!;
    }

    /// <summary>
    /// Each row picks an authentication setup for the host's client: the defaults, HMAC signing,
    /// HMAC with DegradedMode, and a fixed UserId. All must yield one asset for the non-empty file
    /// and a refusal for the zero-length one.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("UseHmacAuthentication=true")]
    [InlineData("UseHmacAuthentication=true;DegradedMode=true")]
    [InlineData("UserId=local-editor-sso")]
    public async Task Upload_CreatesAnAssetPerFileInTheFolder_AndReportsTheRefusedFileByIndex(string clientSettings)
    {
        await using var apps = await StartAsync(clientSettings);

        var results = await UploadAsync(apps.Client, ("a.txt", "hello"), ("empty.png", ""));

        // Single proves the zero-length file created no asset in the folder.
        var asset = Assert.Single(apps.Store.FindAssets(Folder, null));
        // There is one result per file, indexed by its position in the upload: a.txt is 0 and
        // empty.png is 1.
        Assert.Equal([0, 1], results.Select(r => r.GetProperty("index").GetInt32()));
        // The contentLink of a created file is the CMP asset id itself.
        Assert.Equal(("a.txt", asset.Id), (results[0].GetProperty("fileName").GetString(), results[0].GetProperty("contentLink").GetString()));
        Assert.Contains("empty file", results[1].GetProperty("errorMessage").GetString());
    }

    /// <summary>
    /// A wrong client secret, with or without HMAC, and a user id the CMP app does not know all end
    /// in a 401 from CMP. The endpoint still answers with a success status and passes that 401
    /// through in the file's errorMessage.
    /// </summary>
    [Theory]
    [InlineData("ClientSecret=d3Jvbmc=")]
    [InlineData("UseHmacAuthentication=true;ClientSecret=d3Jvbmc=")]
    [InlineData("UserId=unknown-user")]
    public async Task Upload_WithWrongCredentials_ReportsTheServicesUnauthorized(string clientSettings)
    {
        await using var apps = await StartAsync(clientSettings);

        var result = Assert.Single(await UploadAsync(apps.Client, ("a.txt", "hello")));

        Assert.Contains("401", result.GetProperty("errorMessage").GetString());
        // The store search with both arguments null finds nothing, so the failed call left no
        // asset behind.
        Assert.Empty(apps.Store.FindAssets(null, null));
    }

    [Fact]
    public async Task CheckDuplicates_ReturnsInInputOrderTheNamesWhoseAssetIsInTheFolder()
    {
        // Folder folder-1 ends up with Logo.png, uploaded through the host, and report.pdf titled
        // "Report". other.txt sits only in folder-2.
        await using var apps = await StartAsync("");
        await UploadAsync(apps.Client, ("Logo.png", "png"));
        AddAsset(apps.Store, "report.pdf", "Report", Folder);
        AddAsset(apps.Store, "other.txt", "other.txt", "folder-2");

        var response = await apps.Client.PostAsJsonAsync("/EPiServer/DamIntegration/FileUpload/CheckDuplicates",
            new { uploadDirectory = Folder, fileNames = new[] { "report.pdf", "missing.png", "LOGO.PNG", "report.docx", "other.txt", "report" } });

        // Traced: report.pdf matches by name, and LOGO.PNG matches Logo.png despite the case. Bare
        // "report" is reported while report.docx is not. missing.png has no asset, and other.txt
        // lives in another folder. The result keeps the request's order.
        Assert.Equal(["report.pdf", "LOGO.PNG", "report"], (await response.Content.ReadFromJsonAsync<string[]>())!);
    }

    [Fact]
    public async Task Token_IsFetchedOncePerClientId()
    {
        await using var apps = await StartAsync("");

        await UploadAsync(apps.Client, ("a.txt", "hello")); // two API calls: upload-url, then assets
        Assert.Equal(1, apps.Store.TokensIssued);

        // Reuses the host's ApiUrl and TokenUrl, so only the client id and secret differ from the
        // configured client.
        var options = apps.Services.GetRequiredService<IOptions<CmpClientOptions>>().Value;
        var other = new CmpClientOptions { ClientId = "other-client", ClientSecret = "b3RoZXI=", ApiUrl = options.ApiUrl, TokenUrl = options.TokenUrl };
        // Sends a GET with a null body through the host's ICmpClient. The second token issued
        // shows that tokens are kept per client id and not shared across ids.
        await apps.Services.GetRequiredService<ICmpClient>().SendAsync<JsonElement>(other, "asset-lineages", HttpMethod.Get, null!);
        Assert.Equal(2, apps.Store.TokensIssued);
    }

    /// <summary>
    /// Builds an asset through the store's own three steps: a pending upload key, then a completed
    /// one-byte file under that key, then the asset with its title and folder.
    /// </summary>
    private static void AddAsset(CmpStore store, string fileName, string title, string folderId)
    {
        var key = store.CreatePendingUploadKey();
        store.CompleteUpload(key, new UploadedFile(fileName, [1]));
        store.CreateAsset(key, title, folderId, "http://cmp.test");
    }
}
