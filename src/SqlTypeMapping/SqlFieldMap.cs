/*
 * Holds per-property mapping settings. SqlFieldMapAttribute sets the column name and ignored flag
 * on a property, and SqlFieldMap stores those plus SQL type, length, digits, nullability, default
 * and column order, each set through chained setters that return the same instance.
 */
using System.Data;
using System.Reflection;

namespace Alsano.SqlUtils.SqlTypeMapping;

public class SqlFieldMapAttribute : Attribute
{
    public string? Name { get; set; }
    public bool Ignored { get; set; }
}

public class SqlFieldMap
{
    /// <summary>
    /// Columns count as nullable unless SetIsNullable(false) is called; the other settings stay
    /// null until set.
    /// </summary>
    public bool IsNullable { get; private set; } = true;

    public SqlFieldMap(PropertyInfo propertyInfo)
    {
        PropertyInfo = propertyInfo;
    }

    public PropertyInfo PropertyInfo { get; private set; }
    public string? Name { get; private set; }
    public bool Ignored { get; private set; }
    public SqlDbType? SqlType { get; private set; }    
    public int? Length { get; private set; }
    public int? Digits { get; private set; }
    public string? DefaultValue { get; private set; }
    /// <summary>
    /// Only code in this assembly can set ColumnOrder; it starts at 0.
    /// </summary>
    public int ColumnOrder { get; internal set; }

    public SqlFieldMap SetName(string value)
    {
        Name = value;
        return this;
    }

    public SqlFieldMap SetIgnored(bool value = true)
    {
        Ignored = value;
        return this;
    }

    public SqlFieldMap SetSqlType(SqlDbType value)
    {
        SqlType = value;
        return this;
    }

    public SqlFieldMap SetIsNullable(bool value = true)
    {
        IsNullable = value;
        return this;
    }

    public SqlFieldMap SetLength(int value)
    {
        Length = value;
        return this;
    }

    public SqlFieldMap SetDigits(int value)
    {
        Digits = value;
        return this;
    }

    public SqlFieldMap SetDefaultValue(string value)
    {
        DefaultValue = value;
        return this;
    }    
}
