using System.Linq.Expressions;

namespace Alsano.SqlUtils.Helpers
{
    public static class ExpressionUtilities
    {
        /// <summary>
        /// Evaluates an expression in which no lambda parameter occurs (a constant, a captured
        /// variable, a static member, a chain of members, a method call) and returns its value.
        /// </summary>
        public static object? GetValue(Expression expression)
        {
            if (expression is ConstantExpression constantExpression)
            {
                return constantExpression.Value;
            }

            return Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile()();
        }
    }
}
