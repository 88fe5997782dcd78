// Stand-in for the CMS host's data layer (EPiServer.Data.*, EPiServer.DataAccess.Internal) over SQLite.
// The module's SQL is written for SQL Server; SqliteDatabaseExecutor.Translate maps the few T-SQL-only
// forms it uses onto SQLite: the [dbo]. prefix is dropped, NONCLUSTERED is dropped, an INDEX declared
// inside CREATE TABLE becomes a CREATE INDEX statement after it, INFORMATION_SCHEMA.TABLES lookups read
// sqlite_master, and a scalar COUNT comes back as an int as on SQL Server.
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using EPiServer.Data.Providers;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data
{
    public class ConnectionStringOptions
    {
        public string Name { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
    }

    public class DataAccessOptions
    {
        public string DefaultConnectionStringName { get; set; } = "EPiServerDB";
        public IList<ConnectionStringOptions> ConnectionStrings { get; } = new List<ConnectionStringOptions>();
    }

    public interface IDatabaseExecutor
    {
        T Execute<T>(Func<T> action);
        void ExecuteLocked(string lockName, Action action);
        int ExecuteNonQuery(string commandText, CommandType commandType);
        object? GetScalar(string commandText, CommandType commandType);
    }

    public interface IAsyncDatabaseExecutor
    {
        Task<T> ExecuteAsync<T>(Func<Task<T>> action);
        Task ExecuteTransactionAsync(Func<Task> action);
        DbCommand CreateCommand();
        DbParameter CreateParameter(string name, object? value);
    }

    /// <summary>Runs commands on one SQLite database; the connection stays open for the scope of Execute*.</summary>
    public sealed partial class SqliteDatabaseExecutor : IDatabaseExecutor, IAsyncDatabaseExecutor
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();
        private readonly string _connectionString;
        private SqliteConnection? _connection;
        private SqliteTransaction? _transaction;

        public SqliteDatabaseExecutor(string connectionString) => _connectionString = connectionString;

        public T Execute<T>(Func<T> action)
        {
            var owner = Open();
            try
            {
                return action();
            }
            finally
            {
                Close(owner);
            }
        }

        public void ExecuteLocked(string lockName, Action action)
        {
            var gate = Locks.GetOrAdd(lockName, _ => new SemaphoreSlim(1, 1));
            gate.Wait();
            try
            {
                Execute(() => { action(); return 0; });
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// In this stub commandType is ignored here and in GetScalar, so every command keeps the
        /// ADO.NET default of text; a SQL Server command given CommandType.StoredProcedure would
        /// instead run its text as a procedure name.
        /// </summary>
        public int ExecuteNonQuery(string commandText, CommandType commandType) =>
            Execute(() => { using var command = CreateCommand(commandText); return command.ExecuteNonQuery(); });

        public object? GetScalar(string commandText, CommandType commandType) =>
            Execute(() =>
            {
                using var command = CreateCommand(commandText);
                var result = command.ExecuteScalar();
                return result is long number && commandText.Contains("COUNT(", StringComparison.OrdinalIgnoreCase) ? (int)number : result;
            });

        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action)
        {
            var owner = Open();
            try
            {
                return await action();
            }
            finally
            {
                Close(owner);
            }
        }

        public async Task ExecuteTransactionAsync(Func<Task> action)
        {
            var owner = Open();
            _transaction = _connection!.BeginTransaction();
            try
            {
                await action();
                _transaction.Commit();
            }
            catch
            {
                _transaction.Rollback();
                throw;
            }
            finally
            {
                _transaction.Dispose();
                _transaction = null;
                Close(owner);
            }
        }

        public DbCommand CreateCommand() => CreateCommand(string.Empty);

        public DbParameter CreateParameter(string name, object? value) => new SqliteParameter("@" + name, value ?? DBNull.Value);

        internal SqliteCommand CreateCommand(string commandText)
        {
            var command = _connection?.CreateCommand() ?? throw new InvalidOperationException("Commands are created inside Execute.");
            command.Transaction = _transaction;
            command.CommandText = Translate(commandText);
            return command;
        }

        private bool Open()
        {
            if (_connection is not null)
            {
                return false;
            }

            _connection = new SqliteConnection(_connectionString);
            _connection.Open();
            return true;
        }

        private void Close(bool owner)
        {
            if (owner)
            {
                _connection!.Dispose();
                _connection = null;
            }
        }

        public static string Translate(string sql)
        {
            sql = sql.Replace("[dbo].", string.Empty, StringComparison.OrdinalIgnoreCase);
            sql = NonClustered().Replace(sql, " ");
            sql = sql.Replace("INFORMATION_SCHEMA.TABLES", "sqlite_master", StringComparison.OrdinalIgnoreCase)
                .Replace("TABLE_NAME", "type = 'table' AND name", StringComparison.OrdinalIgnoreCase);

            var table = CreateTable().Match(sql);
            if (!table.Success)
            {
                return sql;
            }

            var indexes = InlineIndex().Matches(sql).Select(m => $"CREATE INDEX {m.Groups[1].Value} ON {table.Groups[1].Value} {m.Groups[2].Value};");
            sql = InlineIndex().Replace(sql, string.Empty);
            return sql.TrimEnd() + ";\n" + string.Join("\n", indexes);
        }

        [GeneratedRegex(@"\s+NONCLUSTERED\s+", RegexOptions.IgnoreCase)]
        private static partial Regex NonClustered();

        [GeneratedRegex(@"CREATE\s+TABLE\s+(\S+)", RegexOptions.IgnoreCase)]
        private static partial Regex CreateTable();

        [GeneratedRegex(@",\s*INDEX\s+(\S+)\s*(\([^)]*\))", RegexOptions.IgnoreCase)]
        private static partial Regex InlineIndex();
    }
}

namespace EPiServer.Data.Providers
{
    public interface IDatabaseExecutorFactory
    {
        IDatabaseExecutor CreateHandler(ConnectionStringOptions connectionStringOptions);
        IDatabaseExecutor CreateDefaultHandler();
    }

    /// <summary>Executors on the configured connection strings; "|DataDirectory|" stands for the site's App_Data folder.</summary>
    public class SqliteDatabaseExecutorFactory : IDatabaseExecutorFactory
    {
        private readonly Microsoft.Extensions.Options.IOptions<DataAccessOptions> _options;
        private readonly string _dataDirectory;

        public SqliteDatabaseExecutorFactory(Microsoft.Extensions.Options.IOptions<DataAccessOptions> options, Microsoft.Extensions.Hosting.IHostEnvironment environment)
        {
            _options = options;
            _dataDirectory = Path.Combine(environment.ContentRootPath, "App_Data") + Path.DirectorySeparatorChar;
        }

        public IDatabaseExecutor CreateHandler(ConnectionStringOptions connectionStringOptions) =>
            new SqliteDatabaseExecutor(connectionStringOptions.ConnectionString.Replace("|DataDirectory|", _dataDirectory));

        public IDatabaseExecutor CreateDefaultHandler() => CreateHandler(
            _options.Value.ConnectionStrings.FirstOrDefault(c => c.Name == _options.Value.DefaultConnectionStringName)
            ?? throw new InvalidOperationException($"No connection string named '{_options.Value.DefaultConnectionStringName}'."));
    }
}

namespace EPiServer.Data.SchemaUpdates
{
    public class SchemaStatus
    {
        public static readonly Version UndefinedVersion = new(0, 0, 0, 0);

        public string? DisplayName { get; set; }
        public Version ApplicationRequiredVersion { get; set; } = UndefinedVersion;
        public Version DatabaseVersion { get; set; } = UndefinedVersion;
        public ConnectionStringOptions? ConnectionStringOption { get; set; }
    }

    public interface ISchemaUpdater
    {
        SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions);
        void Update(ConnectionStringOptions connectionStringOptions);
    }
}

namespace EPiServer.DataAccess.Internal
{
    using EPiServer.Data;

    /// <summary>Builds commands from SQL files embedded in the module assemblies (resources named "*.{name}.sql").</summary>
    public class EmbeddedSqlReader
    {
        private readonly IEnumerable<Assembly> _assemblies;
        private readonly ConcurrentDictionary<string, string> _scripts = new();

        public EmbeddedSqlReader(IEnumerable<Assembly> assemblies) => _assemblies = assemblies;

        public DbCommand CreateCommand(IAsyncDatabaseExecutor executor, string name)
        {
            var command = executor.CreateCommand();
            command.CommandText = SqliteDatabaseExecutor.Translate(_scripts.GetOrAdd(name, Read));
            return command;
        }

        private string Read(string name)
        {
            foreach (var assembly in _assemblies)
            {
                var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".{name}.sql", StringComparison.OrdinalIgnoreCase));
                if (resource is not null)
                {
                    using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
                    return reader.ReadToEnd();
                }
            }

            throw new InvalidOperationException($"No embedded SQL named '{name}'.");
        }
    }
}
