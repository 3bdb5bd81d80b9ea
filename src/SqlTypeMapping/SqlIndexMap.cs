/*
 * Describes one index for the class: an optional name and its columns, each with a descending
 * flag. Instances are created through SqlClassMap.AddIndexMap, which also keeps them in its index
 * list.
 */
namespace Alsano.SqlUtils.SqlTypeMapping
{

    public class SqlIndexMap<TClass>
    {
        private SqlClassMap<TClass> _sqlClassMap;

        internal SqlIndexMap(SqlClassMap<TClass> sqlClassMap)
        {
            _sqlClassMap = sqlClassMap;
        }

        public string? IndexName { get; private set; }
        public Dictionary<string, bool>? Fields { get; private set; }

        public SqlIndexMap<TClass> MapName(string indexName)
        {
            IndexName = indexName;
            return this;
        }

        public SqlIndexMap<TClass> MapProperty<TMember>(System.Linq.Expressions.Expression<Func<TClass, TMember>> propertyLambda, bool isDesc = false)
        {
            var name = ExpressionUtils.GetMemberInfoFromLambda(propertyLambda).Name;
            var fieldMap = _sqlClassMap.GetFieldMap(name);

            // The key is the mapped column name when set, otherwise the property name.
            return MapProperty(fieldMap?.Name ?? name, isDesc);
        }

        public SqlIndexMap<TClass> MapProperty(string memberName, bool isDesc = false)
        {
            Fields ??= [];            
            // Mapping a column again replaces its flag rather than adding a second entry; Fields
            // stays null until the first call.
            Fields[memberName] = isDesc;
            return this;
        }
    }
}
