/*
 * Contract for turning a LINQ expression tree into a SqlQueryDescription.
 */
using System.Linq.Expressions;
using Alsano.SqlUtils.SqlDescriptions;

namespace Alsano.SqlUtils.SqlLinqQuery
{
    public interface ISqlQueryTranslator
    {
        SqlQueryDescription Translate(Expression expression);
    }
}
