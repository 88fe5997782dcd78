/*
 * Creates the table that records which content, in which language, links to which DAM asset, and
 * reports whether it exists. GetStatus checks the default connection and reports version 1.0.0
 * when the table is there, or an undefined version when it is not. The schema update pipeline uses
 * that result to decide whether Update is needed. Update creates the table under a named database
 * lock. Table presence is the only version signal; no version number is stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EPiServer.Data;
using EPiServer.Data.Providers;
using EPiServer.Data.SchemaUpdates;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Schema
{
    /// <summary>
    /// Manages schema updates for database tables used in DAM integration. This class
    /// is responsible for ensuring the required database schema exists.   
    /// </summary>
    internal sealed class DamTrackingDatabaseSchemaUpdater : ISchemaUpdater
    {
        private static readonly Version RequiredVersion = new Version(1, 0, 0);

        private const string CreateTableLockName = "EPi:CreateDamAssetTrackingTable";
        private const string TableName = "tblDamAssetTracking";
        /// <summary>
        /// The unique constraint allows one row per content link, language branch and asset. The
        /// primary key is a separate nonclustered GUID per row, and each of the three columns has
        /// its own index for lookups.
        /// </summary>
        private const string CreateTableScript =
            """
            CREATE TABLE [dbo].[tblDamAssetTracking] (
                [ContentLink]        NVARCHAR(255)    NOT NULL,
                [LanguageBranchID]   INT              NOT NULL,
                [DamAssetID]         UNIQUEIDENTIFIER NOT NULL,
                [DamAssetTrackingID] UNIQUEIDENTIFIER NOT NULL,
                CONSTRAINT [PK_tblDamAssetTracking] PRIMARY KEY NONCLUSTERED ([DamAssetTrackingID]),
                CONSTRAINT [UX_tblDamAssetTracking_Content_Lang_Asset] UNIQUE ([ContentLink], [LanguageBranchID], [DamAssetID]),
                INDEX [IX_tblDamAssetTracking_DamAssetID] ([DamAssetID]),
                INDEX [IX_tblDamAssetTracking_LanguageBranchID] ([LanguageBranchID]),
                INDEX [IX_tblDamAssetTracking_ContentLink] ([ContentLink])
            )
            """;

        private readonly IOptions<DataAccessOptions> _dataAccessOptions;
        private readonly IDatabaseExecutorFactory _databaseExecutorFactory;

        public DamTrackingDatabaseSchemaUpdater(IOptions<DataAccessOptions> dataAccessOptions, IDatabaseExecutorFactory databaseExecutorFactory)
        {
            _dataAccessOptions = dataAccessOptions;
            _databaseExecutorFactory = databaseExecutorFactory;
        }

        public SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            ConnectionStringOptions defaultConnectionStringOptions = GetDefaultConnectionStringOptions(connectionStringOptions);

            return new SchemaStatus
            {
                DisplayName = "DAM asset tracking",
                ApplicationRequiredVersion = RequiredVersion,
                DatabaseVersion = TableExists(defaultConnectionStringOptions) ? RequiredVersion : SchemaStatus.UndefinedVersion,
                ConnectionStringOption = defaultConnectionStringOptions
            };
        }

        public void Update(ConnectionStringOptions connectionStringOptions)
        {
            IDatabaseExecutor database = _databaseExecutorFactory.CreateHandler(connectionStringOptions);
            // The named lock keeps several instances from running the create script at the same
            // time.
            database.ExecuteLocked(CreateTableLockName, CreateTableIfNotExists);

            void CreateTableIfNotExists()
            {
                // The check repeats inside the lock, since another instance may have created the
                // table while this one waited.
                if (TableExists(database))
                {
                    return;
                }

                database.ExecuteNonQuery(CreateTableScript, CommandType.Text);
            }
        }

        private ConnectionStringOptions GetDefaultConnectionStringOptions(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            // Prefers the connection whose name matches the configured default, ignoring case.
            // Otherwise it falls back to the first one, and First throws if the sequence is empty.
            return connectionStringOptions
                .FirstOrDefault(c => string.Equals(c.Name, _dataAccessOptions.Value.DefaultConnectionStringName, StringComparison.OrdinalIgnoreCase))
                ?? connectionStringOptions.First();
        }

        private bool TableExists(ConnectionStringOptions connectionStringOptions)
        {
            return TableExists(_databaseExecutorFactory.CreateHandler(connectionStringOptions));
        }

        private static bool TableExists(IDatabaseExecutor database)
        {
            // Counts INFORMATION_SCHEMA rows with this table name in any schema; only a count of
            // exactly one reports the table as present.
            return database.Execute(() =>
                (int)database.GetScalar($"SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{TableName}'", CommandType.Text)) == 1;
        }
    }
}
