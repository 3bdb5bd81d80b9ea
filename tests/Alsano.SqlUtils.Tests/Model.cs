/*
 * Holds the entities and table classes the tests map. OrderTable stores Name as OrderName and sets
 * lengths, digits, defaults, a primary key, an index and column order. It takes its table name per
 * instance, so tests can use separate tables. LineTable keys on OrderId and LineNo together.
 */
using System.Data;
using Alsano.SqlUtils.SqlTable;
using Alsano.SqlUtils.SqlTypeMapping;

namespace Alsano.SqlUtils.Tests;

public class Order
{
    public int Id { get; set; }
    [SqlFieldMap(Name = "OrderName")]
    public string Name { get; set; }
    public decimal Amount { get; set; }
    public DateTime Created { get; set; }
    public int? Qty { get; set; }
    [SqlFieldMap(Ignored = true)]
    public string Temp { get; set; }
    public string Note { get; set; }
}

public class OrderTable : BaseSqlTable<Order>
{
    public OrderTable(string connectionString, string tableName = "Orders") : base(connectionString)
    {
        TableName = tableName;
        Init();
    }

    private string TableName { get; }

    public override void OnClassMapCreating(SqlClassMap<Order> classMap)
    {
        classMap.Name = TableName;
        classMap.MapProperty(x => x.Name).SetLength(20).SetIsNullable(false);
        classMap.MapProperty(x => x.Amount).SetDigits(2);
        // Defaults are SQL text: 0 is a number, and 'n' for Note is a quoted string literal.
        classMap.MapProperty(x => x.Qty).SetDefaultValue("0");
        // Note is stored as VARCHAR(10), so longer values are cut to 10 characters, as BulkTests
        // expects.
        classMap.MapProperty(x => x.Note).SetSqlType(SqlDbType.VarChar).SetLength(10).SetDefaultValue("'n'");
        classMap.GetPrimaryKeyMap().MapProperty(x => x.Id);
        classMap.AddIndexMap().MapProperty(x => x.Name).MapProperty(x => x.Amount, true);
        classMap.GetColumnOrderMap().MapProperty(x => x.Id).MapProperty(x => x.Note, isLast: true);
    }
}

public class Line
{
    public int OrderId { get; set; }
    public int LineNo { get; set; }
    public string Text { get; set; }
}

public class LineTable : BaseSqlTable<Line>
{
    public LineTable(string connectionString) : base(connectionString) => Init();

    public override void OnClassMapCreating(SqlClassMap<Line> classMap)
    {
        classMap.Name = "Lines";
        // With length 0, the 5000-character text in BulkTests comes back whole.
        classMap.MapProperty(x => x.Text).SetLength(0);
        classMap.GetPrimaryKeyMap().MapProperty(x => x.OrderId).MapProperty(x => x.LineNo);
    }
}
