/*
 * Keeps per-class mapping settings. There is one SqlFieldMap per public property, keyed by
 * property name and seeded from SqlFieldMapAttribute, plus a primary key map, index maps and a
 * column order map that hold back-references to this class map. Callers fetch field maps by
 * property name or lambda and configure them in place.
 */
namespace Alsano.SqlUtils.SqlTypeMapping;

public class SqlClassMap<TClass>
{              
    public string Name { get; set; }

    private Dictionary<string, SqlFieldMap> _memberMaps = [];
    private SqlPrimaryKeyMap<TClass> _primaryKeyMap;
    private List<SqlIndexMap<TClass>> _indexesMaps = [];
    private SqlColumnOrderMap<TClass> _columnOrderMap;

    public SqlClassMap()
    {        
        _primaryKeyMap = new SqlPrimaryKeyMap<TClass>(this);
        _columnOrderMap = new SqlColumnOrderMap<TClass>(this);
        var classType = typeof(TClass);
        var propertyInfos = classType.GetProperties();
        foreach (var propertyInfo in propertyInfos)
        {
            // An attribute Name becomes the column name, and Ignored drops the property from
            // GetPropertiesNames; without the attribute the field map keeps its defaults.
            _memberMaps[propertyInfo.Name] = new SqlFieldMap(propertyInfo);

            var attribute = (SqlFieldMapAttribute?)propertyInfo.GetCustomAttributes(typeof(SqlFieldMapAttribute), true).FirstOrDefault();
            if (attribute != null)
            {
                if(!string.IsNullOrEmpty(attribute.Name)) {
                    _memberMaps[propertyInfo.Name].SetName(attribute.Name);
                }

                if (attribute.Ignored) {
                    _memberMaps[propertyInfo.Name].SetIgnored(true);
                }
            }
        }
    }

    public List<string> GetPropertiesNames(bool includeIgnore = false)
    {
        // Sorted by ColumnOrder; properties with equal values keep their relative order because
        // OrderBy is stable.
        return _memberMaps
            .Where(x => includeIgnore || !x.Value.Ignored)
            .OrderBy(x => x.Value.ColumnOrder)
            .Select(x => x.Key)
            .ToList();
    }

    public List<string> GetPrimaryKeyPropertiesNames() {
        // FieldsToPropertyNames is created only by a primary key MapProperty call, so a key must
        // be mapped before this runs. The result follows ColumnOrder, not the order in which keys
        // were mapped.
        var primaryKeyNames = _primaryKeyMap.FieldsToPropertyNames.Values.ToList();
        return _memberMaps
            .Where(x => primaryKeyNames.Contains(x.Value.PropertyInfo.Name))
            .OrderBy(x => x.Value.ColumnOrder)
            .Select(x => x.Key)
            .ToList();
    }

    public SqlFieldMap? GetFieldMap(string propertyName) {
        _memberMaps.TryGetValue(propertyName, out var value);
        return value;
    }

    public SqlFieldMap MapProperty<TMember>(System.Linq.Expressions.Expression<Func<TClass, TMember>> propertyLambda) {
        var name = ExpressionUtils.GetMemberInfoFromLambda(propertyLambda).Name;
        return MapProperty(name);        
    }

    public SqlPrimaryKeyMap<TClass> GetPrimaryKeyMap() {
        return _primaryKeyMap;
    }

    public SqlIndexMap<TClass> AddIndexMap() {
        var value = new SqlIndexMap<TClass>(this);
        _indexesMaps.Add(value);
        return value;
    }    

    public SqlColumnOrderMap<TClass> GetColumnOrderMap() {
        return _columnOrderMap;
    }

    public List<SqlIndexMap<TClass>> GetInsexesMap() {
        return _indexesMaps.ToList();
    }

    /// <summary>
    /// Returns the existing field map, or null for an unknown name; it never adds one.
    /// </summary>
    public SqlFieldMap? MapProperty(string propertyName)
    {
        _memberMaps.TryGetValue(propertyName, out var value);
        return value;
    }
}
