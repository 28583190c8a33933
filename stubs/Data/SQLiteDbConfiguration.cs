// Stand-in for SQL Server Compact 4.0 under EF6 (provider System.Data.SqlServerCe.4.0), which runs on
// Windows only: registers System.Data.SQLite (packages System.Data.SQLite.EF6 and
// Stub.System.Data.SQLite.Core.NetStandard) as the provider of the connection string "CTM".
// App.config names this class in its entityFramework section.
namespace Stubs.Data
{
  using System.Data.Common;
  using System.Data.Entity;
  using System.Data.Entity.Infrastructure;
  using System.Data.SQLite;


  public class SQLiteDbConfiguration: DbConfiguration
  {
    /// <summary>The provider name that App.config gives the connection string "CTM".</summary>
    public const string ProviderName = "System.Data.SQLite";

    public SQLiteDbConfiguration()
    {
      SetProviderFactory(ProviderName, SQLiteFactory.Instance);
      SetProviderServices(ProviderName, new SQLiteProviderServices());
      SetProviderFactoryResolver(new SQLiteProviderFactoryResolver());
      SetMigrationSqlGenerator(ProviderName, () => new SQLiteMigrationSqlGenerator());
    }

    /// <summary>
    ///   The netstandard build of <see cref="SQLiteConnection"/> names no provider factory, and EF
    ///   then fails; this one names <see cref="SQLiteFactory"/> for it.
    /// </summary>
    private class SQLiteProviderFactoryResolver: IDbProviderFactoryResolver
    {
      public DbProviderFactory ResolveProviderFactory(DbConnection connection)
      {
        return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
      }
    }
  }
}
