/*
 * Translates an expression tree with the injected ISqlQueryTranslator into a SqlQueryDescription,
 * which ScriptsGenerator turns into SQL text. Execute runs that text through SqlCommandReader
 * after passing it to the optional interceptor. It returns either the whole list or only its first
 * row.
 */
using Alsano.SqlUtils.Helpers;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlTypeMapping;
using System;
using System.Linq.Expressions;

namespace Alsano.SqlUtils.SqlLinqQuery
{
    public class SqlQueryProvider : BaseQueryProvider
    {
        private readonly string _connectionString;
        private readonly ISqlQueryTranslator _queryTranslator;
        public SqlQueryProvider(string connectionString, ISqlQueryTranslator queryTranslator)
        {
            _connectionString = connectionString;
            _queryTranslator = queryTranslator;
        }

        public override SqlQueryDescription GetQueryDescription(Expression expression)
        {
            return _queryTranslator.Translate(expression);
        }

        public override string GetQueryText(Expression expression)
        {
            var queryDesc = _queryTranslator.Translate(expression);
            return new ScriptsGenerator().GenerateQueryScript(queryDesc);
        }

        public override object Execute(Expression expression)
        {
            Type elementType = TypeUtils.GetElementType(expression.Type, out bool isEnumerable);
            // GetQueryText translates the expression again, so every Execute call repeats the full
            // translation.
            string sqlCommandText = GetQueryText(expression);

            // The interceptor is optional and sees the final SQL before it is sent.
            QueryInterceptor?.OnQuery(sqlCommandText);

            var result = SqlCommandReader.Execute(_connectionString, elementType, sqlCommandText);

            // isEnumerable comes from TypeUtils.GetElementType on the expression type. A sequence
            // gets the whole list; otherwise the first row is returned, or null when no rows came
            // back.
            if (isEnumerable)
            {
                return result;
            }

            return result.Count > 0 ? result[0] : null;
        }
    }
}
