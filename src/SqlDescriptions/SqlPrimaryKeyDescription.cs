/*
 * Describes a primary key constraint by its name, with a dictionary keyed by field name that holds
 * a bool for each field.
 */
using System.Collections.Generic;
namespace Alsano.SqlUtils.SqlDescriptions;

public class SqlPrimaryKeyDescription
{
    public string ConstraintName { get; set; }
    public Dictionary<string, bool> Fields { get; set; }
}
