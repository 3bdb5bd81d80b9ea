/*
 * Tests, with no database, how OrderTable's class map becomes a table description and how
 * ScriptsGenerator turns descriptions or CREATE TABLE text into create, migration, query, merge
 * and delete scripts. Most migration tests diff a previous create script against CreateOrders. The
 * previous script often comes from OrderTableV0, which rebuilds the same map with another name
 * length or with ignored columns. Expected scripts are compared character for character, and Lf is
 * applied first wherever the output mixes line endings.
 */
using System.Data;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlTable;
using Alsano.SqlUtils.SqlTypeMapping;
using Xunit;

namespace Alsano.SqlUtils.Tests;

public class ScriptTests
{
    /// <summary>An earlier version of Orders: another name length and without the ignored properties' columns.</summary>
    private class OrderTableV0 : OrderTable
    {
        /// <summary>
        /// Read by OnClassMapCreating, which overrides the OrderName length with it.
        /// </summary>
        private readonly int _nameLength;
        private readonly string[] _ignored = [];

        /// <summary>
        /// Init is called only after both fields are assigned, because the overridden
        /// OnClassMapCreating below reads them while the map is built.
        /// </summary>
        public OrderTableV0(int nameLength, params string[] ignored) : base("")
        {
            _nameLength = nameLength;
            _ignored = ignored;
            Init();
        }

        public override void OnClassMapCreating(SqlClassMap<Order> classMap)
        {
            // The base mapping runs first, so the two changes below override it rather than being
            // overwritten. For example, OrderTableV0(10, "Qty", "Note") gives [OrderName]
            // NVARCHAR(10) and leaves out the Qty and Note columns.
            base.OnClassMapCreating(classMap);
            classMap.MapProperty(x => x.Name).SetLength(_nameLength);
            foreach (var name in _ignored)
                classMap.MapProperty(name).SetIgnored();
        }
    }

    /// <summary>
    /// The exact script OrderTable generates, and the target script of most migration tests: Id is
    /// the clustered key, Qty and Note carry defaults, and one index covers OrderName and Amount.
    /// </summary>
    private const string CreateOrders =
        "CREATE TABLE Orders (\r\n" +
        "    [Id] [INT] NOT NULL,\r\n" +
        "    [OrderName] [NVARCHAR](20) NOT NULL,\r\n" +
        "    [Amount] [DECIMAL](18,2) NULL,\r\n" +
        "    [Created] [DATETIME2] NULL,\r\n" +
        "    [Qty] [INT] NULL DEFAULT 0,\r\n" +
        "    [Note] [VARCHAR](10) NULL DEFAULT 'n'\r\n" +
        ", CONSTRAINT Pk_Orders PRIMARY KEY CLUSTERED([Id])\r\n" +
        ")\r\n" +
        "CREATE INDEX Ix_Orders_Amount_DESC_OrderName ON Orders ([OrderName],[Amount] DESC)\r\n";

    /// <summary>The generator ends some lines with "\r\n" and others with the platform's new line.</summary>
    internal static string Lf(string script) => script.Replace("\r\n", "\n");

    [Fact]
    public void ClassMapGivesTableDescription()
    {
        var description = new OrderTable("").SqlTableDescription;

        Assert.Equal("Orders", description.Name);
        // Column order comes from sorting on ColumnOrder, not from the order of Fields.
        Assert.Equal(new[] { "Id", "OrderName", "Amount", "Created", "Qty", "Note" },
            description.Fields.OrderBy(x => x.ColumnOrder).Select(x => x.Name));
        var name = description.FieldsMap["OrderName"];
        // The Name property is mapped to the column OrderName, and NameAlias keeps the property
        // name.
        Assert.Equal(("Name", SqlDbType.NVarChar, 20, false), (name.NameAlias, name.SqlType, name.Length, name.IsNullable));
        var amount = description.FieldsMap["Amount"];
        Assert.Equal((SqlDbType.Decimal, 18, 2, true), (amount.SqlType, amount.Length, amount.Digits, amount.IsNullable));
        var note = description.FieldsMap["Note"];
        Assert.Equal((SqlDbType.VarChar, 10, "'n'"), (note.SqlType, note.Length, note.DefaultValue));
        Assert.Equal(SqlDbType.DateTime2, description.FieldsMap["Created"].SqlType);
        Assert.False(description.FieldsMap.ContainsKey("Temp"));
        // The exact ColumnOrder values are pinned here; only their relative order decides the
        // column sequence checked above.
        Assert.Equal(-1023, description.FieldsMap["Id"].ColumnOrder);
        Assert.Equal(1025 + 1, note.ColumnOrder);
        Assert.Equal("Pk_Orders", description.PrimaryKey.ConstraintName);
        Assert.Equal("Ix_Orders_Amount_DESC_OrderName", Assert.Single(description.Indexes).IndexName);
    }

