// Stand-in for the CMS host's back-office shell (EPiServer.Shell.*): modules, module paths, menus and
// the MVC base types the module's controllers derive from.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EPiServer.Framework.Web.Resources;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EPiServer.Shell
{
    /// <summary>Module URLs: every module is served under /EPiServer/{module name}/.</summary>
    public static class Paths
    {
        /// <summary>
        /// Fixed in this stub, while the CMS lets configuration move its protected root away from
        /// /EPiServer.
        /// </summary>
        internal const string ProtectedRoot = "/EPiServer";
        internal static readonly Dictionary<Assembly, string> ModuleNames = new();

        public static string ToResource(Type moduleType, string path) =>
            $"{ProtectedRoot}/{ModuleName(moduleType)}/{path}";

        public static string ToClientResource(Type moduleType, string path) => ToResource(moduleType, path);

        internal static string ModuleName(Type moduleType)
        {
            lock (ModuleNames)
            {
                return ModuleNames.TryGetValue(moduleType.Assembly, out var name) ? name : moduleType.Assembly.GetName().Name!;
            }
        }
    }

    public static class ShellServiceCollectionExtensions
    {
        /// <summary>Registers the calling assembly as a protected module of that name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Microsoft.Extensions.DependencyInjection.IServiceCollection TryAddProtectedShellModule(
            this Microsoft.Extensions.DependencyInjection.IServiceCollection services, string moduleName)
        {
            lock (Paths.ModuleNames)
            {
                Paths.ModuleNames.TryAdd(Assembly.GetCallingAssembly(), moduleName);
            }

            return services;
        }
    }
}

namespace EPiServer.Shell.Modules
{
    public class ModuleTable { }

    public class ShellModule
    {
        public ShellModule(string? name) => Name = name;

        public string? Name { get; }

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
            new(this, clientResourceService);
    }

    public class ModuleViewModel
    {
        public ModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService) =>
            ModuleName = shellModule.Name;

        public string? ModuleName { get; set; }
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MenuProviderAttribute : Attribute { }

    public interface IMenuProvider
    {
        IAsyncEnumerable<MenuItem> GetMenuItemsAsync(CancellationToken cancellationToken);
    }

    public enum MenuItemAlignment { Left, Right }

    public enum MenuItemBehavior { None, Modal }

    public class MenuItem
    {
        public MenuItem(string name, string path, string url)
        {
            Text = name;
            Path = path;
            Url = url;
        }

        public string Text { get; }
        public string Path { get; }
        public string Url { get; }
        public int SortIndex { get; set; }
        public MenuItemAlignment Alignment { get; set; }
        public string? AuthorizationPolicy { get; set; }
        public string? IconName { get; set; }
        public MenuItemBehavior Behavior { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string name, string path, string url) : base(name, path, url) { }
    }
}

namespace EPiServer.Shell.Navigation.Internal
{
    public interface IEPiProductMenuProvider { }
}

namespace EPiServer.Shell.Services.Rest
{
    /// <summary>Serves the controller under /EPiServer/{module}/stores/{name}/{action?}.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName) => StoreName = storeName;
        public string StoreName { get; }
    }

    public abstract class RestControllerBase : Controller
    {
        /// <summary>Serializes the data as the host's REST stores do: camelCase JSON, types by their full names.</summary>
        protected ActionResult Rest(object? data) => new JsonResult(data, Options);

        internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new TypeNameConverter() } };

        private sealed class TypeNameConverter : System.Text.Json.Serialization.JsonConverter<Type>
        {
            public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Type.GetType(reader.GetString()!);

            public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options) => writer.WriteStringValue(value.FullName);
        }
    }
}

namespace EPiServer.Shell.Web.Mvc
{
    public class JsonDataResult : JsonResult
    {
        public JsonDataResult(object? data) : base(data, Services.Rest.RestControllerBase.Options) { }
    }
}

namespace EPiServer.Cms.Shell.UI.Controllers.Internal
{
    public abstract class BaseController : Controller { }
}

namespace EPiServer.Internal
{
    /// <summary>Stand-in: the host checks its antiforgery token here; this stand-in checks nothing.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class ValidateAntiForgeryReleaseTokenAttribute : Attribute, IFilterMetadata { }
}

namespace EPiServer.Cms.Shell.UI.Attributes
{
    /// <summary>Stand-in: the host applies its configured upload size limit here; this stand-in keeps the server's.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class RespectFileSizeLimitConfigurationAttribute : Attribute, IFilterMetadata { }
}
