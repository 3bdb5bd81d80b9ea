using System.Data;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlLinqQuery;
using Xunit;

namespace Alsano.SqlUtils.Tests;

/// <summary>
/// xUnit runs classes in the same collection one after another and gives them the collection's
/// shared fixture.
/// </summary>
[Collection("StandIn")]
public class BulkTests(StandInFixture standIn)
{
    /// <summary>
    /// The id also sets the February 2024 day of Created, so ids must lie in 1 to 29 or the
    /// DateTime constructor throws.
    /// </summary>
    private static Order NewOrder(int id, string name, decimal amount = 0, string note = null) =>
        new() { Id = id, Name = name, Amount = amount, Created = new DateTime(2024, 2, id), Note = note };

    /// <summary>
    /// Sorts by Id in SQL and drops Created, so Assert.Equal compares plain tuples in key order.
    /// </summary>
    private static List<(int, string, decimal, string)> Rows(OrderTable table) =>
        table.AsQueryable().OrderBy(x => x.Id).ToList().Select(x => (x.Id, x.Name, x.Amount, x.Note)).ToList();

    [Fact]
    public void BulkUpsertInsertsNewRowsAndUpdatesTheOthers()
    {
        var table = standIn.CreateTable("UpsertOrders");

        table.BulkUpsert([NewOrder(1, "a", 1m, "x"), NewOrder(2, "b", 2m)]);
        // Id 2 already exists and is updated. Id 3 is new, and its 21-character Name and
        // 13-character Note exceed the mapped lengths of 20 and 10.
        table.BulkUpsert([NewOrder(2, "b2", 20m, "y"), NewOrder(3, "a name longer than 20", 3m, "0123456789ABC")]);

        // The Name and Note of row 3 come back cut to 20 and 10 characters, and row 1, which the
        // second call left alone, is unchanged.
        Assert.Equal([(1, "a", 1m, "x"), (2, "b2", 20m, "y"), (3, "a name longer than 2", 3m, "0123456789")], Rows(table));
    }

    [Fact]
    public void BulkUpsertHonoursIgnoredAndOnlyFields()
    {
        var table = standIn.CreateTable("UpsertFieldOrders");
        table.BulkUpsert([NewOrder(1, "a", 1m, "x"), NewOrder(2, "b", 2m, "y")]);

        // Amount and Note of row 1 are excluded from the update, so only Name changes and Amount 1
        // and Note x remain.
        table.BulkUpsert([NewOrder(1, "a2", 10m, "x2")], ignoreFieldsForUpdate: ["Amount", "Note"]);
        // The DataTable overload with only Amount updatable: row 2 takes Amount 20 but keeps b and
        // y, and the new row 4 is inserted whole.
        table.BulkUpsert(table.ConvertToDataTable([NewOrder(2, "b2", 20m, "y2"), NewOrder(4, "d", 4m)]), onlyFieldsForUpdate: ["Amount"]);

        // Row 4 has a null Note, not the column default 'n', because its null was inserted as
        // given.
        Assert.Equal([(1, "a2", 1m, "x"), (2, "b", 20m, "y"), (4, "d", 4m, null)], Rows(table));
    }

    [Fact]
    public void GetByIdsGivesTheRowsOfTheKeys()
    {
        var table = standIn.CreateTable("OrdersById");
        table.BulkUpsert([NewOrder(1, "a"), NewOrder(2, "b"), NewOrder(3, "c")]);
        var lines = new LineTable(standIn.ConnectionString());
        lines.DropCreateTable();
        // At 5000 characters this exceeds 4000, so the round trip checks that Text, mapped with
        // length 0, keeps the whole string.
        var text = new string('t', 5000);
        lines.BulkUpsert([new() { OrderId = 1, LineNo = 1, Text = "one" }, new() { OrderId = 1, LineNo = 2, Text = text }, new() { OrderId = 2, LineNo = 1 }]);

        // Id 9 has no row, so only 1 and 3 come back, in an order the test does not rely on.
        var orders = table.GetByIds([new Order { Id = 3 }, new Order { Id = 1 }, new Order { Id = 9 }]);
        // Anonymous objects supply the composite key by property name, and key (2, 2) matches
        // nothing.
        var found = lines.GetByIds([new { OrderId = 1, LineNo = 2 }, new { OrderId = 2, LineNo = 2 }]);

        Assert.Equal([1, 3], orders.Select(x => x.Id).Order());
        Assert.Equal("c", orders.Single(x => x.Id == 3).Name);
        Assert.Equal((1, 2, text), (Assert.Single(found).OrderId, found[0].LineNo, found[0].Text));
    }

    [Fact]
    public void DeleteByIdsDeletesTheRowsOfTheKeys()
    {
        var table = standIn.CreateTable("DeletedByIds");
        table.BulkUpsert([NewOrder(1, "a"), NewOrder(2, "b"), NewOrder(3, "c")]);

        // The count is of deleted rows: ids 1 and 3 exist and 7 does not, which gives 2.
        Assert.Equal(2, table.DeleteByIds([new { Id = 1 }, new { Id = 3 }, new { Id = 7 }]));

        Assert.Equal([2], table.AsQueryable().ToList().Select(x => x.Id));
    }

    [Fact]
    public void ExecuteToDataTableJoinsATempTable()
    {
        var table = standIn.CreateTable("TempJoinOrders");
        table.BulkUpsert([NewOrder(1, "a", 1m), NewOrder(2, "b", 2m), NewOrder(3, "c", 3m)]);
        // Built with an empty connection string only to describe #Wanted and to turn orders into
        // its DataTable.
        var wanted = new OrderTable("", "#Wanted");
        var description = new SqlQueryDescription
        {
            SelectColumns = [new() { TableAlias = "o", Column = "OrderName" }, new() { TableAlias = "o", Column = "Amount" }],
            FromTableName = "TempJoinOrders",
            FromTableAlias = "o",
            Joins = [new() { TableName = "#Wanted", Alias = "w", JoinType = SqlJoinType.Inner, On = [new() { TableColumn = "Id", Operator = SqlWhereConditionOperator.Eq, OtherTableAlias = "o", OtherTableColumn = "Id" }] }],
            OrderBy = [new() { TableAlias = "o", Column = "Id", IsDescending = true }],
            TempTablesData = [new() { SqlTableDescription = wanted.SqlTableDescription, DataTable = wanted.ConvertToDataTable([NewOrder(1, "x"), NewOrder(3, "y")]) }],
        };

        var result = SqlCommandReader.ExecuteToDataTable(standIn.ConnectionString(), description);

        // Id descending puts c before a, and the names come from the orders table rather than the
        // temp rows x and y.
        Assert.Equal([("c", 3m), ("a", 1m)], result.Rows.Cast<DataRow>().Select(r => ((string)r["OrderName"], (decimal)r["Amount"])));
    }
}
