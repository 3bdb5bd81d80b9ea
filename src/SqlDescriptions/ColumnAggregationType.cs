/*
 * Aggregation kinds for a column; NA, value zero, is the default.
 */
namespace Alsano.SqlUtils.SqlDescriptions
{
    public enum ColumnAggregationType
    {
        NA,
        Sum,
        Count,
        Avg,
        Min,
        Max,
        First,
        Last
    }
}
