/*
 * Entity Framework context over a SQL Server Compact file that stores DocumentECR rows. The file
 * sits in the host's data storage directory, inside a subfolder named after this assembly, as
 * AssemblyName.sdf. Building the context sets a migrate-to-latest initializer and creates the
 * database if it is absent. DBContextConfig, bound through the attribute, registers the SQL CE 4.0
 * provider that the connection string needs.
 */
using Resto.Front.Api.ECRXConnectGE.Migrations;
using Resto.Front.Api.ECRXConnectGE.Model;
using System.Data.Entity;
using System.IO;
using System.Reflection;

namespace Resto.Front.Api.ECRXConnectGE.Service.Storages;

[DbConfigurationType(typeof(DBContextConfig))]
internal class PluginDbContext : DbContext
{
    private const string ConnectionStringFormat
        = "Persist Security Info = False; " +
          "Data Source = {0}; " +
          "File Mode = 'Read Write'; " +
          "Max Database Size = 2048; " +
          "SSCE:Default Lock Timeout=300000; " +
          "Flush interval = 1";

    /// <summary>
    /// Cached after the first combine; the Directory.CreateDirectory call below still runs on every
    /// read and does nothing when the folder already exists.
    /// </summary>
    private static string _storageFolderPath;

    private static string ConnectionString =>
        string.Format(ConnectionStringFormat, DatabaseFileFullPath);

    public DbSet<DocumentECR> DocumentECRs { get; set; }

    private static string DatabaseFileFullPath =>
        Path.Combine(StorageFolderPath, DbFileName);

    private static string StorageFolderPath
    {
        get
        {
            if (string.IsNullOrEmpty(_storageFolderPath))
            {
                _storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
            }

            Directory.CreateDirectory(_storageFolderPath);

            return _storageFolderPath;
        }
    }

    private static string SubFolderName => typeof(PluginDbContext).Assembly.GetName().Name;

    private static string DbFileName =>
        $"{Assembly.GetExecutingAssembly().GetName().Name}.sdf";

    private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

    /// <summary>
    /// ConnectionString is evaluated for the base call before this body runs, so the storage folder
    /// already exists when the initializer and CreateIfNotExists touch the file.
    /// </summary>
    public PluginDbContext()
        : base(ConnectionString)
    {
        Database.SetInitializer(new MigrateDatabaseToLatestVersion<PluginDbContext, Configuration>());
        Database.CreateIfNotExists();
    }
}

internal class DBContextConfig : DbConfiguration
{
    public DBContextConfig()
    {
        SetProviderFactory("System.Data.SqlServerCe.4.0", System.Data.SqlServerCe.SqlCeProviderFactory.Instance);
        SetProviderServices("System.Data.SqlServerCe.4.0", System.Data.Entity.SqlServerCompact.SqlCeProviderServices.Instance);
        SetDefaultConnectionFactory(new System.Data.Entity.Infrastructure.SqlCeConnectionFactory("System.Data.SqlServerCe.4.0"));
    }
}