    [Fact]
    public void InstanceSetterChangesOnlyThatGenerator()
    {
        // Each setter returns the generator, so the calls chain. The changes must stay on this
        // instance: the plain generator and a fresh one still give NVarChar length 50 and int as
        // Int.
        var changed = new TableDescriptionGenerator().SetFieldLength(SqlDbType.NVarChar, 100).SetFieldType(typeof(int), SqlDbType.BigInt);
        var plain = new TableDescriptionGenerator();

        var fromChanged = changed.GenerateTableDescription<Order>();
        var fromPlain = plain.GenerateTableDescription<Order>();

        Assert.Equal(100, fromChanged.FieldsMap["OrderName"].Length);
        Assert.Equal(SqlDbType.BigInt, fromChanged.FieldsMap["Id"].SqlType);
        Assert.Equal(50, fromPlain.FieldsMap["OrderName"].Length);
        Assert.Equal(SqlDbType.Int, fromPlain.FieldsMap["Id"].SqlType);
        Assert.Equal(50, new TableDescriptionGenerator().GetFieldLength(SqlDbType.NVarChar));
    }

    [Fact]
    public void CreateTableScripts()
    {
        var table = new OrderTable("");
        var generator = new ScriptsGenerator();

        Assert.Equal(CreateOrders, table.GenerateCreateTableScript());
        // Passing true keeps only the key column [Id] and emits no constraint.
        Assert.Equal("CREATE TABLE #t (\r\n    [Id] [INT] NOT NULL\r\n)\r\n",
            generator.GenerateCreateTableScript(table.SqlTableDescription, "#t", true));
        // Passing false keeps every column but still emits no primary key or index, as suits a
        // temporary table.
        var temp = generator.GenerateCreateTableScript(table.SqlTableDescription, "#t", false);
        Assert.StartsWith("CREATE TABLE #t (\r\n    [Id] [INT] NOT NULL,\r\n", temp);
        Assert.EndsWith("    [Note] [VARCHAR](10) NULL DEFAULT 'n'\r\n)\r\n", temp);
        Assert.DoesNotContain("CONSTRAINT", temp);
        Assert.DoesNotContain("INDEX", temp);
    }

    [Fact]
    public void MigrationScriptBetweenTwoCreateScripts()
    {
        var generator = new ScriptsGenerator();

        // The previous table has OrderName at length 10 and lacks Qty and Note. The index is
        // dropped first because it covers OrderName, which is altered, and it is re-created last.
        // The new columns are added with their defaults.
        var migration = generator.GenerateMigrationScripts(new OrderTableV0(10, "Qty", "Note").GenerateCreateTableScript(), CreateOrders);

        Assert.Equal(
            "DROP INDEX [Ix_Orders_Amount_DESC_OrderName] ON [Orders]\n" +
            "ALTER TABLE [Orders] ALTER COLUMN [OrderName] [NVARCHAR](20) NOT NULL;\n" +
            "ALTER TABLE [Orders] ADD [Qty] [INT] NULL DEFAULT 0;\n" +
            "ALTER TABLE [Orders] ADD [Note] [VARCHAR](10) NULL DEFAULT 'n';\n" +
            "CREATE INDEX [Ix_Orders_Amount_DESC_OrderName] ON Orders ([OrderName],[Amount] DESC);\n",
            Lf(migration));
    }

    [Fact]
    public void DefaultOfColumnThatStopsBeingLastIsUnchanged()
    {
        // In the previous script Note is absent, so Qty is the last column and has no trailing
        // comma. In CreateOrders it does, and the diff must still treat Qty, including its
        // default, as unchanged.
        var previous = new OrderTableV0(20, "Note").GenerateCreateTableScript();

        Assert.Equal("ALTER TABLE [Orders] ADD [Note] [VARCHAR](10) NULL DEFAULT 'n';\n",
            Lf(new ScriptsGenerator().GenerateMigrationScripts(previous, CreateOrders)));
    }

