/*
 * Checks the SQL text that the LINQ provider writes for Order queries without running them. Each
 * expected string starts from SelectOrders, filled with an optional TOP clause, and adds the WHERE
 * and ORDER BY parts. Lf, taken from ScriptTests, is applied to the provider text before
 * comparison.
 */
using System.Globalization;
using System.Linq.Expressions;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlLinqQuery;
using Xunit;
using static Alsano.SqlUtils.Tests.ScriptTests;

namespace Alsano.SqlUtils.Tests;

public class LinqTextTests
{
    /// <summary>
    /// The empty connection string is never used, because these tests only build text.
    /// </summary>
    private readonly OrderTable _table = new("");

    /// <summary>
    /// {0} takes "TOP (n) " or an empty string. OrderName is aliased back to Name by its field map,
    /// and the ignored Temp is not selected.
    /// </summary>
    private const string SelectOrders = "SELECT {0}\n    [Id],\n    [OrderName] AS [Name],\n    [Amount],\n    [Created],\n    [Qty],\n    [Note]\nFROM  Orders  \n";

    private static string Text<T>(IQueryable<T> query) => Lf(((ISqlQuery)query).GetQueryText());

    [Fact]
    public void WhereAndTakeGiveQueryText()
    {
        var minimum = 2;
        var created = new DateTime(2024, 1, 2, 3, 4, 5);
        var count = 4;

        // The captured minimum and count become the literals 2 and TOP (4).
        var text = Text(_table.AsQueryable().Where(x => x.Id >= minimum && (x.Name == "O'Brien" || x.Created < created)).Take(count));

        // The quote in O'Brien is doubled, and the DateTime is written down to milliseconds.
        Assert.Equal(string.Format(SelectOrders, "TOP (4) ") +
            "WHERE\n    ([Id]>=2 AND ([OrderName]='O''Brien' OR [Created]<'2024-01-02 03:04:05.000')\n    )\n", text);
    }

    [Fact]
    public void OrderingWritesEachKeyWithItsDirection()
    {
        // OrderByDescending then ThenBy gives [OrderName] DESC,[Id], and an ascending key carries
        // no keyword.
        var text = Text(_table.AsQueryable().Where(x => x.Id > 1).OrderByDescending(x => x.Name).ThenBy(x => x.Id).Take(3));

        Assert.Equal(string.Format(SelectOrders, "TOP (3) ") + "WHERE\n    [Id]>1\nORDER BY [OrderName] DESC,[Id]\n", text);
    }

    [Fact]
    public void WhereAfterOrderByKeepsItsFilter()
    {
        // A Where after OrderBy still lands in WHERE, ahead of ORDER BY.
        var text = Text(_table.AsQueryable().OrderBy(x => x.Name).Where(x => x.Id == 2));

        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    [Id]=2\nORDER BY [OrderName]\n", text);
    }

    [Fact]
    public void TwoWheresAreBothApplied()
    {
        // Consecutive Wheres are joined with AND inside parentheses.
        var text = Text(_table.AsQueryable().Where(x => x.Id > 1).Where(x => x.Name == "b"));

        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    ([Id]>1 AND [OrderName]='b')\n", text);
    }

    [Fact]
    public void FirstWithPredicateFiltersLikeWhere()
    {
        var query = _table.AsQueryable().Where(x => x.Id > 1);
        Expression<Func<Order, bool>> predicate = x => x.Id == 2;
        // The First call is built by hand, because calling First would run the query. Its
        // predicate is ANDed with the earlier Where, and no TOP is added.
        var first = Expression.Call(typeof(Queryable), nameof(Queryable.First), [typeof(Order)], query.Expression, Expression.Quote(predicate));

        var text = Lf(((BaseQueryProvider)query.Provider).GetQueryText(first));

        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    ([Id]>1 AND [Id]=2)\n", text);
    }

    [Fact]
    public void NullIsComparedByIsNull()
    {
        // == null and != null become IS NULL and IS NOT NULL on either side, and a constant on the
        // left stays on the left, as in 2<[Id].
        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    [OrderName] IS NULL\n", Text(_table.AsQueryable().Where(x => x.Name == null)));
        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    [OrderName] IS NOT NULL\n", Text(_table.AsQueryable().Where(x => x.Name != null)));
        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    [OrderName] IS NULL\n", Text(_table.AsQueryable().Where(x => null == x.Name)));
        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    2<[Id]\n", Text(_table.AsQueryable().Where(x => 2 < x.Id)));
    }

    [Fact]
    public void NullablePropertyAndDecimalsUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so this checks that 1.5 and 0.5 still
        // appear with a dot, and that the nullable Qty compares like an int.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    ([Qty]>1 AND [Amount]>1.5)\n", Text(_table.AsQueryable().Where(x => x.Qty > 1 && x.Amount > 1.5m)));
            Assert.Equal("SUM(ISNULL([o].[Amount],0.5)) AS [Amount]", new ScriptsGenerator().GetSelectColumn("o", "Amount", null, ColumnAggregationType.Sum, 0.5m));
        }
        finally
        {
            // Restores the thread's culture so later tests are not affected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ConstructorInFilterIsEvaluated()
    {
        // The DateTime constructor is evaluated into a constant.
        var text = Text(_table.AsQueryable().Where(x => x.Created < new DateTime(2026, 3, 3)));

        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    [Created]<'2026-03-03 00:00:00.000'\n", text);
    }

    [Fact]
    public void NotIsWrittenAndUntranslatableNodesAreRefused()
    {
        // ! becomes NOT with its operand in parentheses.
        var text = Text(_table.AsQueryable().Where(x => !(x.Id > 1) || x.Name == "z"));

        Assert.Equal(string.Format(SelectOrders, "") + "WHERE\n    (NOT ([Id]>1) OR [OrderName]='z')\n", text);
        // Unary minus has no translation, so building the text throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => Text(_table.AsQueryable().Where(x => -x.Id < 0)));
    }
}
