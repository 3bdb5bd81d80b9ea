/*
 * Walks a LINQ expression tree over one mapped table and builds a SqlQueryDescription from it: the
 * table name, the selected columns with their aliases, a tree of filter conditions, an order list
 * and a top count. VisitMethodCall sends each Queryable or Enumerable operator to a Bind method
 * that visits its source first, so a chain is handled from the innermost operator outward. Only
 * filters and ordering keys then have their lambdas visited. The nodes of those lambdas reach the
 * VisitBinary, VisitUnary, VisitMember, VisitConstant and VisitNew overrides. These write into a
 * shared current condition node or into the order list, chosen by the name of the operator being
 * visited. Columns are named through the class map, and other values are turned into SQL literal
 * text.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using System;
using System.Globalization;
using Alsano.SqlUtils.Helpers;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlTable;
namespace Alsano.SqlUtils.SqlLinqQuery;

/// <summary>
/// One instance serves one table. Its fields hold the state of the translation in progress and are
/// overwritten at each Translate, so two expressions translated at once on the same instance would
/// mix their state.
/// </summary>
public class SqlQueryTranslator<T> : ExpressionVisitor,ISqlQueryTranslator
{
    /// <summary>
    /// The result under construction. A new one is made at the start of each Translate or
    /// TranslateDelete and is returned at the end.
    /// </summary>
    private SqlQueryDescription _sqlQueryDescription;
    /// <summary>
    /// Gives the table name used for FROM and the class map that turns property names into column
    /// names.
    /// </summary>
    private readonly BaseSqlTable<T> _sqlTable;
    /// <summary>
    /// The node that binary and unary visits set an operator on and that column and literal visits
    /// append values to. Not, And and Or move it down into new child nodes, and it is not moved
    /// back after their visit ends.
    /// </summary>
    private SqlWhereConditionDescription _currentWhereConditionDescription;
    /// <summary>
    /// Name of the Queryable/Enumerable method being visited; literal values and columns are
    /// recorded in the filter only while this is "Where", and in the order list while it is an
    /// OrderBy or ThenBy operator. An inner operator's visit restores it when it ends.
    /// </summary>
    private string _currentQueryableMethod;
    
    /// <summary>
    /// Static members of a generic class exist once per T, so turning the flag on for one entity
    /// type leaves the translators of other types silent.
    /// </summary>
    public static bool DebugWrite { get; set; } = false;

    /// <summary>
    /// Names of the method calls being visited, with the innermost on top. It is read only to print
    /// the nesting in debug output.
    /// </summary>
    private Stack<string> _methodCallStack = new Stack<string>();


    public SqlQueryTranslator(BaseSqlTable<T> sqlTable)
    {
        _sqlTable = sqlTable;
    }
    /// <summary>
    /// Builds only the table name and a filter, with no select columns. The condition node and the
    /// name "Where" are set before the visit, so a predicate lambda given directly, with no Where
    /// call around it, writes its operators and values straight into the filter.
    /// </summary>
    public SqlQueryDescription TranslateDelete(Expression expression)
    {
        _sqlQueryDescription = new SqlQueryDescription();
        _sqlQueryDescription.FromTableName = _sqlTable.SqlTableDescription.Name;
        _currentWhereConditionDescription = new SqlWhereConditionDescription();
        _sqlQueryDescription.WhereCondition = _currentWhereConditionDescription;
        _currentQueryableMethod = "Where";
        Visit(expression);
        return _sqlQueryDescription;
    }
    /// <summary>
    /// Fills the select list from the class map before the visit, so it holds every listed property
    /// whatever Select the query has. The visit then adds the filter, order and top.
    /// </summary>
    public SqlQueryDescription Translate(Expression expression)
    {
        _sqlQueryDescription = new SqlQueryDescription();
        _sqlQueryDescription.FromTableName = _sqlTable.SqlTableDescription.Name;
        var properties = _sqlTable.ClassMap.GetPropertiesNames(false);
        _sqlQueryDescription.SelectColumns = new List<SqlSelectColumnDescription>();
        
        foreach (var propertyName in properties)
        {
            // A field map with no Name means the column keeps the property's name. The alias is
            // set only when the two differ: UserName mapped to user_name gives Column user_name
            // and Alias UserName, while Id mapped to Id gives no alias.
            var column = _sqlTable.ClassMap.GetFieldMap(propertyName).Name??propertyName;
            _sqlQueryDescription.SelectColumns.Add(new SqlSelectColumnDescription()
            {
                Column = column,
                Alias = propertyName==column?null:propertyName,
            });
        }
        
        Visit(expression);
        return _sqlQueryDescription;
    }

    /// <summary>
    /// Queryable operators receive their lambdas wrapped in Quote nodes, possibly more than once,
    /// so these are stripped. A lambda held in a constant is taken out of it, and anything that is
    /// not a lambda gives null.
    /// </summary>
    private static LambdaExpression GetLambda(Expression e)
    {
        while (e.NodeType == ExpressionType.Quote)
        {
            e = ((UnaryExpression)e).Operand;
        }

        if (e.NodeType == ExpressionType.Constant)
        {
            return ((ConstantExpression)e).Value as LambdaExpression;
        }

        return e as LambdaExpression;
    }

    /// <summary>
    /// Each call is pushed and the operator name saved. The finally block pops the call and
    /// restores the name on every exit, including returns from the switch and exceptions, so a
    /// nested operator never leaves its name behind for the outer lambda.
    /// </summary>
    protected override Expression VisitMethodCall(MethodCallExpression methodCallExpression)
    {
        _methodCallStack.Push(methodCallExpression.Method.Name);
        var outerQueryableMethod = _currentQueryableMethod;
        try
        {
            if (methodCallExpression.Method.DeclaringType == typeof(Queryable) ||
                methodCallExpression.Method.DeclaringType == typeof(Enumerable))
            {
                // Set before the source is visited; the inner operators' visits put it back when
                // they end, so this call's own lambda is visited under this name.
                _currentQueryableMethod = methodCallExpression.Method.Name;

                DebugWriteLine("VisitMethodCall:" + methodCallExpression.Method.Name);
                // Overloads are told apart by their argument count. A count with no matching
                // branch breaks out to base.VisitMethodCall below. The expression each Bind
                // returns is not used by Translate, which reads only the description.
                switch (methodCallExpression.Method.Name)
                {
                    case "Where":
                        return BindWhere(methodCallExpression.Type, methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]));
                    case "Select":
                        return BindSelect(methodCallExpression.Type, methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]));
                    case "SelectMany":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindSelectMany(methodCallExpression.Type, methodCallExpression.Arguments[0],
                                GetLambda(methodCallExpression.Arguments[1]), null);
                        }
                        else if (methodCallExpression.Arguments.Count == 3)
                        {
                            return BindSelectMany(methodCallExpression.Type, methodCallExpression.Arguments[0],
                                GetLambda(methodCallExpression.Arguments[1]),
                                GetLambda(methodCallExpression.Arguments[2]));
                        }
                        break;
                    case "Join":
                        return BindJoin(methodCallExpression.Type, methodCallExpression.Arguments[0],
                            methodCallExpression.Arguments[1], GetLambda(methodCallExpression.Arguments[2]),
                            GetLambda(methodCallExpression.Arguments[3]), GetLambda(methodCallExpression.Arguments[4]));
                    case "GroupJoin":
                        if (methodCallExpression.Arguments.Count == 5)
                        {
                            return BindGroupJoin(methodCallExpression.Method,
                                methodCallExpression.Arguments[0], methodCallExpression.Arguments[1],
                                GetLambda(methodCallExpression.Arguments[2]),
                                GetLambda(methodCallExpression.Arguments[3]),
                                GetLambda(methodCallExpression.Arguments[4]));
                        }
                        break;
                    case "OrderBy":
                        return BindOrderBy(methodCallExpression.Type, methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]), isAscending: true);
                    case "OrderByDescending":
                        return BindOrderBy(methodCallExpression.Type, methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]), false);
                    case "ThenBy":
                        return BindThenBy(methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]), isAscending: true);
                    case "ThenByDescending":
                        return BindThenBy(methodCallExpression.Arguments[0],
                            GetLambda(methodCallExpression.Arguments[1]), isAscending: false);
                    case "GroupBy":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindGroupBy(methodCallExpression.Arguments[0],
                                GetLambda(methodCallExpression.Arguments[1]), null, null);
                        }
                        else if (methodCallExpression.Arguments.Count == 3)
                        {
                            var second = GetLambda(methodCallExpression.Arguments[1]);
                            var third = GetLambda(methodCallExpression.Arguments[2]);

                            // With three arguments, the third lambda is an element selector when
                            // it takes one parameter and a result selector when it takes two (the
                            // key and the group), so its parameter count picks the slot it is
                            // passed in.
                            if (third.Parameters.Count == 1)
                            {
                                return BindGroupBy(methodCallExpression.Arguments[0], second, third, null);
                            }
                            else if (third.Parameters.Count == 2)
                            {
                                return BindGroupBy(methodCallExpression.Arguments[0], second, null, third);
                            }
                        }
                        else if (methodCallExpression.Arguments.Count == 4)
                        {
                            return BindGroupBy(methodCallExpression.Arguments[0],
                                GetLambda(methodCallExpression.Arguments[1]),
                                GetLambda(methodCallExpression.Arguments[2]),
                                GetLambda(methodCallExpression.Arguments[3]));
                        }
                        break;
                    case "Distinct":
                        if (methodCallExpression.Arguments.Count == 1)
                        {
                            return BindDistinct(methodCallExpression.Arguments[0]);
                        }
                        break;
                    case "Skip":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindSkip(methodCallExpression.Arguments[0], methodCallExpression.Arguments[1]);
                        }
                        break;
                    case "Take":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindTake(methodCallExpression.Arguments[0], methodCallExpression.Arguments[1]);
                        }
                        break;
                    case "First":
                    case "Single":
                    case "Last":
                    case "FirstOrDefault":
                    case "SingleOrDefault":
                    case "LastOrDefault":
                        if (methodCallExpression.Arguments.Count == 1)
                        {
                            return BindFirstLast(methodCallExpression.Arguments[0], null, methodCallExpression.Method.Name,
                                false);
                        }
                        else if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindFirstLast(methodCallExpression.Arguments[0],
                                GetLambda(methodCallExpression.Arguments[1]), methodCallExpression.Method.Name,
                                false);
                        }

                        break;
                    case "Any":
                        if (methodCallExpression.Arguments.Count == 1)
                        {
                            return BindAnyAll(methodCallExpression.Arguments[0], methodCallExpression.Method, null,
                                false);
                        }
                        else if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindAnyAll(methodCallExpression.Arguments[0], methodCallExpression.Method,
                                GetLambda(methodCallExpression.Arguments[1]), false);
                        }

                        break;
                    case "All":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindAnyAll(methodCallExpression.Arguments[0], methodCallExpression.Method,
                                GetLambda(methodCallExpression.Arguments[1]), false);
                        }

                        break;
                    case "Contains":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindContains(methodCallExpression.Arguments[0],
                                methodCallExpression.Arguments[1],
                                false);
                        }

                        break;
                    case "Cast":
                        if (methodCallExpression.Arguments.Count == 1)
                        {
                            return BindCast(methodCallExpression.Arguments[0],
                                methodCallExpression.Method.GetGenericArguments()[0]);
                        }

                        break;
                    case "Reverse":
                        return BindReverse(methodCallExpression.Arguments[0]);
                    case "Except":
                    case "Intersect":
                        if (methodCallExpression.Arguments.Count == 2)
                        {
                            return BindIntersect(methodCallExpression.Arguments[0], methodCallExpression.Arguments[1],
                                methodCallExpression.Method.Name == "Except");
                        }

                        break;
                    default:
                        // ElementAt
                        // ElementAtOrDefault
                        // Zip
                        // Union
                        // Aggregate
                        // Count
                        // OfType
                        // ToArray
                        // ToList
                        // ToDictionary
                        // ToLookup
                        break;
                }

                // Operators without a case, and overloads whose argument count matched no branch,
                // are walked by the base visitor under their own name, so the columns and literals
                // inside them are not recorded. A quoted lambda among their arguments reaches
                // VisitUnary, which throws on Quote nodes.
                return base.VisitMethodCall(methodCallExpression);
            }
            else if (methodCallExpression.Object?.NodeType != ExpressionType.Parameter &&
                     _currentQueryableMethod == "Where")
            {
                // Inside a filter, a call whose target is not the lambda parameter itself, such as
                // a static call or a method on a captured variable, is handed whole to
                // ExpressionUtilities.GetValue. The value it returns is stored as a literal, and
                // the call's arguments are not visited.
                var value = ExpressionUtilities.GetValue(methodCallExpression);
                EvaluateWhereConditionValue(value);
            }

            // Outside a filter, such calls are returned unvisited, so nothing in them is recorded.
            return methodCallExpression;
        }
        finally
        {
            _methodCallStack.Pop();
            _currentQueryableMethod = outerQueryableMethod;
        }
    }

    /// <summary>
    /// Linq Queryable.Where
    /// </summary>
    /// <param name="resultType">The type of the query operation result.</param>
    /// <param name="source">An expression that contains a collection to filter.</param>
    /// <param name="predicate">A delegate representing a condition to test each element against.</param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    private Expression BindWhere(Type resultType, Expression source, LambdaExpression predicate)
    {
        // The source is visited first so inner operators are recorded before this filter; a filter
        // already there is combined with this one by AND.
        Visit(source);
        DebugWriteLine(
            $"BindWhere(): \r\n" +
            $"    resultType:{resultType}  \r\n" +
            $"    source:{source}  \r\n" +
            $"    predicate:{predicate} \r\n");
        // Example: Where(a).Where(b) first records a alone. The outer Where then wraps both as
        // And[a, b] and points the current node at b's slot before its predicate is visited.
        _currentWhereConditionDescription = new SqlWhereConditionDescription();
        _sqlQueryDescription.WhereCondition = _sqlQueryDescription.WhereCondition == null ? _currentWhereConditionDescription
            : new SqlWhereConditionDescription() { Operator = SqlWhereConditionOperator.And, Conditions = new List<SqlWhereConditionDescription>() { _sqlQueryDescription.WhereCondition, _currentWhereConditionDescription } };
        // Visiting the lambda reaches its body; its parameters record nothing.
        Visit(predicate);
        return source;
    }

    /// <summary>
    /// Linq Queryable.Select
    /// </summary>
    /// <param name="resultType">The type of the query operation result.</param>
    /// <param name="source">An expression that contains a collection to filter.</param> 
    /// <param name="selector">A delegate representing a condition to test each element against.</param>
    /// <returns></returns>
    private Expression BindSelect(Type resultType, Expression source, LambdaExpression selector)
    {
        // Only the source is translated. The selector appears in debug output alone, so the select
        // list stays the one Translate built.
        Visit(source);

        DebugWriteLine(
            $"BindSelect(): \r\n" +
            $"    resultType:{resultType}  \r\n" +
            $"    source:{source}  \r\n" +
            $"    selector:{selector} \r\n");

        return source;
    }

    /// <summary>
    /// Linq Queryable.SelectMany
    /// </summary>
    /// <param name="resultType">The type of the query operation result.</param>
    /// <param name="source">An expression that contains a collection to filter.</param> 
    /// <param name="collectionSelector">A delegate representing a condition to test each element against.</param>
    /// <param name="resultSelector"></param>
    /// <returns>An expression that represents a "SelectMany" query operation.</returns>
    /// <exception cref="NotSupportedException"></exception>
    private Expression BindSelectMany(Type resultType, Expression source, LambdaExpression collectionSelector,
        LambdaExpression resultSelector)
    {
        // As with Select, only the source is translated, and both selectors are only printed.
        Visit(source);

        DebugWriteLine(
            $"BindSelectMany(): \r\n" +
            $"    resultType:{resultType}  \r\n" +
            $"    source:{source}  \r\n" +
            $"    collectionSelector:{collectionSelector}  \r\n" +
            $"    resultSelector:{resultSelector} \r\n");

        return source;
    }

    /// <summary>
    /// Linq Queryable.Join
    /// </summary>
    /// <param name="resultType">The type of the query operation result.</param>
    /// <param name="outerSource">An expression that contains the query that is required to correlate with the second query.</param> 
    /// <param name="innerSource">An expression that contains the query that is required to correlate with the first query.</param> 
    /// <param name="outerKey">An expression that describes a function to test each element of the first query for a condition.</param> 
    /// <param name="innerKey">An expression that describes a function to test each element of the second query for a condition.</param> 
    /// <param name="resultSelector">An expression that describes a function to create a result element from two matching elements.</param> 
    /// <returns>An expression that represents a "Join" query operation</returns>
    /// <exception cref="NotSupportedException"></exception>
    private Expression BindJoin(Type resultType, Expression outerSource, Expression innerSource,
        LambdaExpression outerKey, LambdaExpression innerKey, LambdaExpression resultSelector)
    {
        // Both sources are visited, so a filter inside either of them goes into the one
        // description. The key and result lambdas are only printed.
        Visit(outerSource);
        Visit(innerSource);

        DebugWriteLine(
            $"BindJoin(): \r\n" +
            $"    resultType:{resultType}  \r\n" +
            $"    outerSource:{outerSource}  \r\n" +
            $"    innerSource:{innerSource}  \r\n" +
            $"    outerKey:{outerKey}  \r\n" +
            $"    innerKey:{innerKey}  \r\n" +
            $"    resultSelector:{resultSelector} \r\n");

        return outerSource;
    }

    private Expression BindGroupJoin(MethodInfo groupJoinMethod, Expression outerSource, Expression innerSource,
        LambdaExpression outerKey, LambdaExpression innerKey, LambdaExpression resultSelector)
    {
        // Unlike BindJoin, only the outer source is visited. The inner source and the lambdas are
        // only printed.
        Visit(outerSource);

        DebugWriteLine(
            $"BindGroupJoin(): \r\n" +
            $"    groupJoinMethod:{groupJoinMethod}  \r\n" +
            $"    outerSource:{outerSource}  \r\n" +
            $"    innerSource:{innerSource}  \r\n" +
            $"    outerKey:{outerKey}  \r\n" +
            $"    innerKey:{innerKey}  \r\n" +
            $"    resultSelector:{resultSelector} \r\n");

        return outerSource;
    }

    /// <summary>
    /// Example: OrderBy(a).ThenBy(b).OrderByDescending(c) leaves only c, descending. The outer
    /// OrderBy runs after its source has added a and b, and then it replaces the list.
    /// </summary>
    private Expression BindOrderBy(Type resultType, Expression source, LambdaExpression orderSelector, bool isAscending)
    {
        Visit(source);
        
        DebugWriteLine(
            $"BindOrderBy(): \r\n" +
            $"    resultType:{resultType}  \r\n" +
            $"    source:{source}  \r\n" +
            $"    orderSelector:{orderSelector}  \r\n" +
            $"    isAscending:{isAscending} \r\n");
        // The list is replaced, and the visit of the key adds its column with this direction.
        _sqlQueryDescription.OrderBy = new List<SqlOrderByDescription>();
        Visit(orderSelector);

        return source;
    }

    /// <summary>
    /// Appends to the existing list, which must already exist; the OrderBy visited in the source
    /// creates it.
    /// </summary>
    private Expression BindThenBy(Expression source, LambdaExpression orderSelector, bool isAscending)
    {
        Visit(source);
        
        DebugWriteLine(
            $"BindThenBy(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    orderSelector:{orderSelector}  \r\n" +
            $"    isAscending:{isAscending} \r\n");
        // Each parameter member in the key adds one entry. IsDescending comes from the operator
        // name, so ThenByDescending gives true.
        Visit(orderSelector);

        return source;
    }

    private Expression BindGroupBy(Expression source, LambdaExpression keySelector, LambdaExpression elementSelector,
        LambdaExpression resultSelector)
    {
        // The key, element and result lambdas are only printed, so grouping adds nothing to the
        // description.
        Visit(source);

        DebugWriteLine(
            $"BindGroupBy(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    keySelector:{keySelector}  \r\n" +
            $"    elementSelector:{elementSelector} \r\n" +
            $"    resultSelector:{resultSelector} \r\n");

        return source;
    }

    private Expression BindDistinct(Expression source)
    {
        Visit(source);

        DebugWriteLine(
            $"BindDistinct(): \r\n" +
            $"    source:{source}  \r\n");

        return source;
    }

    /// <summary>
    /// The skip count is printed only and is not stored in the description.
    /// </summary>
    private Expression BindSkip(Expression source, Expression skip)
    {
        Visit(source);
        
        DebugWriteLine(
            $"BindSkip(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    skip:{skip}  \r\n");

        return source;
    }

    private Expression BindTake(Expression source, Expression take)
    {
        Visit(source);

        DebugWriteLine(
            $"BindTake(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    take:{take}  \r\n");

        // The count is evaluated and parsed. A value that does not parse, or is zero or less,
        // leaves Top as it was. Chained Takes are visited from the innermost outward, so
        // Take(10).Take(5) sets Top to 10 and then to 5.
        int.TryParse(ExpressionUtilities.GetValue(take)?.ToString()??"", out var top);
        if (top > 0)
        {
            _sqlQueryDescription.Top = top;
        }

        return source;
    }

    /// <summary>
    /// kind is only printed, so First, Single, Last and their OrDefault forms all give the same
    /// description.
    /// </summary>
    private Expression BindFirstLast(Expression source, LambdaExpression predicate, string kind, bool isRoot)
    {
        // A predicate filters like a Where, combined with any Where before it.
        if (predicate != null)
        {
            // The name is switched to Where so that the predicate's columns and literals are
            // recorded. VisitMethodCall restores the operator's name afterwards.
            _currentQueryableMethod = "Where";
            return BindWhere(source.Type, source, predicate);
        }

        Visit(source);

        DebugWriteLine(
            $"BindFirstLast(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    take:{kind}  \r\n" +
            $"    isRoot:{isRoot}  \r\n");

        return source;
    }

    /// <summary>
    /// The predicate is printed only and adds nothing to the filter.
    /// </summary>
    private Expression BindAnyAll(Expression source, MethodInfo method, LambdaExpression predicate, bool isRoot)
    {
        Visit(source);

        DebugWriteLine(
            $"BindAnyAll(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    method:{method}  \r\n" +
            $"    predicate:{predicate}  \r\n" +
            $"    isRoot:{isRoot}  \r\n");

        return source;
    }

    /// <summary>
    /// The match value is printed only; only the source is translated.
    /// </summary>
    private Expression BindContains(Expression source, Expression match, bool isRoot)
    {
        Visit(source);

        DebugWriteLine(
            $"BindContains(): \r\n" +
            $"    source:{source}  \r\n" +
            $"    match:{match}  \r\n" +
            $"    isRoot:{isRoot}  \r\n");

        return source;
    }

    private Expression BindCast(Expression source, Type targetElementType)
    {
        Visit(source);

        DebugWriteLine(
            $"BindCast(): \r\n" +
            $"    source:{source}  \r\n" +
            $"   targetElementType:{targetElementType}  \r\n");

        return source;
    }

    private Expression BindReverse(Expression source)
    {
        Visit(source);

        DebugWriteLine(
            $"BindReverse(): \r\n" +
            $"    source:{source}  \r\n");

        return source;
    }

    // Bind Except/Intersect
    private Expression BindIntersect(Expression outerSource, Expression innerSource, bool negate)
    {
        // negate is true for Except. The inner source is printed only.
        Visit(outerSource);

        DebugWriteLine(
            $"BindIntersect(): \r\n" +
            $"    outerSource:{outerSource}  \r\n" +
            $"    innerSource:{innerSource}  \r\n" +
            $"    negate:{negate}  \r\n");

        return outerSource;
    }


    /// <summary>
    /// Logical NOT and conversions are understood; any other unary node makes the translation
    /// fail.
    /// </summary>
    protected override Expression VisitUnary(UnaryExpression unaryExpression)
    {
        DebugWriteLine(
            $"VisitUnary()  \r\n" +
            $"    methodCallStack:{JsonConvert.SerializeObject(_methodCallStack)}  \r\n" +
            $"    unaryExpression:{unaryExpression} \r\n");
        
        // Not turns the current node into a Not with a single child and moves into that child, so
        // !(x.A == 1) gives Not[Eq(A, 1)].
        if (unaryExpression.NodeType == ExpressionType.Not)
        {
            var conditionDescription = new SqlWhereConditionDescription();
            _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Not;
            _currentWhereConditionDescription.Conditions = new List<SqlWhereConditionDescription>()
            {
                conditionDescription
            };
            _currentWhereConditionDescription = conditionDescription;
            Visit(unaryExpression.Operand);
        }
        else if (unaryExpression.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked)
        {
            // A converted column, as an enum or nullable property is compared, is the column
            // itself; a converted value is evaluated, so an enum gives its number.
            if (_currentQueryableMethod == "Where" && unaryExpression.Operand is not (ParameterExpression or MemberExpression { Expression: ParameterExpression }))
                EvaluateWhereConditionValue(ExpressionUtilities.GetValue(unaryExpression));
            else
                Visit(unaryExpression.Operand);
        }
        else
        {
            // Quote nodes land here too, such as the lambda argument of an operator left to
            // base.VisitMethodCall, as do Negate and TypeAs.
            throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported",
                unaryExpression.NodeType));
        }

        return unaryExpression;
    }

    protected override Expression VisitBinary(BinaryExpression binaryExpression)
    {
        DebugWriteLine(
            $"VisitBinary()  \r\n" +
            $"    methodCallStack:{JsonConvert.SerializeObject(_methodCallStack)}  \r\n" +
            $"    binaryExpression:{binaryExpression} \r\n");
        
        var visitChildren = false;
        // A comparison sets its operator on the current node and visits both sides, and each side
        // appends a value in source order. x.Age > 18 gives Gt with Values [Column Age, Value 18],
        // while 18 < x.Age keeps the literal first. Any other binary node, such as x.Age + 1,
        // throws.
        switch (binaryExpression.NodeType)
        {
            // The bitwise & and | forms are treated like && and ||.
            case ExpressionType.And:
            case ExpressionType.AndAlso:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.And;
                visitChildren = true;
                break;
            case ExpressionType.Or:
            case ExpressionType.OrElse:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Or;
                visitChildren = true;
                break;
            case ExpressionType.Equal:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Eq;
                break;
            case ExpressionType.NotEqual:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Ne;
                break;
            case ExpressionType.LessThan:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Lt;
                break;
            case ExpressionType.LessThanOrEqual:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Lte;
                break;
            case ExpressionType.GreaterThan:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Gt;
                break;
            case ExpressionType.GreaterThanOrEqual:
                _currentWhereConditionDescription.Operator = SqlWhereConditionOperator.Gte;
                break;
            default:
                throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported",
                    binaryExpression.NodeType));
        }

        if (visitChildren)
        {
            var parentWhere = _currentWhereConditionDescription;
            if (_currentWhereConditionDescription.Conditions == null)
            {
                _currentWhereConditionDescription.Conditions = new List<SqlWhereConditionDescription>();
            }

            
            // A left operand of the same kind, as in (a && b) && c, reuses the current node, so
            // its own visit adds its children to the same list and the chain flattens to And[a, b,
            // c]. A left operand of a different kind, as in (a || b) && c, gets its own child and
            // gives And[Or[a, b], c].
            if (binaryExpression.NodeType != binaryExpression.Left.NodeType)
            {
                var conditionDescription = new SqlWhereConditionDescription();
                _currentWhereConditionDescription.Conditions.Add(conditionDescription);
                _currentWhereConditionDescription = conditionDescription;
            }
            
            Visit(binaryExpression.Left);
            // The right side always gets a new child of the saved parent, because the left visit
            // may have moved the current node deeper.
            var rightCondition = new SqlWhereConditionDescription();
            parentWhere.Conditions.Add(rightCondition);
            _currentWhereConditionDescription = rightCondition;
            Visit(binaryExpression.Right);
        }
        else
        {
            Visit(binaryExpression.Left);
            Visit(binaryExpression.Right);
        }

        return binaryExpression;
    }

    /// <summary>
    /// Outside a filter a constant is ignored. A captured local never reaches here as its closure
    /// object, because VisitMember evaluates the member access without visiting the constant under
    /// it.
    /// </summary>
    protected override Expression VisitConstant(ConstantExpression constantExpression)
    {
        DebugWriteLine(
            $"VisitConstant()  \r\n" +
            $"    methodCallStack:{JsonConvert.SerializeObject(_methodCallStack)}  \r\n" +
            $"    constantExpression:{constantExpression}  \r\n");
        
        if (constantExpression.Value is IQueryable)
        {
            // assume constant nodes w/ IQueryables are table references                        
        }
        else if (_currentQueryableMethod == "Where")
        {
            // A null literal is stored as a value with neither column nor value set.
            EvaluateWhereConditionValue(constantExpression.Value);
        }

        return constantExpression;
    }

    /// <summary>
    /// Turns a runtime value into SQL literal text, written the same under every culture, appended
    /// to the current condition.
    /// </summary>
    private void EvaluateWhereConditionValue(object value)
    {
        // Values are appended, never replaced, so both sides of a comparison arrive in order on
        // the same node.
        _currentWhereConditionDescription.Values ??= new List<SqlWhereConditionValue>();
        if (value == null)
        {
            _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue());
            return;
        }

        switch (Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean:
                _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue()
                {
                    Value = (bool) value ? "1" : "0",
                });
                break;
            // A value whose TypeCode is Object, such as a Guid, a TimeSpan or a collection, throws
            // instead of being written.
            case TypeCode.Object:
                throw new NotSupportedException(string.Format("The constant for '{0}' is not supported", value));
            // The text is quoted with each single quote doubled, so it's becomes 'it''s'.
            case TypeCode.String:
            case TypeCode.Char:
                _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue()
                {
                    Value = $"'{value.ToString().Replace("'", "''")}'",
                });
                break;
            // Dates are written to the millisecond in a fixed year-month-day layout, which drops
            // the DateTimeKind and any ticks finer than a millisecond.
            case TypeCode.DateTime:
                _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue()
                {
                    Value = $"\'{((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}\'",
                });
                break;
            // Numbers are written under the invariant culture, so 1.5m gives 1.5 even where the
            // local culture writes 1,5.
            default:
                _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue()
                {
                    Value = Convert.ToString(value, CultureInfo.InvariantCulture),
                });
                break;
        }
    }

    protected override Expression VisitMember(MemberExpression memberExpression)
    {
        DebugWriteLine(
            $"VisitMember() \r\n" +
            $"    methodCallStack: {JsonConvert.SerializeObject(_methodCallStack)} \r\n" +
            $"    memberExpression: {memberExpression.ToString()} \r\n");
        
        // A member of the lambda parameter is a column. Its name goes through the class map and
        // falls back to the property name when there is no map, or when the map has no Name.
        if (memberExpression.Expression?.NodeType == ExpressionType.Parameter)
        {
            var mapped = _sqlTable.ClassMap.GetFieldMap(memberExpression.Member.Name);
            if (_currentQueryableMethod == "Where")
            {
                _currentWhereConditionDescription.Values ??= new List<SqlWhereConditionValue>();
                _currentWhereConditionDescription.Values.Add(new SqlWhereConditionValue()
                {
                    Column = mapped?.Name ?? memberExpression.Member.Name,
                });
            }
            else if (_currentQueryableMethod is "OrderBy" or "OrderByDescending" or "ThenBy" or "ThenByDescending")
            {
                _sqlQueryDescription.OrderBy.Add(new SqlOrderByDescription()
                {
                    Column = mapped?.Name ?? memberExpression.Member.Name,
                    IsDescending = _currentQueryableMethod.EndsWith("Descending"),
                });
            }
            // Outside a filter or an ordering key, such as in a Select, a column is left
            // unrecorded.
            return memberExpression;
        }
        
        // A static member, a field of a captured closure, or a member of such a member (such as a
        // captured object's property) is evaluated whole inside a filter and stored as a literal;
        // outside a filter it is ignored.
        if (memberExpression.Expression == null ||
            memberExpression.Expression?.NodeType == ExpressionType.Constant ||
            memberExpression.Expression?.NodeType == ExpressionType.MemberAccess)
        {
            if (_currentQueryableMethod == "Where")
            {
                var value = ExpressionUtilities.GetValue(memberExpression);
                EvaluateWhereConditionValue(value);
            }
            return memberExpression;
        }

        // Any other owner, such as the result of a method call in GetItem().Id, makes the
        // translation fail, even outside a filter.
        throw new NotSupportedException(string.Format("The member '{0}' is not supported",
            memberExpression.Member.Name));
    }
    
    /// <summary>
    /// A constructor call in a filter, such as new DateTime(2026, 3, 3), is evaluated now and
    /// stored as a literal, like a captured variable.
    /// </summary>
    protected override Expression VisitNew(NewExpression newExpression)
    {
        // Outside a filter the base visitor walks the constructor arguments under the current
        // operator name; inside one, they are not visited on their own.
        if (_currentQueryableMethod != "Where")
            return base.VisitNew(newExpression);
        EvaluateWhereConditionValue(ExpressionUtilities.GetValue(newExpression));
        return newExpression;
    }

    private static void DebugWriteLine(string value)
    {
        if (DebugWrite)
        {
            Console.WriteLine(value);
        }
    }
}