    [Fact]
    public void ChangedKeyIsDroppedAndAddedBackAndRemovedIndexDropped()
    {
        // Only the key column's type differs, and next has no index line. The primary key must be
        // dropped before Id can be altered and is added back afterwards, while the index is
        // dropped and not re-created.
        var previous = CreateOrders.Replace("[Id] [INT]", "[Id] [SMALLINT]");
        var next = CreateOrders[..CreateOrders.IndexOf("CREATE INDEX")];

        Assert.Equal(
            "ALTER TABLE [Orders] DROP CONSTRAINT [Pk_Orders] WITH ( ONLINE = OFF );\n" +
            "ALTER TABLE [Orders] ALTER COLUMN [Id] [INT] NOT NULL;\n" +
            "DROP INDEX [Ix_Orders_Amount_DESC_OrderName] ON [Orders];\n" +
            "ALTER TABLE [Orders] ADD CONSTRAINT [Pk_Orders] PRIMARY KEY CLUSTERED([Id]); \n",
            Lf(new ScriptsGenerator().GenerateMigrationScripts(previous, next)));
    }

    [Fact]
    public void TableWithoutKeyMigrates()
    {
        // Neither script has a constraint line, so only columns are compared: Text grows from 100
        // to MAX and Level is added as NOT NULL with a default.
        var previous = "CREATE TABLE Log (\r\n    [At] [DATETIME2] NULL,\r\n    [Text] [NVARCHAR](100) NULL\r\n)\r\n";
        var next = "CREATE TABLE Log (\r\n    [At] [DATETIME2] NULL,\r\n    [Text] [NVARCHAR](MAX) NULL,\r\n    [Level] [INT] NOT NULL DEFAULT 1\r\n)\r\n";

        Assert.Equal(
            "ALTER TABLE [Log] ALTER COLUMN [Text] [NVARCHAR](MAX) NULL;\n" +
            "ALTER TABLE [Log] ADD [Level] [INT] NOT NULL DEFAULT 1;\n",
            Lf(new ScriptsGenerator().GenerateMigrationScripts(previous, next)));
    }

    [Fact]
    public void ColumnWithDefaultIsAlteredWithoutDefaultAndGetsTheNewOne()
    {
        // The constraint and index lines are cut off so that only the Qty column differs; ")\r\n"
        // is added back when calling to close the statement.
        var previous = CreateOrders[..CreateOrders.IndexOf(", CONSTRAINT")];
        var next = previous.Replace("[Qty] [INT] NULL DEFAULT 0", "[Qty] [BIGINT] NULL DEFAULT 1");

        // The default has no name in the create script, so the script looks up its server-given
        // name in sys.default_constraints at run time. It drops that constraint, alters the column
        // without a default, and then adds the new default.
        Assert.Equal(
            "DECLARE @Orders_Qty_Default NVARCHAR(128) = (SELECT [name] FROM sys.default_constraints " +
            "WHERE [parent_object_id] = OBJECT_ID(N'Orders') AND COL_NAME([parent_object_id], [parent_column_id]) = N'Qty');\n" +
            "IF @Orders_Qty_Default IS NOT NULL EXEC(N'ALTER TABLE [Orders] DROP CONSTRAINT [' + @Orders_Qty_Default + N']');\n" +
            "ALTER TABLE [Orders] ALTER COLUMN [Qty] [BIGINT] NULL;\n" +
            "ALTER TABLE [Orders] ADD DEFAULT 1 FOR [Qty];\n",
            Lf(new ScriptsGenerator().GenerateMigrationScripts(previous + ")\r\n", next + ")\r\n")));
    }

