// Stand-in for SQL Server (see Program.cs): FROM sources and joins, SELECT, expressions and predicates.
using System.Data;
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>A table in a FROM clause under its alias.</summary>
public record Source(string Alias, Table Table);

/// <summary>Joined rows: each row holds one table row per source, or null where an outer join found none.</summary>
public record RowSet(List<Source> Sources, List<object[][]> Rows);

/// <summary>What an expression sees: the sources, the current row, the rows of its group, and the enclosing query's scope.</summary>
public class Scope(List<Source> sources, object[][] row, Scope outer = null)
{
    public static readonly Scope Empty = new([], []);
    public List<Source> Sources => sources;
    public object[][] Row => row;
    public Scope Outer => outer;
    public List<object[][]> Group { get; init; }
}

public record QueryResult(List<(string Name, SqlType Type)> Columns, List<object[]> Rows);

public partial class Executor
{
    private static bool IsAggregate(string name) => name.ToUpperInvariant() is "SUM" or "COUNT" or "AVG" or "MIN" or "MAX";

    private class AggregateFinder : TSqlFragmentVisitor
    {
        public bool Found { get; private set; }

        public override void ExplicitVisit(FunctionCall node)
        {
            Found |= IsAggregate(node.FunctionName.Value);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(ScalarSubquery node)
        {
        }
    }

    /// <summary>
    /// A comma-separated FROM list becomes the cross product of its sources, in the order written,
    /// with the sources' aliases side by side.
    /// </summary>
    private RowSet From(IList<TableReference> references, Scope outer) =>
        references.Select(r => From(r, outer)).Aggregate((a, b) => new RowSet([.. a.Sources, .. b.Sources], a.Rows.SelectMany(x => b.Rows.Select(y => (object[][])[.. x, .. y])).ToList()));

    private RowSet From(TableReference reference, Scope outer)
    {
        switch (reference)
        {
            case NamedTableReference named:
                var table = Table(named.SchemaObject);
                return new RowSet([new Source(named.Alias?.Value ?? table.Name, table)], table.Rows.Select(r => new[] { r }).ToList());
            case QueryDerivedTable derived:
                var result = Query(derived.QueryExpression, outer);
                var view = View(derived.Alias.Value, result.Columns.ToArray(), result.Rows);
                return new RowSet([new Source(derived.Alias.Value, view)], view.Rows.Select(r => new[] { r }).ToList());
            case QualifiedJoin join:
                var left = From(join.FirstTableReference, outer);
                var right = From(join.SecondTableReference, outer);
                List<Source> sources = [.. left.Sources, .. right.Sources];
                var rows = new List<object[][]>();
                var matchedRight = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (var l in left.Rows)
                {
                    var matched = false;
                    foreach (var r in right.Rows)
                    {
                        object[][] row = [.. l, .. r];
                        if (Test(join.SearchCondition, new Scope(sources, row, outer)) == true)
                        {
                            rows.Add(row);
                            matched = true;
                            matchedRight.Add(r);
                        }
                    }
                    if (!matched && join.QualifiedJoinType is QualifiedJoinType.LeftOuter or QualifiedJoinType.FullOuter)
                        rows.Add([.. l, .. new object[right.Sources.Count][]]);
                }
                if (join.QualifiedJoinType is QualifiedJoinType.RightOuter or QualifiedJoinType.FullOuter)
                    rows.AddRange(right.Rows.Where(r => !matchedRight.Contains(r)).Select(r => (object[][])[.. new object[left.Sources.Count][], .. r]));
                return new RowSet(sources, rows);
            // Only named tables, derived tables and ON joins are read here; CROSS JOIN and APPLY
            // (UnqualifiedJoin in ScriptDom), table-valued functions and other sources end in this
            // error, where SQL Server would run them.
            default:
                throw new SqlError(40000, $"The stand-in does not read from {reference.GetType().Name}.");
        }
    }

