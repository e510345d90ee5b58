// Stand-in for SQL Server (the CMS database): a command and reader that hand EF6 each column as the CLR type it reads.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data.Sqlite;

internal sealed class SqliteTypedCommand(SqliteCommand command, Type[] resultTypes) : DbCommand
{
    public override string CommandText { get => command.CommandText; set => command.CommandText = value; }

    public override int CommandTimeout { get => command.CommandTimeout; set => command.CommandTimeout = value; }

    public override CommandType CommandType { get => command.CommandType; set => command.CommandType = value; }

    public override bool DesignTimeVisible { get => command.DesignTimeVisible; set => command.DesignTimeVisible = value; }

    public override UpdateRowSource UpdatedRowSource { get => command.UpdatedRowSource; set => command.UpdatedRowSource = value; }

    protected override DbConnection DbConnection { get => command.Connection; set => command.Connection = (SqliteConnection)value; }

    protected override DbParameterCollection DbParameterCollection => command.Parameters;

    protected override DbTransaction DbTransaction { get => command.Transaction; set => command.Transaction = (SqliteTransaction)value; }

    public override void Cancel() => command.Cancel();

    public override int ExecuteNonQuery() => command.ExecuteNonQuery();

    public override object ExecuteScalar() => command.ExecuteScalar();

    public override void Prepare() => command.Prepare();

    protected override DbParameter CreateDbParameter() => command.CreateParameter();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqliteTypedReader(command.ExecuteReader(behavior), resultTypes);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            command.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal sealed class SqliteTypedReader(SqliteDataReader reader, Type[] resultTypes) : DbDataReader
{
    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override int Depth => reader.Depth;

    public override int FieldCount => reader.FieldCount;

    public override bool HasRows => reader.HasRows;

    public override bool IsClosed => reader.IsClosed;

    public override int RecordsAffected => reader.RecordsAffected;

    public override bool GetBoolean(int ordinal) => reader.GetBoolean(ordinal);

    public override byte GetByte(int ordinal) => reader.GetByte(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

    public override char GetChar(int ordinal) => reader.GetChar(ordinal);

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

    public override string GetDataTypeName(int ordinal) => reader.GetDataTypeName(ordinal);

    public override DateTime GetDateTime(int ordinal) => reader.GetDateTime(ordinal);

    public override decimal GetDecimal(int ordinal) => reader.GetDecimal(ordinal);

    public override double GetDouble(int ordinal) => reader.GetDouble(ordinal);

    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    /// <summary>
    /// For the columns EF6 expects, this reports the CLR type it expects rather than the type of
    /// SQLite's stored value, which is what Microsoft.Data.Sqlite's own reader reports.
    /// </summary>
    public override Type GetFieldType(int ordinal) => ordinal < resultTypes.Length ? resultTypes[ordinal] : reader.GetFieldType(ordinal);

    public override float GetFloat(int ordinal) => reader.GetFloat(ordinal);

    public override Guid GetGuid(int ordinal) => reader.GetGuid(ordinal);

    public override short GetInt16(int ordinal) => reader.GetInt16(ordinal);

    public override int GetInt32(int ordinal) => reader.GetInt32(ordinal);

    public override long GetInt64(int ordinal) => reader.GetInt64(ordinal);

    public override string GetName(int ordinal) => reader.GetName(ordinal);

    public override int GetOrdinal(string name) => reader.GetOrdinal(name);

    public override string GetString(int ordinal) => reader.GetString(ordinal);

    /// <summary>
    /// Microsoft.Data.Sqlite's GetValue returns a long, double, string or byte array according to
    /// how SQLite stored the value. This converts the value to the column's expected type, parsing
    /// text as an invariant-culture DateTime where a date is expected.
    /// </summary>
    public override object GetValue(int ordinal)
    {
        var value = reader.GetValue(ordinal);
        if (ordinal >= resultTypes.Length || value is DBNull || resultTypes[ordinal].IsInstanceOfType(value))
        {
            return value;
        }

        var type = resultTypes[ordinal];
        return type == typeof(DateTime) && value is string text
            ? DateTime.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    public override int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            values[ordinal] = GetValue(ordinal);
        }

        return count;
    }

    public override bool IsDBNull(int ordinal) => reader.IsDBNull(ordinal);

    public override bool NextResult() => reader.NextResult();

    public override bool Read() => reader.Read();

    public override void Close() => reader.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            reader.Dispose();
        }

        base.Dispose(disposing);
    }
}
