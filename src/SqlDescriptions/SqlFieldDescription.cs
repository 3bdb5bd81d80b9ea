/*
 * Describes one table column: its name and alias, SqlDbType, Length and Digits, a nullable flag
 * that starts as true, a default value and its column order.
 */
using System.Data;
namespace Alsano.SqlUtils.SqlDescriptions;

public class SqlFieldDescription
{
    public string Name { get; set; }
    public string NameAlias { get; set; }
    public SqlDbType SqlType {get;set;}
    public int Length { get; set; }
    public int Digits { get; set; }
    public bool IsNullable { get; set; } = true;
    public string DefaultValue { get; set; }
    public int ColumnOrder { get; set; }
    
}
