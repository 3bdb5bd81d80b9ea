using System.Collections.Generic;
using System;
using Alsano.SqlUtils.SqlDescriptions;

namespace Alsano.SqlUtils.SqlDescriptions {

    /// <summary>
    /// SqlTableDescription : Object that contains the descriptions of an SQL Table and all the informations needed to handle it using a SqlConnector
    /// </summary>
    public class SqlTableDescription {
        /// <summary>
        /// A const, so other assemblies compile its value in. Changing it requires those assemblies
        /// to be rebuilt.
        /// </summary>
        public const int MaxNumberOfColumns = 1024;
        public String Name { set; get; }
        /// <summary>
        /// FieldsMap and Fields are separate auto-properties. Nothing here keeps the two consistent
        /// with each other.
        /// </summary>
        public Dictionary<string, SqlFieldDescription> FieldsMap { set; get; }
        public List<SqlFieldDescription> Fields { set; get; }
        public SqlPrimaryKeyDescription PrimaryKey { set; get; }
        public List<SqlIndexDescription> Indexes { set; get; }
    }
}
