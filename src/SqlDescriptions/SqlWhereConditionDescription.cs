/*
 * Where conditions form a tree: each node holds an operator, value entries naming an alias, column
 * and value, and child conditions of the same type, nesting to any depth.
 */
using System.Collections.Generic;
using Alsano.SqlUtils.SqlDescriptions;

namespace Alsano.SqlUtils.SqlDescriptions {
    public class SqlWhereConditionDescription {
        public SqlWhereConditionOperator Operator { set; get; }
        public List<SqlWhereConditionValue> Values { set; get; }
        public List<SqlWhereConditionDescription> Conditions { set; get; }
    }

    public class SqlWhereConditionValue {
        public string Alias { set; get; }
        public string Column { set; get; }
        public string Value { set; get; }
    }
}
