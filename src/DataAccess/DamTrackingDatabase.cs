/*
 * Stores which content items, by content link and language branch, use which DAM assets, each row
 * with a tracking ID, through named SQL commands built by EmbeddedSqlReader. Reads go through the
 * executor's ExecuteAsync and writes through ExecuteTransactionAsync, so each write runs in a
 * transaction. The executor is fetched from the accessor on every call, and the command is built
 * inside the delegate with that same executor. Content links are stored in string form, so
 * GetTrackedRowsAsync returns them as strings.
 */
using System.Data.Common;
using EPiServer.Data;
using EPiServer.DataAccess.Internal;
using EPiServer.ServiceLocation;

namespace EPiServer.Cms.DamIntegration.UI.DataAccess;

internal class DamTrackingDatabase : IDamTrackingDatabase
{
    /// <summary>
    /// Invoked for each operation, so the executor is resolved at call time rather than captured at
    /// construction.
    /// </summary>
    private readonly ServiceAccessor<IAsyncDatabaseExecutor> _databaseHandler;
    private readonly EmbeddedSqlReader _embeddedSqlReader;

    public DamTrackingDatabase(
        ServiceAccessor<IAsyncDatabaseExecutor> databaseHandler,
        EmbeddedSqlReader embeddedSqlReader)
    {
        _databaseHandler = databaseHandler;
        _embeddedSqlReader = embeddedSqlReader;
    }

    private IAsyncDatabaseExecutor DatabaseHandler()
    {
        return _databaseHandler();
    }

    public async Task<IReadOnlyList<TrackedRow>> GetTrackedRowsAsync(CancellationToken cancellationToken)
    {
        var db = DatabaseHandler();

        // Every tracked row is read into memory at once; an empty result gives an empty list.
        return await db.ExecuteAsync<IReadOnlyList<TrackedRow>>(async () =>
        {
            using var cmd = _embeddedSqlReader.CreateCommand(db, "netGetTrackedKeys");
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

            var results = new List<TrackedRow>();

            // Cache ordinals once (faster + cleaner)
            int ordContentLink = reader.GetOrdinal("ContentLink");
            // These column names must match what netGetTrackedKeys returns, or GetOrdinal throws
            // before any row is read.
            int ordLanguageBranchId = reader.GetOrdinal("LanguageBranchID");
            int ordDamAssetId = reader.GetOrdinal("DamAssetID");
            int ordDamAssetTrackingId = reader.GetOrdinal("DamAssetTrackingID");

            while (await reader.ReadAsync(cancellationToken))
            {
                results.Add(new TrackedRow(
                    ContentLink: reader.GetString(ordContentLink),
                    LanguageBranchId: reader.GetInt32(ordLanguageBranchId),
                    DamAssetId: reader.GetGuid(ordDamAssetId),
                    DamAssetTrackingId: reader.GetGuid(ordDamAssetTrackingId)
                ));
            }

            return results;
        });
    }

    /// <summary>
    /// The row to untrack is identified by its tracking ID alone, so no content link or language is
    /// needed.
    /// </summary>
    public async Task UntrackAssetAsync(Guid damAssetTrackingId, CancellationToken cancellationToken)
    {
        var db = DatabaseHandler();

        await db.ExecuteTransactionAsync(async () =>
        {
            using var cmd = _embeddedSqlReader.CreateCommand(db, "netUntrackAsset");
            cmd.Parameters.Add(db.CreateParameter("damAssetTrackingId", damAssetTrackingId));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        });
    }

    public async Task TrackAssetAsync(
        ContentReference contentLink,
        int languageBranchId,
        Guid damAssetId,
        Guid damAssetTrackingId,
        CancellationToken cancellationToken)
    {
        var db = DatabaseHandler();

        await db.ExecuteTransactionAsync(async () =>
        {
            using var cmd = _embeddedSqlReader.CreateCommand(db, "netTrackAsset");
            // The content link goes in as its ToString form, the same form IsItemTrackedAsync
            // passes, so both must keep that form for lookups to match.
            cmd.Parameters.Add(db.CreateParameter("contentLink", contentLink.ToString()));
            cmd.Parameters.Add(db.CreateParameter("languageBranchId", languageBranchId));
            cmd.Parameters.Add(db.CreateParameter("damAssetId", damAssetId));
            cmd.Parameters.Add(db.CreateParameter("damAssetTrackingId", damAssetTrackingId));

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        });
    }

    public async Task<bool> IsItemTrackedAsync(
        ContentReference contentLink,
        int languageBranchId,
        Guid damAssetId,
        CancellationToken cancellationToken)
    {
        var db = DatabaseHandler();

        return await db.ExecuteAsync<bool>(async () =>
        {
            using var cmd = _embeddedSqlReader.CreateCommand(db, "netIsItemTracked");
            cmd.Parameters.Add(db.CreateParameter("contentLink", contentLink.ToString()));
            cmd.Parameters.Add(db.CreateParameter("languageBranchId", languageBranchId));
            cmd.Parameters.Add(db.CreateParameter("damAssetId", damAssetId));

            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            // Convert.ToBoolean maps a numeric scalar such as 1 or 0 to true or false, and a null
            // result to false.
            return Convert.ToBoolean(result);
        });
    }
}
