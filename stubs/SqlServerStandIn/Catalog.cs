// Stand-in for SQL Server (see Program.cs): the in-memory catalog of databases, tables and rows.
using System.Data;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>A column type; Length is in characters, -1 for (MAX).</summary>
public record SqlType(SqlDbType Db, int Length = 0, byte Precision = 0, byte Scale = 0)
{
    public bool IsString => Db is SqlDbType.NVarChar or SqlDbType.NChar or SqlDbType.VarChar or SqlDbType.Char;
    public bool IsUnicode => Db is SqlDbType.NVarChar or SqlDbType.NChar;

    /// <summary>The type a ScriptDom data type names, such as [NVARCHAR](20), decimal(18,2) or varchar(max).</summary>
    public static SqlType From(DataTypeReference reference)
    {
        var parameters = (reference as ParameterizedDataTypeReference)?.Parameters ?? [];
        int Parameter(int i, int otherwise) => i >= parameters.Count ? otherwise : parameters[i] is MaxLiteral ? -1 : int.Parse(parameters[i].Value);
        var name = (reference as SqlDataTypeReference)?.SqlDataTypeOption.ToString() ?? reference.Name.BaseIdentifier.Value;
        // Types outside this list, such as money or varbinary, fail here with 2715, though SQL
        // Server holds them.
        var db = name.ToLowerInvariant() switch
        {
            "numeric" => SqlDbType.Decimal,
            "float" when Parameter(0, 53) <= 24 => SqlDbType.Real,
            var other => Enum.TryParse<SqlDbType>(other, true, out var parsed) && parsed is SqlDbType.BigInt or SqlDbType.Int or SqlDbType.SmallInt or SqlDbType.TinyInt
                or SqlDbType.Bit or SqlDbType.Decimal or SqlDbType.Float or SqlDbType.Real or SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.Date
                or SqlDbType.UniqueIdentifier or SqlDbType.NVarChar or SqlDbType.NChar or SqlDbType.VarChar or SqlDbType.Char
                ? parsed : throw new SqlError(2715, $"Cannot find data type {name}: the stand-in does not hold it."),
        };
        return db switch
        {
            SqlDbType.Decimal => new SqlType(db, 0, (byte)Parameter(0, 18), (byte)Parameter(1, 0)),
            SqlDbType.DateTime2 => new SqlType(db, 0, 0, (byte)Parameter(0, 7)),
            SqlDbType.NVarChar or SqlDbType.VarChar => new SqlType(db, Parameter(0, 30)),
            SqlDbType.NChar or SqlDbType.Char => new SqlType(db, Parameter(0, 1)),
            _ => new SqlType(db),
        };
    }

    public override string ToString() => Db.ToString().ToLowerInvariant() + (Db == SqlDbType.Decimal ? $"({Precision},{Scale})" : IsString ? $"({(Length < 0 ? "max" : Length)})" : "");
}

public class Column
{
    public string Name { get; set; }
    public SqlType Type { get; set; }
    public bool Nullable { get; set; } = true;
    public ScalarExpression Default { get; set; }
    public string DefaultName { get; set; }
}

public class Table
{
    public string Name { get; set; }
    public int Id { get; set; }
    public List<Column> Columns { get; set; } = [];
    public string PrimaryKeyName { get; set; }
    public List<string> PrimaryKey { get; set; } = [];
    public Dictionary<string, List<string>> Indexes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<object[]> Rows { get; set; } = [];

    public int IndexOf(string column) => Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
}

public class Database
{
    public string Name { get; set; }
    public int Id { get; set; }
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>An error the stand-in reports to the client with SQL Server's number.</summary>
public class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}
