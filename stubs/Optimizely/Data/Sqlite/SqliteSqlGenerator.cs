// Stand-in for SQL Server (the CMS database): writes EF6 query, insert, update and delete command trees as SQLite SQL.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data.Sqlite;

internal sealed class SqliteSqlGenerator(bool literals)
{
    private string target;

    internal List<SqliteParameter> Parameters { get; } = new();

    internal Type[] ResultTypes { get; private set; } = Type.EmptyTypes;

    internal string Generate(DbCommandTree tree)
    {
        switch (tree)
        {
            case DbQueryCommandTree query:
                ResultTypes = ClrTypes(ElementType(query.Query.ResultType));
                Parameters.AddRange(query.Parameters.Select(parameter => new SqliteParameter(parameter.Key, null)));
                return Select(query.Query);
            case DbInsertCommandTree insert:
                target = insert.Target.VariableName;
                var columns = string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(clause => Scalar(clause.Property)));
                var values = string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(clause => Scalar(clause.Value)));
                return $"INSERT INTO {Table(insert.Target)}" + (columns.Length == 0 ? " DEFAULT VALUES" : $" ({columns}) VALUES ({values})") + Returning(insert.Returning);
            case DbUpdateCommandTree update:
                target = update.Target.VariableName;
                var assignments = string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(clause => $"{Scalar(clause.Property)} = {Scalar(clause.Value)}"));
                return $"UPDATE {Table(update.Target)} SET {assignments} WHERE {Scalar(update.Predicate)}" + Returning(update.Returning);
            case DbDeleteCommandTree delete:
                target = delete.Target.VariableName;
                return $"DELETE FROM {Table(delete.Target)} WHERE {Scalar(delete.Predicate)}";
            default:
                throw new NotSupportedException($"The SQLite stand-in does not write {tree.CommandTreeKind} command trees.");
        }
    }

    private string Returning(DbExpression returning)
    {
        if (returning is null)
        {
            return string.Empty;
        }

        ResultTypes = ClrTypes((StructuralType)returning.ResultType.EdmType);
        return " RETURNING " + Projection(returning);
    }

    /// <summary>
    /// Only scans, filters, projections, sorts, single limits and group-bys are written. Predicates
    /// may use only property references, parameters, constants, null, casts, comparisons, AND, OR,
    /// NOT and IS NULL. Joins, skips, function calls and any other expression throw
    /// NotSupportedException, whereas EF6's SQL Server provider writes them.
    /// </summary>
    private string Select(DbExpression expression) => expression switch
    {
        DbScanExpression scan => $"SELECT {Columns(expression, null)} FROM {Table(scan.Target)}",
        DbFilterExpression filter => $"SELECT {Columns(expression, filter.Input.VariableName)} FROM {From(filter.Input.Expression, filter.Input.VariableName)} WHERE {Scalar(filter.Predicate)}",
        DbProjectExpression project => $"SELECT {Projection(project.Projection)} FROM {From(project.Input.Expression, project.Input.VariableName)}",
        DbSortExpression sort => $"SELECT {Columns(expression, sort.Input.VariableName)} FROM {From(sort.Input.Expression, sort.Input.VariableName)} ORDER BY "
                                 + string.Join(", ", sort.SortOrder.Select(clause => Scalar(clause.Expression) + (clause.Ascending ? " ASC" : " DESC"))),
        DbLimitExpression { Argument: not DbLimitExpression } limit => $"{Select(limit.Argument)} LIMIT {Scalar(limit.Limit)}",
        DbGroupByExpression group => GroupBy(group),
        _ => throw new NotSupportedException($"The SQLite stand-in does not write {expression.ExpressionKind} queries.")
    };

    private string GroupBy(DbGroupByExpression group)
    {
        var names = ElementType(group.ResultType).Members.Select(member => member.Name).ToList();
        var items = group.Keys.Select(Scalar).Concat(group.Aggregates.Select(Aggregate)).Select((item, index) => $"{item} AS {Quote(names[index])}");
        var sql = $"SELECT {string.Join(", ", items)} FROM {From(group.Input.Expression, group.Input.VariableName)}";
        return group.Keys.Count == 0 ? sql : sql + " GROUP BY " + string.Join(", ", group.Keys.Select(Scalar));
    }

    private string Aggregate(DbAggregate aggregate)
    {
        if (aggregate is not DbFunctionAggregate function)
        {
            throw new NotSupportedException("The SQLite stand-in writes function aggregates only.");
        }

        var name = function.Function.Name is "Count" or "BigCount" ? "COUNT" : function.Function.Name.ToUpperInvariant();
        return $"{name}({(function.Distinct ? "DISTINCT " : string.Empty)}{string.Join(", ", function.Arguments.Select(Scalar))})";
    }

    private string From(DbExpression input, string variableName) =>
        (input is DbScanExpression scan ? Table(scan.Target) : $"({Select(input)})") + " AS " + Quote(variableName);

    private static string Table(DbExpressionBinding binding) => Table(((DbScanExpression)binding.Expression).Target);

    // The table without SQL Server's schema ("dbo"), which SQLite would read as a database name.
    private static string Table(EntitySetBase set) => Quote(set.Table ?? set.Name);

    private static string Columns(DbExpression expression, string variableName) =>
        string.Join(", ", ElementType(expression.ResultType).Members.Select(member =>
            (variableName is null ? string.Empty : Quote(variableName) + ".") + Quote(member.Name) + " AS " + Quote(member.Name)));

    private string Projection(DbExpression projection)
    {
        if (projection is not DbNewInstanceExpression row)
        {
            return Scalar(projection);
        }

        var members = ((StructuralType)row.ResultType.EdmType).Members;
        return string.Join(", ", row.Arguments.Select((argument, index) => $"{Scalar(argument)} AS {Quote(members[index].Name)}"));
    }

    private string Scalar(DbExpression expression) => expression switch
    {
        DbPropertyExpression { Instance: DbVariableReferenceExpression variable } property => variable.VariableName == target
            ? Quote(property.Property.Name)
            : Quote(variable.VariableName) + "." + Quote(property.Property.Name),
        DbParameterReferenceExpression parameter => "@" + parameter.ParameterName,
        DbConstantExpression constant => Constant(constant.Value),
        DbNullExpression => "NULL",
        DbCastExpression cast => Scalar(cast.Argument),
        DbComparisonExpression comparison => $"({Scalar(comparison.Left)} {Comparison(comparison.ExpressionKind)} {Scalar(comparison.Right)})",
        DbAndExpression and => $"({Scalar(and.Left)} AND {Scalar(and.Right)})",
        DbOrExpression or => $"({Scalar(or.Left)} OR {Scalar(or.Right)})",
        DbNotExpression not => $"(NOT {Scalar(not.Argument)})",
        DbIsNullExpression isNull => $"({Scalar(isNull.Argument)} IS NULL)",
        _ => throw new NotSupportedException($"The SQLite stand-in does not write {expression.ExpressionKind} expressions.")
    };

    private static string Comparison(DbExpressionKind kind) => kind switch
    {
        DbExpressionKind.Equals => "=",
        DbExpressionKind.NotEquals => "<>",
        DbExpressionKind.LessThan => "<",
        DbExpressionKind.LessThanOrEquals => "<=",
        DbExpressionKind.GreaterThan => ">",
        _ => ">="
    };

    /// <summary>
    /// Outside migrations, bool and integer constants are inlined and every other constant becomes
    /// a numbered parameter (p0, p1, and so on). With literals set, strings, bytes and dates are
    /// written inline as quoted SQLite text or blobs.
    /// </summary>
    private string Constant(object value)
    {
        switch (value)
        {
            case bool flag:
                return flag ? "1" : "0";
            case byte or short or int or long:
                return Convert.ToString(value, CultureInfo.InvariantCulture)!;
            case string text when literals:
                return "'" + text.Replace("'", "''") + "'";
            case byte[] bytes when literals:
                return "X'" + Convert.ToHexString(bytes) + "'";
            case DateTime date when literals:
                return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
            default:
                if (literals)
                {
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture)!.Replace("'", "''") + "'";
                }

                var name = "p" + Parameters.Count;
                Parameters.Add(new SqliteParameter(name, value));
                return "@" + name;
        }
    }

    internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static StructuralType ElementType(TypeUsage collection) => (StructuralType)((CollectionType)collection.EdmType).TypeUsage.EdmType;

    private static Type[] ClrTypes(StructuralType row) =>
        row.Members.Select(member => member.TypeUsage.EdmType is PrimitiveType primitive ? primitive.ClrEquivalentType : typeof(object)).ToArray();
}
