// Stand-in for SQL Server (see Program.cs): value conversion, comparison and arithmetic.
using System.Data;
using System.Globalization;

namespace SqlServerStandIn;

/// <summary>
/// Strings compare ordinally without case after trailing spaces are trimmed, while SQL Server
/// compares them by the collation of the column or database, so accented letters and symbols can
/// sort differently.
/// </summary>
public static class Values
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static bool IsApproximate(object value) => value is double or float;

    public static bool IsNumber(object value) => value is int or long or short or byte or decimal or double or float or bool;

    public static string Text(object value) => value switch
    {
        null => null,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Invariant),
        Guid g => g.ToString().ToUpperInvariant(),
        IFormattable f => f.ToString(null, Invariant),
        _ => value.ToString(),
    };

    /// <summary>The value as the CLR type that stores the SQL type: Int as int, Decimal rounded to its scale, and so on.</summary>
    public static object Coerce(object value, SqlType type)
    {
        if (value == null)
            return null;
        try
        {
            if (value is string s && !type.IsString)
                value = type.Db switch
                {
                    SqlDbType.UniqueIdentifier => Guid.Parse(s),
                    SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.Date => DateTime.Parse(s, Invariant),
                    SqlDbType.Float or SqlDbType.Real => double.Parse(s, Invariant),
                    _ => decimal.Parse(s.Trim(), NumberStyles.Float, Invariant),
                };
            return type.Db switch
            {
                SqlDbType.Int => Convert.ToInt32(value),
                SqlDbType.BigInt => Convert.ToInt64(value),
                SqlDbType.SmallInt => Convert.ToInt16(value),
                SqlDbType.TinyInt => Convert.ToByte(value),
                SqlDbType.Bit => Convert.ToDecimal(value) != 0,
                SqlDbType.Decimal => Math.Round(Convert.ToDecimal(value), type.Scale, MidpointRounding.AwayFromZero),
                SqlDbType.Float => Convert.ToDouble(value),
                SqlDbType.Real => Convert.ToSingle(value),
                SqlDbType.Date => ((DateTime)value).Date,
                SqlDbType.DateTime or SqlDbType.DateTime2 => (DateTime)value,
                SqlDbType.UniqueIdentifier => (Guid)value,
                SqlDbType.NChar or SqlDbType.Char => Text(value).PadRight(type.Length),
                _ => Text(value),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{Text(value)}' to data type {type}.");
        }
    }

    /// <summary>The SQL type that a computed value is sent as.</summary>
    public static SqlType TypeOf(object value) => value switch
    {
        int => new SqlType(SqlDbType.Int),
        long => new SqlType(SqlDbType.BigInt),
        short => new SqlType(SqlDbType.SmallInt),
        byte => new SqlType(SqlDbType.TinyInt),
        bool => new SqlType(SqlDbType.Bit),
        decimal d => new SqlType(SqlDbType.Decimal, 0, 38, (byte)d.Scale),
        double => new SqlType(SqlDbType.Float),
        float => new SqlType(SqlDbType.Real),
        DateTime => new SqlType(SqlDbType.DateTime2, 0, 0, 7),
        Guid => new SqlType(SqlDbType.UniqueIdentifier),
        string s => new SqlType(SqlDbType.NVarChar, s.Length > 4000 ? -1 : 4000),
        _ => new SqlType(SqlDbType.Int),
    };

    /// <summary>Compares two non-null values; a string against another type is converted to that type first.</summary>
    public static int Compare(object a, object b)
    {
        if (a is string && b is not string)
            a = Coerce(a, TypeOf(b));
        else if (b is string && a is not string)
            b = Coerce(b, TypeOf(a));
        if (a is string sa && b is string sb)
            return string.Compare(sa.TrimEnd(), sb.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        if (IsNumber(a) && IsNumber(b))
            return IsApproximate(a) || IsApproximate(b) ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)) : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
        return ((IComparable)a).CompareTo(b);
    }

    /// <summary>Compares for ORDER BY, where NULL comes first.</summary>
    public static int Order(object a, object b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Compare(a, b);

    public static object Arithmetic(string op, object a, object b)
    {
        if (a == null || b == null)
            return null;
        if (op == "Add" && (a is string || b is string))
            return Text(a) + Text(b);
        // Float or real division by zero gives infinity or NaN here, while SQL Server raises error
        // 8134 for these types too.
        if (IsApproximate(a) || IsApproximate(b))
        {
            double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
            return op switch { "Add" => x + y, "Subtract" => x - y, "Multiply" => x * y, "Divide" => x / y, _ => x % y };
        }
        if (Convert.ToDecimal(b) == 0 && op is "Divide" or "Modulo")
            throw new SqlError(8134, "Divide by zero error encountered.");
        if (a is decimal || b is decimal)
        {
            decimal x = Convert.ToDecimal(a), y = Convert.ToDecimal(b);
            return op switch { "Add" => x + y, "Subtract" => x - y, "Multiply" => x * y, "Divide" => x / y, _ => x % y };
        }
        long l = Convert.ToInt64(a), r = Convert.ToInt64(b);
        long result = op switch { "Add" => l + r, "Subtract" => l - r, "Multiply" => l * r, "Divide" => l / r, _ => l % r };
        // An int result outside the int range is returned as a long here, while SQL Server raises
        // an arithmetic overflow error for int operands.
        return a is long || b is long || result is > int.MaxValue or < int.MinValue ? result : (int)result;
    }
}
