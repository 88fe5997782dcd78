// Stand-in for the Graph service client (Optimizely.Graph.*): the indexed sources and their items come
// from a JSON seed file named by the configuration key "CmsStandIn:GraphSeed":
// { "Sources": ["cmp"], "Items": { "<source type>": [ { ...item properties... } ] } }.
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Optimizely.Graph.Core.Client
{
    public interface IGraphClient
    {
        Task<bool> SourceExistsAsync(string source, CancellationToken cancellationToken = default);
    }

    public class SeededGraphClient : IGraphClient
    {
        private readonly string? _path;

        public SeededGraphClient(IConfiguration configuration, IHostEnvironment environment)
        {
            var path = configuration["CmsStandIn:GraphSeed"];
            _path = path is null ? null : Path.Combine(environment.ContentRootPath, path);
        }

        /// <summary>Read on each call, so a source indexed while the host runs is seen.</summary>
        private JsonObject Seed => _path is null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(_path))!.AsObject();

        public Task<bool> SourceExistsAsync(string source, CancellationToken cancellationToken = default) =>
            Task.FromResult(Seed["Sources"]?.AsArray().Any(s => (string?)s == source) ?? false);

        /// <summary>The indexed items of one source type.</summary>
        public IEnumerable<JsonObject> Items(string? sourceType) =>
            sourceType is not null && Seed["Items"]?[sourceType] is JsonArray items ? items.OfType<JsonObject>() : [];
    }
}

namespace Optimizely.Graph.DependencyInjection
{
    public static class GraphServiceCollectionExtensions
    {
        public static IServiceCollection AddGraphCore(this IServiceCollection services)
        {
            services.TryAddSingleton<Core.Client.SeededGraphClient>();
            services.TryAddSingleton<Core.Client.IGraphClient>(sp => sp.GetRequiredService<Core.Client.SeededGraphClient>());
            return services;
        }
    }
}
