// Stand-in for SQL Server Compact's EF6 provider services: the provider services of
// System.Data.SQLite.EF6, plus what they lack and EF's migrations call, whether the database
// exists and creating it. A SQLite database is one file, named by the connection's Data Source.
namespace Stubs.Data
{
  using System;
  using System.Data.Common;
  using System.Data.Entity.Core.Common;
  using System.Data.Entity.Core.Common.CommandTrees;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Data.SQLite;
  using System.Data.SQLite.EF6;
  using System.IO;


  class SQLiteProviderServices: DbProviderServices
  {
    private const string _dataDirectory = "|DataDirectory|";

    private readonly DbProviderServices _services = (DbProviderServices) SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));

    protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
    {
      return _services.CreateCommandDefinition(providerManifest, commandTree);
    }

    protected override string GetDbProviderManifestToken(DbConnection connection)
    {
      return _services.GetProviderManifestToken(connection);
    }

    protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
    {
      return _services.GetProviderManifest(manifestToken);
    }

    protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
    {
      _services.SetParameterValue(parameter, parameterType, value);
    }

    protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
    {
      return File.Exists(GetFileName(connection));
    }

    protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
    {
      SQLiteConnection.CreateFile(GetFileName(connection));
    }

    /// <summary>The file of the connection's Data Source, with |DataDirectory| expanded as SQLite does.</summary>
    private static string GetFileName(DbConnection connection)
    {
      var fileName = new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
      if(fileName.StartsWith(_dataDirectory, StringComparison.OrdinalIgnoreCase))
      {
        var folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
        fileName = Path.Combine(folder, fileName.Substring(_dataDirectory.Length).TrimStart('\\', '/'));
      }
      return fileName;
    }
  }
}
