// Stand-in for SQL Server Compact 4.0 and its EF6 provider, which cannot be had here. The database
// is a SQLite file at the connection string's Data Source: System.Data.SQLite.EF6 writes the SQL
// and Microsoft.Data.Sqlite runs it.
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Data.SQLite.EF6;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new();

        public override DbConnection CreateConnection() => new SqlCeConnection();
    }

    /// <summary>
    /// Keeps only the Data Source of a SQL Server Compact connection string.
    /// </summary>
    public class SqlCeConnection : SqliteConnection
    {
        public override string ConnectionString
        {
            get => base.ConnectionString;
            set => base.ConnectionString = "Data Source=" +
                (new DbConnectionStringBuilder { ConnectionString = value }.TryGetValue("Data Source", out var path) ? path : "");
        }

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;
    }
}

namespace System.Data.Entity.SqlServerCompact
{
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        private const string InvariantName = "System.Data.SqlServerCe.4.0";

        public static readonly SqlCeProviderServices Instance = new();

        private static readonly DbProviderServices Sqlite =
            (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private SqlCeProviderServices() =>
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(
                () => new SqlCeMigrationSqlGenerator(), InvariantName));

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree) =>
            new SqlCeCommandDefinition(Sqlite.CreateCommandDefinition(manifest, tree));

        protected override string GetDbProviderManifestToken(DbConnection connection) => "ISO8601";

        protected override DbProviderManifest GetDbProviderManifest(string token) => Sqlite.GetProviderManifest(token);

        protected override bool DbDatabaseExists(DbConnection connection, int? timeout, StoreItemCollection items) =>
            File.Exists(connection.DataSource);

        protected override void DbCreateDatabase(DbConnection connection, int? timeout, StoreItemCollection items)
        {
            using var file = new SqliteConnection(connection.ConnectionString);
            file.Open();
        }

        /// <summary>
        /// Copies the SQL and parameters System.Data.SQLite.EF6 made into a Microsoft.Data.Sqlite
        /// command; plain SQLite names System.Data.SQLite's last_rows_affected() changes().
        /// </summary>
        private sealed class SqlCeCommandDefinition(DbCommandDefinition sqlite) : DbCommandDefinition
        {
            public override DbCommand CreateCommand()
            {
                var source = sqlite.CreateCommand();
                var command = new SqliteCommand(source.CommandText.Replace("last_rows_affected()", "changes()"));
                foreach (DbParameter parameter in source.Parameters)
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }
                return command;
            }
        }
    }

    /// <summary>
    /// Writes CREATE TABLE IF NOT EXISTS for each new table from the manifest's store types and
    /// keeps no migration history rows, so every start finds the same tables.
    /// </summary>
    internal sealed class SqlCeMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            ProviderManifest = SqlCeProviderServices.Instance.GetProviderManifest(providerManifestToken);
            foreach (var table in migrationOperations.OfType<CreateTableOperation>())
            {
                var columns = table.Columns.Select(c => $"[{c.Name}] " + (c.IsIdentity
                    ? "INTEGER PRIMARY KEY AUTOINCREMENT"
                    : ProviderManifest.GetStoreType(c.TypeUsage).EdmType.Name + (c.IsNullable == false ? " NOT NULL" : "")));
                if (!table.Columns.Any(c => c.IsIdentity) && table.PrimaryKey != null)
                {
                    columns = columns.Append($"PRIMARY KEY ({string.Join(", ", table.PrimaryKey.Columns.Select(c => $"[{c}]"))})");
                }
                yield return new MigrationStatement
                {
                    Sql = $"CREATE TABLE IF NOT EXISTS [{table.Name.Split('.').Last()}] ({string.Join(", ", columns)})"
                };
            }
        }
    }
}
