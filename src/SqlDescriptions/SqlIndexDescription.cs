/*
 * Describes a table index by its name and whether it is unique, with a dictionary keyed by field
 * name that holds a bool for each field.
 */
using System.Collections.Generic;
namespace Alsano.SqlUtils.SqlDescriptions;

public class SqlIndexDescription
{
    public string IndexName { get; set; }
    public Dictionary<string,bool> Fields { get; set; }
    public bool IsUnique { get; set; }
}
