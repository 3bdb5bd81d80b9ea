/*
 * Runs SQL text against SQL Server and turns the rows into typed lists, a DataTable, or a list of
 * per-row dictionaries. Typed lists are filled by matching property names to result columns.
 * Overloads that take a SqlQueryDescription first generate the script with ScriptsGenerator.
 * GetSqlReader then creates and bulk-loads every temp table the description carries on the same
 * open connection before the query runs, so the query can read them. Each public method opens,
 * uses and disposes its own connection.
 */
using Newtonsoft.Json;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlDescriptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Alsano.SqlUtils.SqlLinqQuery
{
    public class SqlCommandReader
    {
        public static List<T> Execute<T>(string connectionString, string sqlCommandText)
        {
            // The non-generic overload creates a List<elementType> by reflection, so with
            // elementType set to typeof(T) the as-cast yields that same list.
            return Execute(connectionString, typeof(T), sqlCommandText) as List<T>;
        }

        public static IList Execute(string connectionString, Type elementType, string sqlCommandText)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();
                using (SqlCommand command = cn.CreateCommand())
                {
                    command.CommandText = sqlCommandText;
                    command.CommandTimeout = 300;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Both the list and each element are created by reflection, so elementType
                        // needs a public parameterless constructor.
                        IList elements = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType)) as IList;

                        System.Reflection.PropertyInfo[] properties = elementType.GetProperties();

                        // Columns are keyed by lower-cased name so property matching ignores case.
                        // Two result columns whose names differ only by case make ToDictionary
                        // throw an ArgumentException.
                        Dictionary<string, DbColumn> columnSchema = reader.GetColumnSchema().ToDictionary(x => x.ColumnName.ToLower());

                        while (reader.Read())
                        {
                            var element = Activator.CreateInstance(elementType);

                            for (int i = 0; i < properties.Length; i++)
                            {
                                string columnName = properties[i].Name;

                                // A property with no matching column keeps the value its
                                // constructor gave it. A column with no matching property is
                                // ignored.
                                if (columnSchema.ContainsKey(columnName.ToLower()))
                                {
                                    object value = reader[columnName];

                                    // A DBNull value leaves the property untouched rather than
                                    // assigning null.
                                    if (value != DBNull.Value)
                                    {
                                        // The conversion targets TypeUtils.GetUnderlyingType of
                                        // the property type rather than the declared type.
                                        // Convert.ChangeType throws when the column value cannot
                                        // be converted to it.
                                        Type propertyType = TypeUtils.GetUnderlyingType(properties[i].PropertyType);
                                        properties[i].SetValue(element, Convert.ChangeType(value, propertyType), null);
                                    }
                                }
                            }

                            elements.Add(element);
                        }

                        return elements;
                    }
                }
            }
        }

        public static DataTable ExecuteToDataTable(string connectionString, SqlQueryDescription sqlQueryDescription)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();

                using (SqlCommand command = cn.CreateCommand())
                {
                    command.CommandTimeout = 300;
                    // The script is generated from the description here. GetSqlReader then loads
                    // the description's temp tables before running it.
                    string sqlCommandText = new ScriptsGenerator().GenerateQueryScript(sqlQueryDescription);
                    using (SqlDataReader reader = GetSqlReader(command, sqlCommandText, sqlQueryDescription.TempTablesData))
                    {
                        DataTable dataTable = new DataTable();
                        // DataTable.Load reads every remaining row and builds the columns from the
                        // reader's schema.
                        dataTable.Load(reader);
                        return dataTable;
                    }
                }
            }
        }

        public static List<Dictionary<string, object>> ExecuteToDictionary(string connectionString, SqlQueryDescription sqlQueryDescription)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();

                using (SqlCommand command = cn.CreateCommand())
                {
                    command.CommandTimeout = 300;
                    string sqlCommandText = new ScriptsGenerator().GenerateQueryScript(sqlQueryDescription);
                    using (SqlDataReader reader = GetSqlReader(command, sqlCommandText, sqlQueryDescription.TempTablesData))
                    {
                        return SqlDataReader2Dictionary(reader);
                    }
                }
            }
        }

        public static List<Dictionary<string, object>> ExecuteToDictionary(string connectionString, string sqlCommandText)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();

                using (SqlCommand command = cn.CreateCommand())
                {
                    command.CommandTimeout = 300;
                    using (SqlDataReader reader = GetSqlReader(command, sqlCommandText))
                    {
                        return SqlDataReader2Dictionary(reader);
                    }
                }
            }
        }

        private static List<Dictionary<string, object>> SqlDataReader2Dictionary(SqlDataReader reader)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

            while (reader.Read())
            {
                // Builds one dictionary per row from column name to value, with NULLs kept as
                // DBNull.Value. A result with two columns of the same name makes ToDictionary
                // throw.
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            }

            return rows;
        }

        private static SqlDataReader GetSqlReader(SqlCommand sqlCommand, string sqlCommandText, List<SqlQueryTempTableData> tempTablesData = null)
        {
            // A null list means there are no temp tables to load.
            tempTablesData = tempTablesData ?? new List<SqlQueryTempTableData>();

            foreach (var tmpTable in tempTablesData)
            {
                // Passing false for onlyPrimaries asks the create script for the table as
                // described, not just its primary-key columns. The tables must exist before
                // ExecuteReader runs the query that reads them.
                InsertIntoTempTable(tmpTable.DataTable, tmpTable.SqlTableDescription.Name, sqlCommand.Connection, tmpTable.SqlTableDescription, false);
            }

            sqlCommand.CommandText = sqlCommandText;
            // The command text is set only after all temp-table loads have finished, since each
            // load runs its own commands on the same connection.
            sqlCommand.CommandTimeout = 300;

            return sqlCommand.ExecuteReader();
        }

        /// <summary>
        /// Requires an open connection. Runs the generated CREATE script and then bulk-copies
        /// dataTable into the new table. Without column mappings SqlBulkCopy matches columns by
        /// ordinal, so dataTable's column order must match the created table's.
        /// </summary>
        public static void InsertIntoTempTable(DataTable dataTable, string tmpTableName, SqlConnection cn, SqlTableDescription sqlTableDescription, bool onlyPrimaries = true)
        {
            using (SqlCommand command = new SqlCommand("", cn))
            {
                command.CommandTimeout = 300;

                command.CommandText = new ScriptsGenerator().GenerateCreateTableScript(sqlTableDescription, tmpTableName, onlyPrimaries);
                command.ExecuteNonQuery();

                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(cn))
                {
                    // The bulk copy has its own timeout, separate from the CREATE command's.
                    bulkCopy.BulkCopyTimeout = 660;
                    bulkCopy.DestinationTableName = tmpTableName;
                    bulkCopy.WriteToServer(dataTable);
                    bulkCopy.Close();
                }
            }
        }
    }
}
