// Stand-in for the CMS host's back-office menu and shell module: the menu items of every [MenuProvider]
// class in the module assemblies for the signed-in user, and the module's view model as the host's UI reads it.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.StandIn;

public static partial class BackOffice
{
    private static readonly JsonSerializerOptions MenuAndModuleJson = new(RestControllerBase.Options) { Converters = { new JsonStringEnumConverter() } };

    static partial void MapMenuAndModule(RouteGroupBuilder standIn)
    {
        var types = CmsStandInExtensions.ModuleTypes.ToList();

        standIn.MapGet("/menu", async (HttpContext context) =>
        {
            var items = new List<MenuItem>();
            foreach (var type in types.Where(t => t.GetCustomAttribute<MenuProviderAttribute>() is not null))
            {
                var provider = (IMenuProvider)ActivatorUtilities.CreateInstance(context.RequestServices, type);
                await foreach (var item in provider.GetMenuItemsAsync(context.RequestAborted))
                {
                    items.Add(item);
                }
            }

            // Items are sent whatever their AuthorizationPolicy, so the signed-in user sees every
            // provider's items, whereas the CMS menu leaves out items whose policy the user does
            // not meet.
            return Results.Json(items.Select(i => new { i.Text, i.Path, i.Url, i.SortIndex, i.Alignment, i.AuthorizationPolicy, i.IconName, i.Behavior }), MenuAndModuleJson);
        });

        standIn.MapGet("/module", (HttpContext context, IClientResourceService clientResources) =>
        {
            var moduleType = types.First(t => t.IsSubclassOf(typeof(ShellModule)) && !t.IsAbstract);
            var module = (ShellModule)ActivatorUtilities.CreateInstance(context.RequestServices, moduleType);
            return Results.Json<object>(module.CreateViewModel(new ModuleTable(), clientResources), MenuAndModuleJson);
        });
    }
}
