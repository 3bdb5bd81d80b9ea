/*
 * Records an order value per column, keyed by the mapped column name when the field map has one,
 * otherwise the property name.
 */
namespace Alsano.SqlUtils.SqlTypeMapping
{
    public class SqlColumnOrderMap<TClass>
    {
        private SqlClassMap<TClass> _sqlClassMap;        
        private int _order = -1023;

        public SqlColumnOrderMap(SqlClassMap<TClass> sqlClassMap)
        {
            _sqlClassMap = sqlClassMap;
        }

        public Dictionary<string, int>? Fields { get; private set; }

        public SqlColumnOrderMap<TClass> MapProperty<TMember>(System.Linq.Expressions.Expression<Func<TClass, TMember>> propertyLambda, bool isLast = false)
        {
            var name = ExpressionUtils.GetMemberInfoFromLambda(propertyLambda).Name;
            var fieldMap = _sqlClassMap.GetFieldMap(name);

            return MapProperty(fieldMap?.Name ?? name, isLast);
        }

        public SqlColumnOrderMap<TClass> MapProperty(string memberName, bool isLast = false)
        {
            this.Fields ??= [];
            // Each call takes the next counter value, starting at -1023, and isLast adds 2048. For
            // example, calls for A, B, then C with isLast give -1023, -1022 and 1027.
            Fields[memberName] = _order++ + (isLast ? 2048 : 0);
            return this;
        }
    }
}
