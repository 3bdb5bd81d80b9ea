using System.Data.SqlClient;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlLinqQuery;
using Xunit;

namespace Alsano.SqlUtils.Tests;

[Collection("StandIn")]
public class DatabaseTests(StandInFixture standIn)
{
    /// <summary>
    /// Keeps each query text handed to OnQuery, so a test can compare what ran with GetQueryText.
    /// </summary>
    private class Recorder : IQueryProviderInterceptor
    {
        public List<string> Texts { get; } = [];

        public void OnQuery(string text) => Texts.Add(text);
    }

    /// <summary>
    /// The id sets the January 2024 day, and the 10:30 time checks that the time part survives the
    /// round trip.
    /// </summary>
    private static Order NewOrder(int id, string name, decimal amount = 0, int? qty = null) =>
        new() { Id = id, Name = name, Amount = amount, Created = new DateTime(2024, 1, id, 10, 30, 0), Qty = qty };

    [Fact]
    public void DropCreateTableRecreatesTheTableWithItsKey()
    {
        var table = standIn.CreateTable("RecreatedOrders");
        standIn.Insert("RecreatedOrders", NewOrder(1, "a"));

        // The row inserted before this is gone after the recreate, so Id 1 can be inserted again.
        table.DropCreateTable();
        standIn.Insert("RecreatedOrders", NewOrder(1, "a"));

        // 2627 is SQL Server's number for a primary key or unique constraint violation, which
        // shows that the key was recreated.
        var duplicate = Assert.Throws<SqlException>(() => standIn.Insert("RecreatedOrders", NewOrder(1, "b")));
        Assert.Equal(2627, duplicate.Number);
        Assert.Single(table.AsQueryable());
    }

    [Fact]
    public void LinqQueriesGiveMappedObjects()
    {
        var table = standIn.CreateTable("QueriedOrders");
        standIn.Insert("QueriedOrders", NewOrder(1, "a", 1.5m), NewOrder(2, "b"), NewOrder(3, "c", 2.25m, 7), NewOrder(4, "d"));
        var recorder = new Recorder();
        // Set before the query so that only the one ToList below is recorded. GetQueryText at the
        // Equal call builds text without running it.
        table.QueryInterceptor = recorder;

        // Id over 1 excludes order 1, and Name not b excludes order 2, which leaves 4 and 3 in
        // descending order.
        var orders = table.AsQueryable().Where(x => x.Id > 1 && x.Name != "b").OrderByDescending(x => x.Id).Take(5).ToList();

        Assert.Equal(new[] { 4, 3 }, orders.Select(x => x.Id));
        var third = orders[1];
        // Note comes back as n, the default mapped for the column in OrderTable.
        Assert.Equal(("c", 2.25m, new DateTime(2024, 1, 3, 10, 30, 0), (int?)7, "n"), (third.Name, third.Amount, third.Created, third.Qty, third.Note));
        Assert.Null(orders[0].Qty);
        // Temp is mapped as ignored, so it is never filled from a row.
        Assert.Null(orders[0].Temp);
        Assert.Equal(((ISqlQuery)table.AsQueryable().Where(x => x.Id > 1 && x.Name != "b").OrderByDescending(x => x.Id).Take(5)).GetQueryText(), Assert.Single(recorder.Texts));
        // With no matching row FirstOrDefault gives null instead of throwing.
        Assert.Null(table.AsQueryable().Where(x => x.Id > 10).FirstOrDefault());
        Assert.Equal("b", table.AsQueryable().Where(x => x.Name == "b").First().Name);
    }

    [Fact]
    public void DeleteByQueryDeletesTheMatchingRows()
    {
        var table = standIn.CreateTable("DeletedByQuery");
        standIn.Insert("DeletedByQuery", NewOrder(1, "a"), NewOrder(2, "b"), NewOrder(3, "c"));
        // The filter reads this captured variable, so 2 must reach the SQL and rows 2 and 3 are
        // deleted.
        var limit = 2;

        Assert.Equal(2, table.DeleteByQuery(x => x.Id >= limit));

        Assert.Equal(1, Assert.Single(table.AsQueryable()).Id);
    }