    [Fact]
    public void QueryScriptFromDescription()
    {
        // An outer query over a filtered subquery aliased c, left-joined to Orders as o, with a
        // nested OR, AND and NOT condition and a GROUP BY. Value strings are written into the SQL
        // as given, so literals carry their own quotes. IsNullValue = 0 wraps the summed column in
        // ISNULL(...,0).
        var query = new SqlQueryDescription
        {
            Top = 5,
            FromQueryDescription = new SqlQueryDescription
            {
                SelectColumns = [new() { Column = "Id" }, new() { Column = "Country" }],
                FromTableName = "Customers",
                WhereCondition = new() { Operator = SqlWhereConditionOperator.Ne, Values = [new() { Column = "Country" }, new() { Value = "'XX'" }] },
            },
            FromTableAlias = "c",
            SelectColumns = [new() { TableAlias = "c", Column = "Country" }, new() { TableAlias = "o", Column = "Amount", Aggregation = ColumnAggregationType.Sum, IsNullValue = 0, Alias = "Total" }],
            Joins = [new() { TableName = "Orders", Alias = "o", JoinType = SqlJoinType.Left, On = [new() { TableColumn = "CustomerId", Operator = SqlWhereConditionOperator.Eq, OtherTableAlias = "c", OtherTableColumn = "Id" }] }],
            WhereCondition = new()
            {
                Operator = SqlWhereConditionOperator.Or,
                Conditions = [
                    new() { Operator = SqlWhereConditionOperator.Eq, Values = [new() { Alias = "c", Column = "Country" }, new() { Value = "'IT'" }] },
                    new() { Operator = SqlWhereConditionOperator.And, Conditions = [
                        new() { Operator = SqlWhereConditionOperator.Gt, Values = [new() { Alias = "c", Column = "Id" }, new() { Value = "10" }] },
                        new() { Operator = SqlWhereConditionOperator.Not, Conditions = [new() { Operator = SqlWhereConditionOperator.Eq, Values = [new() { Alias = "c", Column = "Country" }, new() { Value = "'FR'" }] }] }] }]
            },
            GroupBy = [new() { TableAlias = "c", Column = "Country" }],
        };

        var script = Lf(new ScriptsGenerator().GenerateQueryScript(query));

        // Select and GROUP BY columns bracket both alias and column, while WHERE and JOIN
        // conditions leave the alias bare, as in c.[Country].
        Assert.Equal(
            "SELECT TOP (5) \n" +
            "    [c].[Country],\n" +
            "    SUM(ISNULL([o].[Amount],0)) AS [Total]\n" +
            "FROM  \n" +
            "  (\n" +
            "    SELECT \n" +
            "        [Id],\n" +
            "        [Country]\n" +
            "    FROM  Customers  \n" +
            "    WHERE\n" +
            "        [Country]<>'XX'\n" +
            "  ) c  \n" +
            "LEFT OUTER JOIN Orders o ON o.[CustomerId] = c.[Id]\n" +
            "WHERE\n" +
            "    (c.[Country]='IT' OR (c.[Id]>10 AND NOT (c.[Country]='FR')\n" +
            "    ))\n" +
            "GROUP BY [c].[Country]\n",
            script);
    }

    [Fact]
    public void MergeAndDeleteScripts()
    {
        var description = new OrderTable("").SqlTableDescription;
        var generator = new ScriptsGenerator();

        // The key [Id] is never in UPDATE SET, and ignoreUpdateFields removes Amount and Qty as
        // well, while INSERT still lists every column. onlyFieldsForUpdate keeps just the named
        // columns, and an empty list removes the WHEN MATCHED branch, so that merge only inserts.
        var ignoring = generator.GenerateMergeIntoScript(description, "#s", ignoreUpdateFields: ["Amount", "Qty"]);
        var only = generator.GenerateMergeIntoScript(description, "#s", onlyFieldsForUpdate: ["Amount"]);
        var none = generator.GenerateMergeIntoScript(description, "#s", onlyFieldsForUpdate: []);
        var delete = generator.GenerateDeleteScript(new SqlQueryDescription
        {
            FromTableName = "Orders",
            WhereCondition = new() { Operator = SqlWhereConditionOperator.Lte, Values = [new() { Column = "Id" }, new() { Value = "3" }] }
        });

        Assert.StartsWith("MERGE INTO Orders AS T \r\nUSING #s AS S \r\nON T.[Id] = S.[Id] \r\nWHEN MATCHED THEN \r\n" +
            "    UPDATE SET T.[OrderName] = S.[OrderName],\r\n       T.[Created] = S.[Created],\r\n       T.[Note] = S.[Note] \r\n" +
            "WHEN NOT MATCHED THEN \r\n    INSERT ( [Id],\r\n       [OrderName],\r\n       [Amount],", ignoring);
        // Each merge script ends by dropping its source table #s.
        Assert.EndsWith("S.[Note]  ); \r\nDROP TABLE #s;", ignoring);
        Assert.Contains("WHEN MATCHED THEN \r\n    UPDATE SET T.[Amount] = S.[Amount] \r\nWHEN NOT MATCHED", only);
        Assert.DoesNotContain("WHEN MATCHED", none);
        // The blank line after WHERE is part of the generator's output for a single condition.
        Assert.Equal("DELETE \nFROM Orders\nWHERE\n\n    [Id]<=3", Lf(delete));
    }
}
