/*
 * Logical and comparison operators for conditions; NA, value zero, is the default.
 */
namespace Alsano.SqlUtils.SqlDescriptions
{
    public enum SqlWhereConditionOperator
    {
        NA,
        And,
        Or,
        Not,
        Eq,
        Ne,
        Gt,
        Gte,
        Lt,
        Lte,
        In
    }
}
