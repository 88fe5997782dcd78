/*
 * Runs the module's schema updater against the fresh SQLite file that TestHost gives each builder.
 * It then writes, reads, rejects and removes a tracking row. The update comes first because the
 * tracking calls work on the table it creates.
 */
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class TrackingDatabaseTests
{
    [Fact]
    public async Task SchemaUpdate_CreatesTheTable_ThenTheDatabaseTracksAndUntracks()
    {
        var builder = TestHost.CreateBuilder();
        builder.Services.AddDamUI();
        using var app = builder.Build();
        // Single asserts that exactly one schema updater is registered.
        var updater = app.Services.GetServices<ISchemaUpdater>().Single();
        var connections = app.Services.GetRequiredService<IOptions<DataAccessOptions>>().Value.ConnectionStrings;

        // A new database file has no version yet; the update brings it to 1.0.0.
        Assert.Equal(SchemaStatus.UndefinedVersion, updater.GetStatus(connections).DatabaseVersion);
        updater.Update(updater.GetStatus(connections).ConnectionStringOption!);
        Assert.Equal(new Version(1, 0, 0), updater.GetStatus(connections).DatabaseVersion);

        var database = app.Services.GetRequiredService<IDamTrackingDatabase>();
        var page = new ContentReference(5);
        var (assetId, trackingId) = (Guid.NewGuid(), Guid.NewGuid());
        await database.TrackAssetAsync(page, 1, assetId, trackingId, CancellationToken.None);

        Assert.True(await database.IsItemTrackedAsync(page, 1, assetId, CancellationToken.None));
        // A row is keyed by page, language branch and asset, so the same asset under branch 2 is
        // not tracked.
        Assert.False(await database.IsItemTrackedAsync(page, 2, assetId, CancellationToken.None));
        // The content link is kept as the string "5", next to the branch, the asset id and the
        // tracking id.
        Assert.Equal(new TrackedRow("5", 1, assetId, trackingId), Assert.Single(await database.GetTrackedRowsAsync(CancellationToken.None)));
        // SQLite refuses a second row for the same page, branch and asset, even with a new
        // tracking id.
        await Assert.ThrowsAsync<SqliteException>(() => database.TrackAssetAsync(page, 1, assetId, Guid.NewGuid(), CancellationToken.None));

        // Removing a row needs only its tracking id.
        await database.UntrackAssetAsync(trackingId, CancellationToken.None);
        Assert.Empty(await database.GetTrackedRowsAsync(CancellationToken.None));
    }
}
