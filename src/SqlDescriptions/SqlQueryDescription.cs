/*
 * Plain data classes describe a SELECT query as an object tree: SqlQueryDescription holds select
 * columns, a source, joins, a where condition, grouping, ordering, temp table data and a Top
 * count, and each helper class holds one entry of those lists. The source can be a table name with
 * an alias or a nested SqlQueryDescription, so queries can nest inside one another. No class sets
 * defaults, so every list starts null and Top starts at 0 until a caller assigns them.
 */
using System.Collections.Generic;
using System;
using Alsano.SqlUtils.SqlDescriptions;

namespace Alsano.SqlUtils.SqlDescriptions {
    public class SqlQueryJoinConditionDescription {
        public string TableColumn { set; get; }
        public SqlWhereConditionOperator Operator { set; get; }
        /// <summary>
        /// Aliases are plain strings, so the link to FromTableAlias or a join's Alias is by
        /// matching text only, and nothing in these classes checks that the names agree.
        /// </summary>
        public string OtherTableAlias { set; get; }
        public string OtherTableColumn { set; get; }
        public string OperatorValue { set; get; }
    }

    public class SqlQueryJoinDescription {
        /// <summary>
        /// A join can carry a nested query description as well as a table name.
        /// </summary>
        public SqlQueryDescription QueryDescription { set; get; }
        public string TableName { set; get; }
        public string Alias { set; get; }
        public SqlJoinType JoinType { set; get; }
        public List<SqlQueryJoinConditionDescription> On { set; get; }
    }

    public class SqlQueryTempTableData {
        public System.Data.DataTable DataTable { set; get; }
        public SqlTableDescription SqlTableDescription { set; get; }
    }

    public class SqlSelectColumnDescription {
        public string TableAlias { set; get; }
        public string Column { set; get; }
        public string Alias { set; get; }
        public ColumnAggregationType Aggregation { set; get; }
        public object IsNullValue { set; get; }
    }

    public class SqlGroupByDescription {
        public String TableAlias { set; get; }
        public String Column { set; get; }
    }

    public class SqlOrderByDescription {
        public String TableAlias { set; get; }
        public String Column { set; get; }
        public bool IsDescending { set; get; }
    }

    /// <summary>
    /// SqlQueryDescription : The Object that contains the SQL Query informations (Select, From, Joins...) used for a SELECT Query
    /// </summary>
    public class SqlQueryDescription {
        public List<SqlSelectColumnDescription> SelectColumns { set; get; }
        public SqlQueryDescription FromQueryDescription { set; get; }
        public string FromTableName { set; get; }
        public string FromTableAlias { set; get; }
        public List<SqlQueryJoinDescription> Joins { set; get; }
        public SqlWhereConditionDescription WhereCondition { set; get; }
        public List<SqlGroupByDescription> GroupBy { set; get; }
        public List<SqlOrderByDescription> OrderBy { set; get; }
        public List<SqlQueryTempTableData> TempTablesData { set; get; }
        public int Top { set; get; }
    }
}
