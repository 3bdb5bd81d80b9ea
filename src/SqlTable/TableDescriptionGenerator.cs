/*
 * Builds a SqlTableDescription for a CLR type from a SqlClassMap, choosing each column's
 * SqlDbType, length and digits. Per-instance maps are copied from static, process-wide defaults
 * when the instance is constructed. Later static changes therefore don't reach existing
 * generators, and the fluent Set methods change only their own instance. GenerateTableDescription
 * walks the map's property names, skips ignored ones, and lets explicit field settings override
 * the type-derived values. It then adds the primary key and index descriptions.
 */
using Alsano.SqlUtils.SqlDescriptions;
using Alsano.SqlUtils.SqlLinqQuery;
using Alsano.SqlUtils.SqlTypeMapping;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Alsano.SqlUtils.SqlTable
{
    public class TableDescriptionGenerator
    {
        /// <summary>
        /// Keys are the types looked up after TypeUtils.GetUnderlyingType. A type not listed here,
        /// such as Double, gets default(SqlDbType) from TryGetValue, which is BigInt.
        /// </summary>
        private static Dictionary<Type, SqlDbType> _defaultFieldsTypeMap = new Dictionary<Type, SqlDbType>()
        {
            {typeof(Int32), SqlDbType.Int},
            {typeof(String), SqlDbType.NVarChar},
            {typeof(Decimal), SqlDbType.Decimal},
            {typeof(DateTime), SqlDbType.DateTime2},
            {typeof(Boolean), SqlDbType.Bit},
            {typeof(Guid), SqlDbType.UniqueIdentifier}
        };

        /// <summary>
        /// A SqlDbType not listed here gets length 0 from the lookups.
        /// </summary>
        private static Dictionary<SqlDbType, int> _defaultFieldsLengthMap = new Dictionary<SqlDbType, int>()
        {
            {SqlDbType.Char , 50 },
            {SqlDbType.NChar , 50 },
            {SqlDbType.VarChar , 50 },
            {SqlDbType.NVarChar , 50 },
            {SqlDbType.Decimal , 18 }
        };

        /// <summary>
        /// With both maps, an unconfigured Decimal column gets Length 18 and Digits 6; other types
        /// get Digits 0.
        /// </summary>
        private static Dictionary<SqlDbType, int> _defaultFieldsDigitsMap = new Dictionary<SqlDbType, int>()
        {
            {SqlDbType.Decimal , 6 }
        };
        private Dictionary<Type, SqlDbType> _fieldsTypeMap;
        private Dictionary<SqlDbType, int> _fieldsLengthMap;
        private Dictionary<SqlDbType, int> _fieldsDigitsMap;

        public static void SetDefaultFieldType(Type type, SqlDbType sqlDbType)
        {
            // Writers take the same lock the constructor uses while copying, so a new generator
            // never copies a map mid-update.
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsTypeMap[type] = sqlDbType;
            }
        }

        public static void SetDefaultFieldLength(SqlDbType sqlDbType, int length)
        {
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsLengthMap[sqlDbType] = length;
            }
        }

        public static void SetDefaultFieldDigits(SqlDbType sqlDbType, int digits)
        {
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsDigitsMap[sqlDbType] = digits;
            }
        }

        /// <summary>
        /// Returns default(SqlDbType), which is BigInt, for an unmapped type.
        /// </summary>
        public static SqlDbType GetDefaultFieldType(Type type)
        {
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsTypeMap.TryGetValue(type, out SqlDbType sqlDbType);
                return sqlDbType;
            }
        }

        /// <summary>
        /// Despite its name this overload reads. It returns the configured default length, or 0
        /// when none is set.
        /// </summary>
        public static int SetDefaultFieldLength(SqlDbType sqlDbType)
        {
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsLengthMap.TryGetValue(sqlDbType, out int length);
                return length;
            }
        }

        /// <summary>
        /// Reads the default digits, returning 0 when none are set.
        /// </summary>
        public static int SetDefaultFieldDigits(SqlDbType sqlDbType)
        {
            lock (_defaultFieldsTypeMap)
            {
                _defaultFieldsDigitsMap.TryGetValue(sqlDbType, out int digits);
                return digits;
            }
        }

        /// <summary>
        /// Snapshot of the static defaults taken at construction time, under the type map's lock,
        /// which guards all three defaults.
        /// </summary>
        public TableDescriptionGenerator()
        {
            lock (_defaultFieldsTypeMap)
            {
                _fieldsTypeMap = new Dictionary<Type, SqlDbType>(_defaultFieldsTypeMap);
                _fieldsLengthMap = new Dictionary<SqlDbType, int>(_defaultFieldsLengthMap);
                _fieldsDigitsMap = new Dictionary<SqlDbType, int>(_defaultFieldsDigitsMap);
            }
        }

        /// <summary>
        /// Returns this so calls can be chained. Only this instance's map changes.
        /// </summary>
        public TableDescriptionGenerator SetFieldType(Type clrType, SqlDbType sqlType)
        {
            _fieldsTypeMap[clrType] = sqlType;
            return this;
        }

        public TableDescriptionGenerator SetFieldLength(SqlDbType sqlType, int value)
        {
            _fieldsLengthMap[sqlType] = value;
            return this;
        }

        public TableDescriptionGenerator SetFieldDigits(SqlDbType sqlType, int value)
        {
            _fieldsDigitsMap[sqlType] = value;
            return this;
        }

        public SqlTableDescription GenerateTableDescription<T>(SqlClassMap<T> sqlClassMap = null)
        {
            // A null map is replaced by a fresh SqlClassMap<T>, so the null-conditional checks on
            // sqlClassMap below never see null.
            sqlClassMap = sqlClassMap ?? new SqlClassMap<T>();

            SqlTableDescription tableDescription = new SqlTableDescription();

            Type objectType = typeof(T);

            // The table name falls back to the CLR type name when the map gives none.
            tableDescription.Name = sqlClassMap.Name ?? objectType.Name;

            List<string> names = sqlClassMap.GetPropertiesNames(false);

            tableDescription.Fields = new List<SqlFieldDescription>();
            tableDescription.FieldsMap = new Dictionary<string, SqlFieldDescription>();
            int i = 0;
            foreach (string prop in names)
            {
                var sqlFieldMap = sqlClassMap?.GetFieldMap(prop);

                if (sqlFieldMap?.Ignored == true)
                {
                    continue;
                }

                SqlDbType sqlDbType = GetFieldSqlDbType(sqlFieldMap);

                // Name is the column name from the field map, or the property name if there is
                // none, while NameAlias is always the property name. ColumnOrder counts only kept
                // properties: for properties A, B (ignored) and C, A gets 0 and C gets 1.
                SqlFieldDescription field = new SqlFieldDescription()
                {
                    Name = sqlFieldMap?.Name ?? prop,
                    NameAlias = prop,
                    SqlType = sqlDbType,
                    Length = sqlFieldMap?.Length ?? GetFieldLength(sqlDbType),
                    Digits = sqlFieldMap?.Digits ?? GetFieldDigits(sqlDbType),
                    IsNullable = sqlFieldMap?.IsNullable ?? true,
                    DefaultValue = sqlFieldMap?.DefaultValue,
                    ColumnOrder = i++
                };

                // An explicit column-order entry, keyed by column name rather than property name,
                // replaces the sequential position. For example, C mapped to 5 gives orders 0 and
                // 5. Nothing here stops two fields ending up with the same order.
                if (sqlClassMap?.GetColumnOrderMap() != null && sqlClassMap.GetColumnOrderMap().Fields != null
                    && sqlClassMap.GetColumnOrderMap().Fields.TryGetValue(field.Name, out int pos))
                {
                    field.ColumnOrder = pos;
                }

                if (sqlFieldMap != null)
                {
                    // The final order is written back into the field map, so later readers of the
                    // class map see the same value.
                    sqlFieldMap.ColumnOrder = field.ColumnOrder;
                }

                tableDescription.Fields.Add(field);
                // FieldsMap is keyed by column name. A second field with the same column name
                // replaces the first there, but both stay in Fields.
                tableDescription.FieldsMap[field.Name] = field;
            }

            // A primary key is added only when the map lists at least one key field. Its
            // constraint name defaults to "Pk_" plus the table name, e.g. Pk_Orders.
            if ((sqlClassMap?.GetPrimaryKeyMap()?.Fields?.Count ?? 0) > 0)
            {
                tableDescription.PrimaryKey = new SqlPrimaryKeyDescription()
                {
                    ConstraintName = sqlClassMap?.GetPrimaryKeyMap()?.ConstraintName ?? "Pk_" + tableDescription.Name,
                    Fields = sqlClassMap.GetPrimaryKeyMap().Fields
                };
            }

            var sqlIndexesMap = sqlClassMap?.GetInsexesMap();
            if (sqlIndexesMap?.Count > 0)
            {
                // A default index name joins the fields sorted by name, with a true value adding
                // _DESC. For table Orders with fields {Id: false, Date: true} this gives
                // Ix_Orders_Date_DESC_Id.
                tableDescription.Indexes = sqlIndexesMap.Select(x => new SqlIndexDescription()
                {
                    IndexName = x.IndexName ?? "Ix_" + tableDescription.Name + "_" + string.Join("_", x.Fields.OrderBy(by => by.Key).Select(cn => cn.Key + (cn.Value ? "_DESC" : ""))),
                    Fields = x.Fields
                })
                .ToList();
            }

            return tableDescription;
        }

        /// <summary>
        /// An explicit length on the field map wins; otherwise the length comes from the field's
        /// resolved SqlDbType.
        /// </summary>
        public int GetFieldLength(SqlFieldMap sqlFieldMap)
        {
            if (!sqlFieldMap.Length.HasValue)
            {
                return GetFieldLength(GetFieldSqlDbType(sqlFieldMap));
            }
            return sqlFieldMap.Length.Value;
        }

        public int GetFieldLength(SqlDbType sqlType)
        {
            _fieldsLengthMap.TryGetValue(sqlType, out int length);
            return length;
        }

        public int GetFieldDigits(SqlDbType sqlType)
        {
            _fieldsDigitsMap.TryGetValue(sqlType, out int digits);
            return digits;
        }

        /// <summary>
        /// The type from the instance map, which is BigInt when the type is unmapped, is overridden
        /// by an explicit SqlType on the field map when one is set.
        /// </summary>
        public SqlDbType GetFieldSqlDbType(SqlFieldMap sqlFieldMap)
        {
            var type = TypeUtils.GetUnderlyingType(sqlFieldMap.PropertyInfo.PropertyType);
            _fieldsTypeMap.TryGetValue(type, out SqlDbType sqlType);

            if (sqlFieldMap != null)
            {
                if (sqlFieldMap.SqlType.HasValue)
                {
                    sqlType = sqlFieldMap.SqlType.Value;
                }
            }

            return sqlType;
        }
    }
}
