// Stand-in for the CMS host's schema update step at start: every ISchemaUpdater is asked for its status
// on the configured connection strings and updated when the database is behind the required version.
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.StandIn;

public class SchemaUpdateRunner(IEnumerable<ISchemaUpdater> updaters, IOptions<DataAccessOptions> options, ILogger<SchemaUpdateRunner> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var updater in updaters)
        {
            var status = updater.GetStatus(options.Value.ConnectionStrings);
            logger.LogInformation("Schema '{Name}': database version {DatabaseVersion}, required {RequiredVersion}.", status.DisplayName, status.DatabaseVersion, status.ApplicationRequiredVersion);
            if (status.DatabaseVersion < status.ApplicationRequiredVersion)
            {
                updater.Update(status.ConnectionStringOption!);
                logger.LogInformation("Schema '{Name}' updated to {RequiredVersion}.", status.DisplayName, status.ApplicationRequiredVersion);
            }
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
