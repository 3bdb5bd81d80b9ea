/*
 * The four join kinds; Inner, value zero, is the default.
 */
namespace Alsano.SqlUtils.SqlDescriptions
{
    public enum SqlJoinType
    {
        Inner,
        Full,
        Left,
        Right
    }
}
