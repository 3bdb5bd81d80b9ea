/*
 * Gives a typed table over records of T. Init builds a SqlClassMap from T's public properties,
 * lets a subclass adjust it through OnClassMapCreating, and turns the result into the
 * SqlTableDescription that the generated scripts read. Records are flattened into DataTables whose
 * columns follow the class map's column order; these feed the base bulk upsert or a temporary key
 * table. Id lookups and id deletes load the keys into a temporary table on an open connection and
 * then run a generated script naming that table. LINQ queries and predicate deletes go through a
 * SqlQueryTranslator bound to this table.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlLinqQuery;
using Alsano.SqlUtils.SqlTypeMapping;

namespace Alsano.SqlUtils.SqlTable;

public abstract class BaseSqlTable<T> : BaseSqlTable
{    
    /// <summary>
    /// To be used in projects where the code for development and production are different.
    /// Calling Init will populate SqlClassMap and then SqlTableDescription.
    /// </summary>
    public SqlClassMap<T> ClassMap { get; private set; }

    /// <summary>
    /// Each provider that AsQueryable creates takes the value current at that call, so a later
    /// change affects only queryables created afterwards.
    /// </summary>
    public IQueryProviderInterceptor QueryInterceptor { get; set; }

    public BaseSqlTable(string connectionString) : base(connectionString)
    {
    }

    /// <summary>
    /// Call the Init method to populate the SqlClassMap using the TableDescriptionGenerator
    /// </summary>
    /// <param name="tableDescriptionGenerator"></param>
    public void Init(TableDescriptionGenerator? tableDescriptionGenerator = null) {
        // The order matters. The generator is set first because the conversions later ask it for
        // field lengths, and the description is generated only after OnClassMapCreating has
        // configured the map. ClassMap stays unset until Init runs, so the conversion and id
        // methods need Init first.
        this.TableDescriptionGenerator = tableDescriptionGenerator ?? new TableDescriptionGenerator();
        this.ClassMap = new SqlClassMap<T>();
        OnClassMapCreating(ClassMap);
        this.SetTableDescription(this.TableDescriptionGenerator.GenerateTableDescription<T>(ClassMap));
    }

    /// <summary>
    /// Hook for subclasses to configure the freshly reflected map; the default leaves it as read
    /// from properties and attributes.
    /// </summary>
    public virtual void OnClassMapCreating(SqlClassMap<T> classMap) { }

    public IQueryable<T> AsQueryable() {
        // Each call builds a new query and provider over the connection string.
        return new SqlQuery<T>(new SqlQueryProvider(_connectionString, new SqlQueryTranslator<T>(this)) { QueryInterceptor = this.QueryInterceptor });
    }

    public DataTable ConvertToDataTable(IList<T> records)
    {    
        // Ignored properties are left out, and the rest come in ColumnOrder order, which fixes the
        // DataTable column order.
        var propertyNames = ClassMap.GetPropertiesNames();
        return ConvertToDataTable<T>(records, propertyNames);
    }

    public DataTable ConvertPrimaryKeysToDataTable<ID>(IList<ID> records) {
        // Key values come from a separate type ID, so their properties are looked up by name on ID
        // rather than through T's PropertyInfo.
        var propertyNames = ClassMap.GetPrimaryKeyPropertiesNames();
        return ConvertToDataTable(records, propertyNames, false);
    }

    /// <summary>
    /// Builds one nullable column per name, named by the mapped column name when set, then one row
    /// per record with values in the same order as the columns.
    /// </summary>
    private DataTable ConvertToDataTable<TR>(IList<TR> records, List<string> propertiesNames, bool useFieldMapPropertyInfo = true) {
        DataTable destTable = new DataTable();
        foreach (var columnName in propertiesNames)
        {
            var fieldMap = ClassMap.GetFieldMap(columnName);
            var columnInfo = new DataColumn(fieldMap.Name ?? columnName);
            columnInfo.AllowDBNull = true;
            Type columnType = TypeUtils.GetUnderlyingType(fieldMap.PropertyInfo.PropertyType);
            columnInfo.DataType = columnType;
            destTable.Columns.Add(columnInfo);
        }

        foreach (var record in records)
        {
            object[] values = new object[propertiesNames.Count];
            var columnIndex = 0;
            foreach(var propertyName in propertiesNames) {
                var fieldMap = ClassMap.GetFieldMap(propertyName);
                var propertyInfo = fieldMap.PropertyInfo;
                if (!useFieldMapPropertyInfo) {
                    // For key records, e.g. an ID type with a property named Id, the value is read
                    // from ID's property of that same name.
                    propertyInfo = typeof(TR).GetProperty(propertyName)!;
                }
                var value = propertyInfo.GetValue(record, null);
                var length = this.TableDescriptionGenerator.GetFieldLength(fieldMap);
                // Strings longer than the column length are truncated. For example, with length
                // 10, "abcdefghijkl" becomes "abcdefghij". A length of 0 is (MAX) and cuts nothing.
                if (value != null && value.GetType() == typeof(string) && length > 0 && length < ((string)value).Length) {         
                    value = value.ToString().Substring(0, length);
                }

                values[columnIndex] = value;
                columnIndex++;
            }                    
            destTable.Rows.Add(values);
        }

        return destTable;
    }

    public void BulkUpsert(IList<T> list, HashSet<string>? ignoreFieldsForUpdate = null, HashSet<string>? onlyFieldsForUpdate = null) {
        var dataTable = ConvertToDataTable(list);
        base.BulkUpsert(dataTable, ignoreFieldsForUpdate, onlyFieldsForUpdate);
    }

    public List<T> GetByIds<ID>(List<ID> ids) {
        using (var conn = new SqlConnection()) {
            conn.ConnectionString = _connectionString;            
            conn.Open();
            // The ## prefix makes a global temporary table, which other sessions can see while
            // conn stays open; Execute is given only the connection string, not conn. The tick
            // count keeps names from separate calls apart.
            string tmpTableName = $"##{SqlTableDescription.Name}_{DateTime.UtcNow.Ticks}";
            SqlCommandReader.InsertIntoTempTable(ConvertPrimaryKeysToDataTable<ID>(ids), tmpTableName, conn, SqlTableDescription, true);
            var sqlText = new ScriptsGenerator().GenerateGetByIdsScript(SqlTableDescription, tmpTableName);
            return SqlCommandReader.Execute<T>(_connectionString, sqlText);
        }
    }

    public int DeleteByQuery(Expression<Func<T, bool>> predicate) {
        // Translates the predicate into a delete statement for this table and returns the number
        // of rows removed, with a 300 second timeout.
        var translator = new SqlQueryTranslator<T>(this);
        var sqlStatement = translator.TranslateDelete(predicate);
        var sqlString = new ScriptsGenerator().GenerateDeleteScript(sqlStatement);
        using (var conn = new SqlConnection()) {
            conn.ConnectionString = _connectionString;
            using (var command = new SqlCommand(sqlString, conn)) {
                conn.Open();
                command.CommandTimeout = 300;
                return command.ExecuteNonQuery();
            }
        }
    }

    public int DeleteByIds<ID>(List<ID> ids)
    {        
        using (var conn = new SqlConnection()) {
            conn.ConnectionString = _connectionString;            
            conn.Open();
            // Here the delete runs on the same open connection that filled the temporary table.
            string tmpTableName = $"##{SqlTableDescription.Name}_{DateTime.UtcNow.Ticks}";
            SqlCommandReader.InsertIntoTempTable(ConvertPrimaryKeysToDataTable<ID>(ids), tmpTableName, conn, SqlTableDescription, true);
            var sqlText = new ScriptsGenerator().GenerateDeleteByIdsScript(SqlTableDescription, tmpTableName);
            using (var command = new SqlCommand(sqlText, conn)) {
                command.CommandTimeout = 300;
                return command.ExecuteNonQuery();
            }
        }
    }
}
