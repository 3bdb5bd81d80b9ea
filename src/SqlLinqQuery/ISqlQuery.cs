/*
 * Contract for objects that can give their query text as a string.
 */
namespace Alsano.SqlUtils.SqlLinqQuery
{
    public interface ISqlQuery
    {
        string GetQueryText();
    }
}