    /// <summary>
    /// Runs a SELECT: FROM, WHERE, grouping and aggregates, the select list, ORDER BY, then TOP. A select list of
    /// variable assignments assigns them row by row and returns null.
    /// </summary>
    private QueryResult Query(QueryExpression expression, Scope outer)
    {
        while (expression is QueryParenthesisExpression parenthesis)
            expression = parenthesis.QueryExpression;
        // UNION, EXCEPT and INTERSECT fail here, whereas SQL Server runs them.
        var query = expression as QuerySpecification ?? throw new SqlError(40000, "The stand-in runs only plain SELECT queries.");
        var set = query.FromClause == null ? new RowSet([], [[]]) : From(query.FromClause.TableReferences, outer);
        var rows = set.Rows.Where(r => query.WhereClause == null || Test(query.WhereClause.SearchCondition, new Scope(set.Sources, r, outer)) == true).ToList();
        var finder = new AggregateFinder();
        query.SelectElements.ToList().ForEach(e => e.Accept(finder));
        var scopes = query.GroupByClause == null && !finder.Found
            ? rows.Select(r => new Scope(set.Sources, r, outer)).ToList()
            : (query.GroupByClause == null ? [rows] : rows.GroupBy(r => string.Join("\u0001", query.GroupByClause.GroupingSpecifications.Cast<ExpressionGroupingSpecification>()
                    .Select(g => Values.Text(Eval(g.Expression, new Scope(set.Sources, r, outer)))?.TrimEnd().ToUpperInvariant()))).Select(g => g.ToList()))
                .Select(g => new Scope(set.Sources, g.FirstOrDefault() ?? new object[set.Sources.Count][], outer) { Group = g }).ToList();

        if (query.SelectElements.All(e => e is SelectSetVariable))
        {
            foreach (var scope in scopes)
                foreach (var assignment in query.SelectElements.Cast<SelectSetVariable>())
                    SetVariable(assignment.Variable.Name, Variable(assignment.Variable).Type, Eval(assignment.Expression, scope));
            return null;
        }

        var columns = new List<(string Name, SqlType Type, Func<Scope, object> Value)>();
        foreach (var element in query.SelectElements)
        {
            if (element is SelectStarExpression star)
            {
                var qualifier = star.Qualifier?.Identifiers[^1].Value;
                for (int s = 0; s < set.Sources.Count; s++)
                    if (qualifier == null || set.Sources[s].Alias.Equals(qualifier, IgnoreCase))
                        for (int c = 0; c < set.Sources[s].Table.Columns.Count; c++)
                        {
                            var (source, column) = (s, c);
                            columns.Add((set.Sources[s].Table.Columns[c].Name, set.Sources[s].Table.Columns[c].Type, scope => scope.Row[source]?[column]));
                        }
            }
            else if (element is SelectScalarExpression scalar)
                columns.Add((scalar.ColumnName?.Value ?? (scalar.Expression is ColumnReferenceExpression named ? Last(named) : ""),
                    StaticType(scalar.Expression, set.Sources), scope => Eval(scalar.Expression, scope)));
            else
                throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
        }

        var output = scopes.Select(s => (Scope: s, Values: columns.Select(c => c.Value(s)).ToArray())).ToList();
        if (query.OrderByClause != null)
        {
            var order = query.OrderByClause.OrderByElements;
            var keys = output.ToDictionary(o => o.Values, o => order.Select(e => OrderValue(e.Expression, o.Scope, o.Values, columns.Select(c => c.Name).ToList())).ToArray(), ReferenceEqualityComparer.Instance);
            output = output.Order(Comparer<(Scope Scope, object[] Values)>.Create((a, b) =>
                order.Select((e, i) => Values.Order(keys[a.Values][i], keys[b.Values][i]) * (e.SortOrder == SortOrder.Descending ? -1 : 1)).FirstOrDefault(c => c != 0))).ToList();
        }
        // TOP takes only its number of rows: a PERCENT or WITH TIES clause is ignored, whereas SQL
        // Server would take that percentage of the rows or keep the rows that tie with the last
        // one.
        if (query.TopRowFilter != null)
            output = output.Take(Convert.ToInt32(Eval(query.TopRowFilter.Expression, Scope.Empty))).ToList();
        var result = output.Select(o => o.Values).ToList();
        return new QueryResult(columns.Select((c, i) => (c.Name, c.Type ?? Values.TypeOf(result.Select(r => r[i]).FirstOrDefault(v => v != null)))).ToList(), result);
    }

    /// <summary>An ORDER BY name is a select-list column first, else it is evaluated over the row.</summary>
    private object OrderValue(ScalarExpression expression, Scope scope, object[] values, List<string> names) =>
        expression is ColumnReferenceExpression { MultiPartIdentifier.Count: 1 } column && names.FindIndex(n => n.Equals(Last(column), IgnoreCase)) is var index and >= 0
            ? values[index]
            : Eval(expression, scope);

