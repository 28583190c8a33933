// Stand-in for SQL Server Compact's migration SQL generator (EF's SqlCeMigrationSqlGenerator): turns
// the operations that the program's migrations emit into SQLite. Tables with their primary key,
// and the foreign keys of a table created in the same migration folded into its CREATE TABLE
// (SQLite can't add them later); indexes; the rows of the migrations history. Text columns compare
// case-insensitively (COLLATE NOCASE), as SQL Server Compact's default collation does.
namespace Stubs.Data
{
  using System;
  using System.Collections.Generic;
  using System.Data.Entity.Core.Common.CommandTrees;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Data.Entity.Migrations.Model;
  using System.Data.Entity.Migrations.Sql;
  using System.Globalization;
  using System.Linq;


  class SQLiteMigrationSqlGenerator: MigrationSqlGenerator
  {
    public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
    {
      ProviderManifest = new SQLiteProviderServices().GetProviderManifest(providerManifestToken);
      var operations = migrationOperations.ToArray();
      var tables = operations.OfType<CreateTableOperation>().ToArray();
      var statements = new List<MigrationStatement>();
      foreach(var operation in operations)
      {
        if(operation is CreateTableOperation table)
        {
          statements.Add(Statement(CreateTable(table, operations.OfType<AddForeignKeyOperation>().Where(k => k.DependentTable == table.Name))));
        }
        else if(operation is CreateIndexOperation index)
        {
          statements.Add(Statement(string.Format("CREATE {0}INDEX {1} ON {2} ({3})",
            index.IsUnique ? "UNIQUE " : string.Empty, Quote(index.Name), Name(index.Table), string.Join(", ", index.Columns.Select(Quote)))));
        }
        else if(operation is HistoryOperation history)
        {
          statements.AddRange(history.CommandTrees.Select(t => Statement(Insert((DbInsertCommandTree) t))));
        }
        else if(!(operation is AddForeignKeyOperation key && tables.Any(t => t.Name == key.DependentTable)))
        {
          throw new NotSupportedException(string.Format("SQLite migrations don't support {0}.", operation.GetType().Name));
        }
      }
      return statements;
    }

    private string CreateTable(CreateTableOperation table, IEnumerable<AddForeignKeyOperation> foreignKeys)
    {
      var lines = table.Columns.Select(Column).ToList();
      // An identity column is declared INTEGER PRIMARY KEY, SQLite's auto-numbered row id.
      if(table.PrimaryKey != null && !table.Columns.Any(c => c.IsIdentity))
      {
        lines.Add(string.Format("PRIMARY KEY ({0})", string.Join(", ", table.PrimaryKey.Columns.Select(Quote))));
      }
      foreach(var key in foreignKeys)
      {
        lines.Add(string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2}){3}",
          string.Join(", ", key.DependentColumns.Select(Quote)), Name(key.PrincipalTable),
          string.Join(", ", key.PrincipalColumns.Select(Quote)), key.CascadeDelete ? " ON DELETE CASCADE" : string.Empty));
      }
      return string.Format("CREATE TABLE {0} (\n  {1}\n)", Name(table.Name), string.Join(",\n  ", lines));
    }

    private string Column(ColumnModel column)
    {
      var sql = Quote(column.Name) + " " + (column.IsIdentity ? "integer" : ProviderManifest.GetStoreType(column.TypeUsage).EdmType.Name);
      if(column.IsNullable == false)
      {
        sql += " NOT NULL";
      }
      if(column.IsIdentity)
      {
        sql += " PRIMARY KEY AUTOINCREMENT";
      }
      if(column.Type == PrimitiveTypeKind.String)
      {
        sql += " COLLATE NOCASE";
      }
      return sql;
    }

    /// <summary>A history row: migration statements are plain text, so its values are written as literals.</summary>
    private static string Insert(DbInsertCommandTree tree)
    {
      var clauses = tree.SetClauses.Cast<DbSetClause>().ToArray();
      return string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
        Name(((DbScanExpression) tree.Target.Expression).Target.Table),
        string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression) c.Property).Property.Name))),
        string.Join(", ", clauses.Select(c => Literal(((DbConstantExpression) c.Value).Value))));
    }

    private static string Literal(object value)
    {
      var bytes = value as byte[];
      if(bytes != null)
      {
        return "X'" + BitConverter.ToString(bytes).Replace("-", string.Empty) + "'";
      }
      return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
    }

    private static MigrationStatement Statement(string sql)
    {
      return new MigrationStatement { Sql = sql };
    }

    /// <summary>SQLite has no schemas: "dbo.Users" is the table Users.</summary>
    private static string Name(string name)
    {
      return Quote(name.Substring(name.LastIndexOf('.') + 1));
    }

    private static string Quote(string name)
    {
      return "[" + name + "]";
    }
  }
}
