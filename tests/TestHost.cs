// Starts the module the way the example host does (AddCmsStandIn + AddDamUI + MapCmsStandIn), on the
// example's seed data, in memory, with a database file of its own.
using Cmp.StandIn;
using EPiServer.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

internal static class TestHost
{
    /// <summary>A clock for the host's memory cache that a test moves on by hand.</summary>
    public sealed class ManualClock : Microsoft.Extensions.Internal.ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }

    /// <summary>Runs the host's memory cache, and so the object cache over it, on <paramref name="clock"/>.</summary>
    public static IServiceCollection UseClock(this IServiceCollection services, ManualClock clock) =>
        services.Configure<Microsoft.Extensions.Caching.Memory.MemoryCacheOptions>(o => o.Clock = clock);

    public static WebApplicationBuilder CreateBuilder(IDictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseTestServer();
        builder.Host.UseDefaultServiceProvider(o => { o.ValidateScopes = true; o.ValidateOnBuild = true; });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "example.appsettings.json"));
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:EPiServerDB"] = $"Data Source={Path.Combine(Path.GetTempPath(), $"dam-tests-{Guid.NewGuid():N}.sqlite")}",
        });
        if (settings is not null)
        {
            builder.Configuration.AddInMemoryCollection(settings);
        }

        builder.Services.AddCmsStandIn(builder.Configuration);
        return builder;
    }

    /// <summary>Starts the host; <paramref name="services"/> registers what the test needs before AddDamUI.</summary>
    public static async Task<WebApplication> StartAsync(IDictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        var builder = CreateBuilder(settings);
        services?.Invoke(builder.Services);
        builder.Services.AddDamUI();
        var app = builder.Build();
        app.MapCmsStandIn();
        await app.StartAsync();
        return app;
    }

    /// <summary>The CMP stand-in on a free loopback port.</summary>
    public static async Task<WebApplication> StartCmpAsync(IDictionary<string, string?>? settings = null)
    {
        var cmp = CmpStandInApp.Create([], settings);
        cmp.Urls.Add("http://127.0.0.1:0");
        await cmp.StartAsync();
        return cmp;
    }

    /// <summary>Settings that point the module's CMP client at the CMP stand-in at that address.</summary>
    public static Dictionary<string, string?> CmpClientAt(string cmpUrl) => new()
    {
        ["Optimizely:Cmp:Client:ApiUrl"] = $"{cmpUrl}/v3/",
        ["Optimizely:Cmp:Client:TokenUrl"] = $"{cmpUrl}/oauth2/token",
    };

    /// <summary>A Graph seed file in which the library source is not indexed.</summary>
    public static string GraphSeedWithoutCmp()
    {
        var path = Path.Combine(Path.GetTempPath(), $"graph-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, """{ "Sources": [], "Items": {} }""");
        return path;
    }
}