    [Fact]
    public void DeleteByQueryWithNullDeletesTheNullRows()
    {
        var table = standIn.CreateTable("NullNoteOrders");
        standIn.Insert("NullNoteOrders", NewOrder(2, "b"));
        // Rows 1 and 3 get an explicit NULL Note through a parameter, unlike row 2, so exactly
        // those two match Note == null.
        foreach (var order in new[] { NewOrder(1, "a"), NewOrder(3, "c") })
            standIn.Execute("INSERT INTO NullNoteOrders (Id, OrderName, Amount, Created, Note) VALUES (@id, @name, @amount, @created, @note)",
                ("@id", order.Id), ("@name", order.Name), ("@amount", order.Amount), ("@created", order.Created), ("@note", order.Note));

        Assert.Equal(2, table.DeleteByQuery(x => x.Note == null));

        Assert.Equal(2, Assert.Single(table.AsQueryable()).Id);
    }

    [Fact]
    public void SqlCommandReaderRunsSqlAndDescriptions()
    {
        standIn.CreateTable("ReaderOrders");
        standIn.Insert("ReaderOrders", NewOrder(1, "a", 10m, 1), NewOrder(2, "b", 5.5m, 1), NewOrder(3, "c", 1m, 2), NewOrder(4, "d", 2m));
        standIn.Execute("IF OBJECT_ID('ReaderCustomers', 'U') IS NOT NULL DROP TABLE ReaderCustomers; CREATE TABLE ReaderCustomers (Id INT NOT NULL, Country NVARCHAR(10) NULL)");
        foreach (var (id, country) in new[] { (1, "IT"), (2, "FR"), (3, "IT") })
            standIn.Execute("INSERT INTO ReaderCustomers (Id, Country) VALUES (@id, @country)", ("@id", id), ("@country", country));
        var connectionString = standIn.ConnectionString();

        // Name is aliased to match the property. The Qty filter keeps orders 1 to 3, which come
        // back in descending order.
        var orders = SqlCommandReader.Execute<Order>(connectionString, "SELECT Id, OrderName AS Name, Qty FROM ReaderOrders WHERE Qty IS NOT NULL ORDER BY Id DESC");
        // Each row becomes a dictionary keyed by column alias.
        var rows = SqlCommandReader.ExecuteToDictionary(connectionString, "SELECT COUNT(*) AS Orders, MAX(Amount) AS Largest FROM ReaderOrders");
        // Orders join customers on o.Qty = c.Id, and Amount is summed per country with ISNULL(...,
        // 0). IT gets 10 + 5.5 from customer 1 plus 0 from customer 3, which has no orders, for
        // 15.5. FR gets 1 from customer 2.
        var totals = SqlCommandReader.ExecuteToDictionary(connectionString, new SqlQueryDescription
        {
            SelectColumns = [new() { TableAlias = "c", Column = "Country" }, new() { TableAlias = "o", Column = "Amount", Aggregation = ColumnAggregationType.Sum, IsNullValue = 0, Alias = "Total" }],
            FromTableName = "ReaderCustomers",
            FromTableAlias = "c",
            Joins = [new() { TableName = "ReaderOrders", Alias = "o", JoinType = SqlJoinType.Left, On = [new() { TableColumn = "Qty", Operator = SqlWhereConditionOperator.Eq, OtherTableAlias = "c", OtherTableColumn = "Id" }] }],
            GroupBy = [new() { TableAlias = "c", Column = "Country" }],
            OrderBy = [new() { Column = "Country" }],
        });

        Assert.Equal(new[] { (3, "c", 2), (2, "b", 1), (1, "a", 1) }, orders.Select(x => (x.Id, x.Name, x.Qty.Value)));
        // COUNT(*) is an int, so it is compared as a boxed int 4.
        Assert.Equal((object)4, Assert.Single(rows)["Orders"]);
        Assert.Equal(10m, rows[0]["Largest"]);
        Assert.Equal(new[] { ("FR", 1m), ("IT", 15.5m) }, totals.Select(x => ((string)x["Country"], (decimal)x["Total"])));
    }

    [Fact]
    public void QueryOnMissingTableFailsWith208()
    {
        var error = Assert.Throws<SqlException>(() => SqlCommandReader.ExecuteToDictionary(standIn.ConnectionString(), "SELECT * FROM NoSuchTable"));

        // 208 is SQL Server's invalid object name error.
        Assert.Equal(208, error.Number);
    }
}
