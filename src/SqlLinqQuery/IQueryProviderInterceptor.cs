/*
 * Contract for a callback that receives query text through OnQuery.
 */
namespace Alsano.SqlUtils.SqlLinqQuery
{
    public interface IQueryProviderInterceptor
    {
        void OnQuery(string text);
    }

}
