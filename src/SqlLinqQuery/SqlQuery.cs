/*
 * A queryable that holds only a provider and an expression tree. LINQ operators call the
 * provider's CreateQuery, which yields new SqlQuery instances over the extended tree. Nothing runs
 * until enumeration, when the whole tree goes to the provider's Execute. GetQueryText exposes the
 * SQL the provider would generate without running it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Alsano.SqlUtils.SqlLinqQuery
{
    public class SqlQuery<T> : IOrderedQueryable<T>, ISqlQuery
    {
        private BaseQueryProvider _provider;
        private Expression _expression;

        public SqlQuery(BaseQueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            _provider = provider;
            // A root query's expression is a constant referring to this instance, so the
            // translator sees it as the source at the bottom of every tree built on it.
            _expression = Expression.Constant(this);
        }

        public SqlQuery(BaseQueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // Rejects expressions whose type is not IQueryable<T>, for example a scalar expression
            // produced by Count.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            _provider = provider;
            _expression = expression;
        }

        Expression IQueryable.Expression
        {
            get { return _expression; }
        }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return _provider; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Each enumeration calls Execute again and so reruns the SQL. The provider must return
            // an IEnumerable<T> for a sequence-typed expression.
            return ((IEnumerable<T>)_provider.Execute(_expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_provider.Execute(_expression)).GetEnumerator();
        }

        public string GetQueryText()
        {
            return _provider.GetQueryText(_expression);
        }
    }
}