    /// <summary>The declared type of an expression where it has one: a column, a variable, a CONVERT, or an aggregate or ISNULL of those.</summary>
    private SqlType StaticType(ScalarExpression expression, List<Source> sources) => expression switch
    {
        ColumnReferenceExpression column when Resolve(sources, column) is var (s, c) && s >= 0 => sources[s].Table.Columns[c].Type,
        ParenthesisExpression p => StaticType(p.Expression, sources),
        FunctionCall f when f.FunctionName.Value.Equals("COUNT", IgnoreCase) => new SqlType(SqlDbType.Int),
        FunctionCall f when f.FunctionName.Value.ToUpperInvariant() is "SUM" or "AVG" or "MIN" or "MAX" or "ISNULL" => StaticType(f.Parameters[0], sources),
        CoalesceExpression c => StaticType(c.Expressions[0], sources),
        ConvertCall c => SqlType.From(c.DataType),
        CastCall c => SqlType.From(c.DataType),
        VariableReference v => Variable(v).Type,
        _ => null,
    };

    private (string Name, string Qualifier) Parts(ColumnReferenceExpression column)
    {
        var identifiers = column.MultiPartIdentifier.Identifiers;
        return (Last(column), identifiers.Count > 1 ? identifiers[^2].Value : null);
    }

    private (int Source, int Column) Resolve(List<Source> sources, ColumnReferenceExpression column)
    {
        var (name, qualifier) = Parts(column);
        var found = (-1, -1);
        for (int s = 0; s < sources.Count; s++)
            if ((qualifier == null || sources[s].Alias.Equals(qualifier, IgnoreCase)) && sources[s].Table.IndexOf(name) is var c and >= 0)
                found = found.Item1 < 0 ? (s, c) : throw new SqlError(209, $"Ambiguous column name '{name}'.");
        return found;
    }

    private (SqlType Type, object Value) Variable(VariableReference variable) =>
        _variables.TryGetValue(variable.Name, out var value) ? value : throw new SqlError(137, $"Must declare the scalar variable \"{variable.Name}\".");

    private object Eval(ScalarExpression expression, Scope scope)
    {
        switch (expression)
        {
            case NullLiteral: return null;
            case StringLiteral s: return s.Value;
            // A whole number beyond the int range becomes a long here; SQL Server types such a
            // constant as numeric, so arithmetic on it can give another type than SQL Server
            // would.
            case IntegerLiteral i: return int.TryParse(i.Value, out var small) ? small : long.Parse(i.Value);
            case NumericLiteral n: return decimal.Parse(n.Value, CultureInfo.InvariantCulture);
            case RealLiteral r: return double.Parse(r.Value, CultureInfo.InvariantCulture);
            case VariableReference v: return Variable(v).Value;
            case GlobalVariableExpression g:
                return g.Name.ToUpperInvariant() switch
                {
                    "@@SPID" => (short)session.Spid,
                    "@@TRANCOUNT" => 0,
                    _ => throw new SqlError(40000, $"The stand-in does not know {g.Name}."),
                };
            case ColumnReferenceExpression column:
                for (var s = scope; s != null; s = s.Outer)
                    if (Resolve(s.Sources, column) is var (source, index) && source >= 0)
                        return s.Row[source]?[index];
                throw new SqlError(207, $"Invalid column name '{Parts(column).Name}'.");
            case ParenthesisExpression p: return Eval(p.Expression, scope);
            case UnaryExpression u:
                return u.UnaryExpressionType == UnaryExpressionType.Negative ? Values.Arithmetic("Subtract", 0, Eval(u.Expression, scope)) : Eval(u.Expression, scope);
            case BinaryExpression b: return Values.Arithmetic(b.BinaryExpressionType.ToString(), Eval(b.FirstExpression, scope), Eval(b.SecondExpression, scope));
            case CoalesceExpression c: return c.Expressions.Select(e => Eval(e, scope)).FirstOrDefault(v => v != null);
            case ConvertCall c: return Values.Coerce(Eval(c.Parameter, scope), SqlType.From(c.DataType));
            case CastCall c: return Values.Coerce(Eval(c.Parameter, scope), SqlType.From(c.DataType));
            // A subquery that returns more than one row gives the value in its first row here; SQL
            // Server fails with error 512 instead.
            case ScalarSubquery q: return Query(q.QueryExpression, scope).Rows.FirstOrDefault()?[0];
            case FunctionCall f when IsAggregate(f.FunctionName.Value): return Aggregate(f, scope);
            case FunctionCall f:
                var name = f.FunctionName.Value.ToUpperInvariant();
                var arguments = f.Parameters.Select(p => Eval(p, scope)).ToList();
                return name switch
                {
                    "ISNULL" => arguments[0] ?? arguments[1],
                    "OBJECT_ID" => FindTable(_parser.ParseSchemaObjectName(new StringReader(Values.Text(arguments[0])), out _))?.Id,
                    "COL_NAME" => session.Database.Tables.Values.FirstOrDefault(t => t.Id == Convert.ToInt32(arguments[0]))?.Columns.ElementAtOrDefault(Convert.ToInt32(arguments[1]) - 1)?.Name,
                    "DB_ID" => arguments.Count == 0 ? session.Database.Id : Server.Databases.GetValueOrDefault(Values.Text(arguments[0]) ?? "")?.Id,
                    _ => throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name."),
                };
            default:
                throw new SqlError(40000, $"The stand-in does not evaluate {expression.GetType().Name}.");
        }
    }

