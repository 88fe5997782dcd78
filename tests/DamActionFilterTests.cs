/*
 * Starts one app with the default graph and one whose seed lacks the cmp source, and checks that
 * the same DamContent action answers 200 in the first and 404 in the second.
 */
using System.Net;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class DamActionFilterTests
{
    [Fact]
    public async Task Action_RunsOnlyWhileTheLibraryIsAvailable()
    {
        await using var available = await TestHost.StartAsync();
        await using var unavailable = await TestHost.StartAsync(new Dictionary<string, string?> { ["CmsStandIn:GraphSeed"] = TestHost.GraphSeedWithoutCmp() });

        const string url = "/EPiServer/DamIntegration/DamContent/GetAvailableTypes";
        Assert.Equal(HttpStatusCode.OK, (await available.GetTestClient().GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await unavailable.GetTestClient().GetAsync(url)).StatusCode);
    }
}
