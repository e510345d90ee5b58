// Stand-in for SQL Server (the CMS database): the EF6 configuration that maps the CMS connection to a SQLite file.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Data.Sqlite;

/// <summary>
/// Connection names are resolved through ConnectionStrings here, and each file path is made
/// absolute under the content root with its folder created. EF6's own default connection factory
/// targets SQL Server instead.
/// </summary>
public sealed class SqliteDbConfiguration : DbConfiguration
{
    private static readonly object Lock = new();
    private static IConfiguration configuration;
    private static string contentRoot = AppContext.BaseDirectory;
    private static bool applied;

    public SqliteDbConfiguration()
    {
        SetProviderFactory(SqliteProviderServices.ProviderInvariantName, SqliteFactory.Instance);
        SetProviderServices(SqliteProviderServices.ProviderInvariantName, SqliteProviderServices.Instance);
        SetMigrationSqlGenerator(SqliteProviderServices.ProviderInvariantName, () => new SqliteMigrationSqlGenerator());
        SetDefaultConnectionFactory(new SqliteConnectionFactory());
        // SQLite has neither TRUNCATE TABLE nor DBCC CHECKIDENT, which SQL Server runs natively.
        // The interceptor rewrites only these two statement shapes into DELETE and sqlite_sequence
        // updates, and all other SQL passes through unchanged.
        AddInterceptor(new TransactSqlInterceptor());
    }

    /// <summary>Sets EF6 up for SQLite; call before anything touches EF. Later calls only change where the files go.</summary>
    public static void Apply(IConfiguration configuration, string contentRootPath)
    {
        lock (Lock)
        {
            SqliteDbConfiguration.configuration = configuration;
            contentRoot = contentRootPath;
            if (!applied)
            {
                SetConfiguration(new SqliteDbConfiguration());
                applied = true;
            }
        }
    }

    // A connection name (e.g. "EPiServerDB") is looked up in ConnectionStrings; its file is relative to the content root.
    private sealed class SqliteConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            var builder = new SqliteConnectionStringBuilder(configuration?.GetConnectionString(nameOrConnectionString) ?? nameOrConnectionString);
            builder.DataSource = Path.GetFullPath(builder.DataSource, contentRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(builder.DataSource)!);
            return new SqliteConnection(builder.ToString());
        }
    }

    // The two T-SQL statements the connector sends as raw SQL, written for SQLite.
    private sealed class TransactSqlInterceptor : IDbCommandInterceptor
    {
        private static readonly Regex Truncate = new(@"^\s*TRUNCATE\s+TABLE\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Reseed = new(@"^\s*DBCC\s+CHECKIDENT\s*\(\s*'(?:\[?dbo\]?\.)?\[?(\w+)\]?'\s*,\s*RESEED\s*,\s*(\d+)\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);

        private static void Rewrite(DbCommand command)
        {
            if (Truncate.Match(command.CommandText) is { Success: true } truncate)
            {
                var table = truncate.Groups[1].Value;
                command.CommandText = $"DELETE FROM {SqliteSqlGenerator.Quote(table)}; DELETE FROM sqlite_sequence WHERE name = '{table}';";
            }
            else if (Reseed.Match(command.CommandText) is { Success: true } reseed)
            {
                var (table, seed) = (reseed.Groups[1].Value, reseed.Groups[2].Value);
                command.CommandText = $"UPDATE sqlite_sequence SET seq = {seed} WHERE name = '{table}'; "
                                      + $"INSERT INTO sqlite_sequence (name, seq) SELECT '{table}', {seed} WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name = '{table}');";
            }
        }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) => Rewrite(command);

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) => Rewrite(command);

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) => Rewrite(command);

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
    }
}
