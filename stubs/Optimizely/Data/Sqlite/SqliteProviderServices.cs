// Stand-in for SQL Server (the CMS database): EF6 provider services over Microsoft.Data.Sqlite, with its manifest.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data.Sqlite;

public sealed class SqliteProviderServices : DbProviderServices
{
    public const string ProviderInvariantName = "Microsoft.Data.Sqlite";

    public static readonly SqliteProviderServices Instance = new();

    private static readonly Lazy<SqliteProviderManifest> Manifest = new(() => new SqliteProviderManifest());

    private SqliteProviderServices() { }

    protected override string GetDbProviderManifestToken(DbConnection connection) => SqliteProviderManifest.Token;

    protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => Manifest.Value;

    protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
    {
        var generator = new SqliteSqlGenerator(literals: false);
        var sql = generator.Generate(commandTree);
        return new SqliteCommandDefinition(sql, generator.Parameters, generator.ResultTypes);
    }

    /// <summary>
    /// A database exists here when its file exists, and creating one only opens a connection so
    /// that SQLite makes the file. SQL Server's provider checks for and creates the database on the
    /// server.
    /// </summary>
    protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
        File.Exists(FileOf(connection));

    protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
    {
        using var created = new SqliteConnection(connection.ConnectionString);
        created.Open();
    }

    protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
    {
        SqliteConnection.ClearAllPools();
        File.Delete(FileOf(connection));
    }

    private static string FileOf(DbConnection connection) => new SqliteConnectionStringBuilder(connection.ConnectionString).DataSource;
}

internal sealed class SqliteProviderManifest : DbXmlEnabledProviderManifest
{
    /// <summary>
    /// The token is the same fixed value for every connection, whereas EF6's SQL Server provider
    /// derives its token from the server version.
    /// </summary>
    internal const string Token = "3";

    public SqliteProviderManifest()
        : base(XmlReader.Create(new StringReader(new ResourceManager(typeof(SqliteProviderManifest)).GetString("ProviderManifest")!)))
    {
    }

    /// <summary>
    /// No store schema information is provided here: any request throws NotSupportedException.
    /// </summary>
    protected override XmlReader GetDbInformation(string informationType) =>
        throw new NotSupportedException($"The SQLite stand-in has no '{informationType}'.");

    public override TypeUsage GetEdmType(TypeUsage storeType) =>
        Usage(PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind), storeType);

    public override TypeUsage GetStoreType(TypeUsage edmType)
    {
        var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
        var storeType = GetStoreTypes().FirstOrDefault(t => t.PrimitiveTypeKind == kind)
                        ?? throw new NotSupportedException($"The SQLite stand-in has no store type for {kind}.");
        return Usage(storeType, edmType);
    }

    private static TypeUsage Usage(PrimitiveType type, TypeUsage source)
    {
        var maxLength = source.Facets.TryGetValue("MaxLength", false, out var facet) && !facet.IsUnbounded && facet.Value is int length ? length : (int?)null;
        return type.PrimitiveTypeKind switch
        {
            PrimitiveTypeKind.String => maxLength is { } stringLength
                ? TypeUsage.CreateStringTypeUsage(type, true, false, stringLength)
                : TypeUsage.CreateStringTypeUsage(type, true, false),
            PrimitiveTypeKind.Binary => maxLength is { } binaryLength
                ? TypeUsage.CreateBinaryTypeUsage(type, false, binaryLength)
                : TypeUsage.CreateBinaryTypeUsage(type, false),
            _ => TypeUsage.CreateDefaultTypeUsage(type)
        };
    }
}

internal sealed class SqliteCommandDefinition(string sql, IReadOnlyList<SqliteParameter> parameters, Type[] resultTypes) : DbCommandDefinition
{
    public override DbCommand CreateCommand()
    {
        var command = new SqliteCommand(sql);
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
        }

        return new SqliteTypedCommand(command, resultTypes);
    }
}
