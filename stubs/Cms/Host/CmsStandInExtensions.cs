// Stand-in for the CMS host's start-up: AddCmsStandIn registers the host services that the module's
// classes take, and MapCmsStandIn serves the module's controllers and the stand-in back-office endpoints.
using System.Reflection;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Providers;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess.Internal;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Notification;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Services.Rest;
using EPiServer.StandIn;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Optimizely.Graph.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

public static class CmsStandInExtensions
{
    /// <summary>The assemblies of the registered shell modules and of the stand-in.</summary>
    internal static IEnumerable<Assembly> ModuleAssemblies
    {
        get { lock (Paths.ModuleNames) { return Paths.ModuleNames.Keys.Append(typeof(CmsStandInExtensions).Assembly).Distinct().ToList(); } }
    }

    /// <summary>The types of the module assemblies.</summary>
    internal static IEnumerable<Type> ModuleTypes => ModuleAssemblies.SelectMany(a => a.GetTypes());

    private static List<KeyValuePair<Assembly, string>> ModuleNames()
    {
        lock (Paths.ModuleNames) { return Paths.ModuleNames.ToList(); }
    }

    public static IServiceCollection AddCmsStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddControllersWithViews();
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddHttpClient();
        services.AddGraphCore();

        services.AddAuthentication(StandInSignIn.SchemeName).AddScheme<AuthenticationSchemeOptions, StandInSignIn>(StandInSignIn.SchemeName, null);
        services.AddAuthorization(options =>
        {
            // These policies check role claims literally, so the user needs a CmsAdmins or
            // CmsEditors role claim itself. The CMS's virtual roles, which map other groups such
            // as Administrators onto these, play no part here.
            options.AddPolicy("episerver:cmsadmin", p => p.RequireRole("CmsAdmins"));
            options.AddPolicy("episerver:cmsedit", p => p.RequireRole("CmsEditors", "CmsAdmins"));
        });

        services.TryAddSingleton<InMemoryCms>();
        services.TryAddSingleton<IContentLoader>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IContentTypeRepository>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IContentModelUsage>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<ILanguageBranchRepository>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IContentSoftLinkRepository>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IPermanentLinkMapper>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IContentSourceRegistry>(sp => sp.GetRequiredService<InMemoryCms>());
        services.TryAddSingleton<IContentSourceModelRepository>(sp => sp.GetRequiredService<InMemoryCms>());

        services.TryAddSingleton<ISynchronizedObjectInstanceCache, MemoryObjectInstanceCache>();
        services.TryAddSingleton(_ => new LocalizationService(ModuleAssemblies));
        services.TryAddSingleton<InMemoryNotifier>();
        services.TryAddSingleton<INotifier>(sp => sp.GetRequiredService<InMemoryNotifier>());
        services.TryAddSingleton<IClientResourceService, ClientResourceService>();
        services.TryAddSingleton(_ => new UIOptions { EditUrl = new Uri(configuration["CmsStandIn:EditUrl"] ?? "/EPiServer/CMS/", UriKind.RelativeOrAbsolute) });
        services.TryAddSingleton<EditUrlResolver>();

        services.Configure<DataAccessOptions>(options =>
        {
            foreach (var connectionString in configuration.GetSection("ConnectionStrings").GetChildren())
            {
                options.ConnectionStrings.Add(new ConnectionStringOptions { Name = connectionString.Key, ConnectionString = connectionString.Value ?? string.Empty });
            }
        });
        services.TryAddSingleton<IDatabaseExecutorFactory, SqliteDatabaseExecutorFactory>();
        services.TryAddTransient<ServiceAccessor<IAsyncDatabaseExecutor>>(sp => () => (IAsyncDatabaseExecutor)sp.GetRequiredService<IDatabaseExecutorFactory>().CreateDefaultHandler());
        services.TryAddSingleton(_ => new EmbeddedSqlReader(ModuleAssemblies));
        services.AddHostedService<SchemaUpdateRunner>();
        return services;
    }

    public static WebApplication MapCmsStandIn(this WebApplication app)
    {
        // Module controllers are internal classes: make them controllers, from each module's assembly.
        var partManager = app.Services.GetRequiredService<ApplicationPartManager>();
        foreach (var assembly in ModuleAssemblies)
        {
            if (!partManager.ApplicationParts.Any(p => p is AssemblyPart a && a.Assembly == assembly))
            {
                foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                {
                    partManager.ApplicationParts.Add(part);
                }
            }
        }

        partManager.FeatureProviders.Add(new ModuleControllerFeatureProvider());

        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();

        foreach (var (assembly, module) in ModuleNames())
        {
            foreach (var store in assembly.GetTypes().Where(t => t.GetCustomAttribute<RestStoreAttribute>() is not null))
            {
                app.MapControllerRoute($"{module}-store-{store.Name}", $"{Paths.ProtectedRoot.TrimStart('/')}/{module}/stores/{store.GetCustomAttribute<RestStoreAttribute>()!.StoreName}/{{action=Post}}",
                    new { controller = store.Name.EndsWith("Controller") ? store.Name[..^10] : store.Name });
            }

            app.MapControllerRoute($"{module}-module", $"{Paths.ProtectedRoot.TrimStart('/')}/{module}/{{controller}}/{{action=Index}}/{{id?}}");
        }

        app.MapBackOffice();
        return app;
    }

    private sealed class ModuleControllerFeatureProvider : ControllerFeatureProvider
    {
        /// <summary>
        /// Unlike ASP.NET Core's default provider, this one does not require a class to be public
        /// or to carry a Controller suffix or [Controller]. It also does not exclude
        /// [NonController] classes or open generic types, so any concrete ControllerBase subclass
        /// in a module assembly counts.
        /// </summary>
        protected override bool IsController(TypeInfo typeInfo) =>
            typeInfo.IsClass && !typeInfo.IsAbstract && typeof(ControllerBase).IsAssignableFrom(typeInfo) && ModuleAssemblies.Contains(typeInfo.Assembly);
    }
}
