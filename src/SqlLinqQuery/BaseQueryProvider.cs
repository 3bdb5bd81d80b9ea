/*
 * Bridges LINQ's IQueryProvider to a few abstract members that subclasses implement. CreateQuery
 * wraps any expression in a SqlQuery bound to this provider. Both Execute overloads forward to the
 * single abstract Execute, so a subclass supplies only translation, query text and execution.
 */
using Alsano.SqlUtils.SqlDescriptions;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Alsano.SqlUtils.SqlLinqQuery
{
    public abstract class BaseQueryProvider : IQueryProvider
    {
        public IQueryProviderInterceptor QueryInterceptor { get; set; }

        protected BaseQueryProvider()
        {
        }

        IQueryable<S> IQueryProvider.CreateQuery<S>(Expression expression)
        {
            return new SqlQuery<S>(this, expression);
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            Type elementType = TypeUtils.GetElementType(expression.Type, out bool isEnumerable);
            try
            {
                // The non-generic overload builds SqlQuery<elementType> by reflection. A
                // constructor exception, such as the ArgumentOutOfRangeException for a mismatched
                // expression type, arrives wrapped in TargetInvocationException, so the inner
                // exception is rethrown to surface the real error.
                return (IQueryable)Activator.CreateInstance(typeof(SqlQuery<>).MakeGenericType(elementType), new object[] { this, expression });
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw tie.InnerException;
            }
        }

        public abstract SqlQueryDescription GetQueryDescription(Expression expression);
        public abstract string GetQueryText(Expression expression);

        S IQueryProvider.Execute<S>(Expression expression)
        {
            // Execute returns object, so the cast to S relies on the subclass producing a value of
            // the type the caller asked for.
            return (S)this.Execute(expression);
        }

        object IQueryProvider.Execute(Expression expression)
        {
            return this.Execute(expression);
        }

        public abstract object Execute(Expression expression);
    }
}
