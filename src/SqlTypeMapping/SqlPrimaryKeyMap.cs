/*
 * Describes the primary key: an optional constraint name, each key column with a descending flag,
 * and a map from column name back to property name. SqlClassMap.GetPrimaryKeyPropertiesNames reads
 * that map to find the key properties.
 */
namespace Alsano.SqlUtils.SqlTypeMapping
{
    public class SqlPrimaryKeyMap<TClass>
    {
        private SqlClassMap<TClass> _sqlClassMap;        

        internal SqlPrimaryKeyMap(SqlClassMap<TClass> sqlClassMap)
        {
            _sqlClassMap = sqlClassMap;
        }

        public string? ConstraintName { get; private set; }
        public Dictionary<string, bool>? Fields { get; private set; }
        public Dictionary<string, string>? FieldsToPropertyNames { get; private set; }

        public SqlPrimaryKeyMap<TClass> MapName(string constraintName)
        {
            ConstraintName = constraintName;
            return this;
        }

        public SqlPrimaryKeyMap<TClass> MapProperty<TMember>(System.Linq.Expressions.Expression<Func<TClass, TMember>> propertyLambda, bool isDesc = false)
        {
            var name = ExpressionUtils.GetMemberInfoFromLambda(propertyLambda).Name;
            var fieldMap = _sqlClassMap.GetFieldMap(name);

            // Passes the property name too, so a column renamed through SetName still maps back to
            // its property.
            return MapProperty(fieldMap?.Name ?? name, isDesc, name);
        }

        public SqlPrimaryKeyMap<TClass> MapProperty(string fieldName, bool isDesc = false, string? propertyName = null)
        {
            Fields ??= [];
            FieldsToPropertyNames ??= [];

            Fields[fieldName] = isDesc;
            // With the string overload and no property name, the column name is taken as the
            // property name.
            FieldsToPropertyNames[fieldName] = propertyName ?? fieldName;
            return this;
        }

    }
}
