using Alsano.SqlUtils.SqlLinqQuery;
using Xunit;
using static Alsano.SqlUtils.Tests.ScriptTests;

namespace Alsano.SqlUtils.Tests;

public class LinqTextTests
{
    private readonly OrderTable _table = new("");

    private const string SelectOrders = "SELECT {0}\n    [Id],\n    [OrderName] AS [Name],\n    [Amount],\n    [Created],\n    [Qty],\n    [Note]\nFROM  Orders  \n";

    private static string Text<T>(IQueryable<T> query) => Lf(((ISqlQuery)query).GetQueryText());

    [Fact]
    public void Job5_WhereAndTakeGiveQueryText()
    {
        var minimum = 2;
        var created = new DateTime(2024, 1, 2, 3, 4, 5);
        var count = 4;

        var text = Text(_table.AsQueryable().Where(x => x.Id >= minimum && (x.Name == "O'Brien" || x.Created < created)).Take(count));

        Assert.Equal(string.Format(SelectOrders, "TOP (4) ") +
            "WHERE\n    ([Id]>=2 AND ([OrderName]='O''Brien' OR [Created]<'2024-01-02 03:04:05.000')\n    )\n", text);
    }
}
