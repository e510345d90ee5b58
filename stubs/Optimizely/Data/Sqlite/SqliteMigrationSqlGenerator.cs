// Stand-in for SQL Server (the CMS database): writes the EF6 migration operations as SQLite statements.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;

namespace EPiServer.Data.Sqlite;

public sealed class SqliteMigrationSqlGenerator : MigrationSqlGenerator
{
    public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken) =>
        migrationOperations.SelectMany(Generate).Select(sql => new MigrationStatement { Sql = sql }).ToList();

    /// <summary>
    /// Only create table, drop table, create index, history and raw SQL operations are written
    /// here. Any other operation, such as adding a column or a foreign key, throws
    /// NotSupportedException, whereas EF6's SQL Server generator writes those.
    /// </summary>
    private static IEnumerable<string> Generate(MigrationOperation operation) => operation switch
    {
        CreateTableOperation table => new[] { CreateTable(table) },
        CreateIndexOperation index => new[] { $"CREATE {(index.IsUnique ? "UNIQUE " : string.Empty)}INDEX {SqliteSqlGenerator.Quote(index.Name)} ON {Table(index.Table)} ({Columns(index.Columns)})" },
        DropTableOperation table => new[] { $"DROP TABLE {Table(table.Name)}" },
        HistoryOperation history => history.CommandTrees.Select(tree => new SqliteSqlGenerator(literals: true).Generate(tree)),
        SqlOperation sql => new[] { sql.Sql },
        _ => throw new NotSupportedException($"The SQLite stand-in does not write {operation.GetType().Name}.")
    };

    private static string CreateTable(CreateTableOperation table)
    {
        var columns = table.Columns.Select(column => SqliteSqlGenerator.Quote(column.Name) + " " + Type(column)
            + (column.IsIdentity ? " PRIMARY KEY AUTOINCREMENT" : string.Empty)
            + (column.IsNullable == false ? " NOT NULL" : string.Empty)).ToList();
        if (table.PrimaryKey is { } key && !table.Columns.Any(column => column.IsIdentity))
        {
            columns.Add($"PRIMARY KEY ({Columns(key.Columns)})");
        }

        return $"CREATE TABLE {Table(table.Name)} ({string.Join(", ", columns)})";
    }

    private static string Type(ColumnModel column) => column.IsIdentity ? "INTEGER" : column.Type switch
    {
        PrimitiveTypeKind.String or PrimitiveTypeKind.DateTime or PrimitiveTypeKind.Guid => "TEXT",
        PrimitiveTypeKind.Binary => "BLOB",
        PrimitiveTypeKind.Double or PrimitiveTypeKind.Single => "REAL",
        PrimitiveTypeKind.Decimal => "NUMERIC",
        _ => "INTEGER"
    };

    // SQL Server's schema ("dbo.") would read as a database name in SQLite.
    private static string Table(string name) => SqliteSqlGenerator.Quote(name.Substring(name.LastIndexOf('.') + 1));

    private static string Columns(IEnumerable<string> columns) => string.Join(", ", columns.Select(SqliteSqlGenerator.Quote));
}