    private object Aggregate(FunctionCall function, Scope scope)
    {
        var group = scope.Group ?? throw new SqlError(147, "An aggregate may not appear in the WHERE clause.");
        if (function.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard })
            return group.Count;
        var values = group.Select(r => Eval(function.Parameters[0], new Scope(scope.Sources, r, scope.Outer))).Where(v => v != null).ToList();
        if (function.UniqueRowFilter == UniqueRowFilter.Distinct)
            values = values.DistinctBy(v => Values.Text(v).ToUpperInvariant()).ToList();
        if (values.Count == 0)
            return function.FunctionName.Value.Equals("COUNT", IgnoreCase) ? 0 : null;
        return function.FunctionName.Value.ToUpperInvariant() switch
        {
            "COUNT" => values.Count,
            "SUM" => values.Aggregate((a, b) => Values.Arithmetic("Add", a, b)),
            "AVG" => Values.Arithmetic("Divide", values.Aggregate((a, b) => Values.Arithmetic("Add", a, b)), values.Count),
            "MIN" => values.Aggregate((a, b) => Values.Compare(a, b) <= 0 ? a : b),
            _ => values.Aggregate((a, b) => Values.Compare(a, b) >= 0 ? a : b),
        };
    }

    /// <summary>A predicate with SQL's three values: true, false, or null for unknown.</summary>
    private bool? Test(BooleanExpression expression, Scope scope)
    {
        switch (expression)
        {
            case BooleanComparisonExpression c:
                object a = Eval(c.FirstExpression, scope), b = Eval(c.SecondExpression, scope);
                if (a == null || b == null)
                    return null;
                var r = Values.Compare(a, b);
                return c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => r == 0,
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => r != 0,
                    BooleanComparisonType.GreaterThan => r > 0,
                    BooleanComparisonType.LessThan => r < 0,
                    BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => r >= 0,
                    _ => r <= 0,
                };
            case BooleanBinaryExpression binary:
                bool? left = Test(binary.FirstExpression, scope), right = Test(binary.SecondExpression, scope);
                return binary.BinaryExpressionType == BooleanBinaryExpressionType.And
                    ? left == false || right == false ? false : left == true && right == true ? true : null
                    : left == true || right == true ? true : left == false && right == false ? false : null;
            case BooleanNotExpression not: return !Test(not.Expression, scope);
            case BooleanParenthesisExpression p: return Test(p.Expression, scope);
            case BooleanIsNullExpression isNull: return Eval(isNull.Expression, scope) == null != isNull.IsNot;
            case ExistsPredicate exists: return Query(exists.Subquery.QueryExpression, scope)?.Rows.Count > 0;
            case InPredicate @in:
                var value = Eval(@in.Expression, scope);
                var candidates = @in.Subquery != null ? Query(@in.Subquery.QueryExpression, scope).Rows.Select(r => r[0]) : @in.Values.Select(v => Eval(v, scope));
                bool? found = value == null ? null : false;
                foreach (var candidate in value == null ? [] : candidates)
                    if (candidate == null)
                        found = null;
                    else if (Values.Compare(value, candidate) == 0)
                    {
                        found = true;
                        break;
                    }
                return @in.NotDefined ? !found : found;
            default:
                throw new SqlError(40000, $"The stand-in does not evaluate {expression.GetType().Name}.");
        }
    }
}
