/*
 * Builds SQL Server script text from table and query description objects, and reads table
 * descriptions back from script text laid out the same way. GenerateCreateTableScript writes
 * column, key-constraint and index lines in the exact shapes that ParseSqlTableDescription's
 * regular expressions match, so a script it produced can be parsed again. GenerateMigrationScripts
 * relies on that: it parses two such scripts and emits ALTER, DROP and CREATE statements for each
 * table found in both. The merge, delete-by-ids and get-by-ids scripts join a target table to a
 * second table on the primary key columns. Query and delete scripts render a SqlQueryDescription,
 * walking its where-condition tree recursively while sharing one line buffer so long conditions
 * wrap.
 */
using Alsano.SqlUtils.SqlDescriptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Alsano.SqlUtils.Scripts
{
    /// <summary>
    /// Has no fields, so calls share no state; only GenerateCreateTableScript changes an argument,
    /// marking key fields as not nullable.
    /// </summary>
    public class ScriptsGenerator
    {
        /// <summary>
        /// With tmpTableName set, the table is created under that name with no key constraint and
        /// no indexes. onlyPrimaries keeps only the key columns; with no primary key at all it
        /// keeps none, giving an empty column list.
        /// </summary>
        public string GenerateCreateTableScript(SqlTableDescription sqlTableDescription, string? tmpTableName = null, bool onlyPrimaries = false)
        {
            // A null PrimaryKey or Fields makes the lifted comparison false, so the block is
            // skipped.
            if (sqlTableDescription.PrimaryKey?.Fields?.Count > 0)
            {
                //set field as not nullable
                foreach (var field in sqlTableDescription.PrimaryKey.Fields)
                {
                    // This changes the caller's description. When it came from
                    // ParseSqlTableDescription, FieldsMap and Fields hold the same objects, so the
                    // column lines below also print NOT NULL for key columns.
                    sqlTableDescription.FieldsMap.TryGetValue(field.Key, out var sqlField);
                    sqlField.IsNullable = false;
                }
            }

            //Table create
            var res = "CREATE TABLE " + (tmpTableName ?? sqlTableDescription.Name) + " (\r\n";

            List<SqlFieldDescription> fieldDescription = new List<SqlFieldDescription>();
            // OrderBy is stable, so fields with equal ColumnOrder keep their list order.
            foreach (var field in sqlTableDescription.Fields.OrderBy(x => x.ColumnOrder).ToList())
            {
                if (onlyPrimaries)
                {
                    // The test reads false when there is no primary key, so every field is skipped
                    // in that case.
                    if (!(sqlTableDescription?.PrimaryKey?.Fields.ContainsKey(field.Name) ?? false))
                        continue;
                }
                fieldDescription.Add(field);

            }
            // Each column line but the last ends with a comma: with 3 fields, iterations 1 and 2
            // add one and iteration 3 does not.
            int iteration = 0;
            foreach (var field in fieldDescription)
            {
                iteration++;
                var isLast = iteration == fieldDescription.Count;

                // Gives lines such as "    [Price] [DECIMAL](18,2) NOT NULL DEFAULT 0,", the shape
                // the field regex in ParseSqlTableDescription reads back.
                res +=
                    $"    [{field.Name}] [{field.SqlType.ToString().ToUpper()}]" +
                    $"{GetFieldLength(field)}" +
                    $"{GetFieldNullSettings(field)}" +
                    $"{GetFieldDefaultValue(field)}" +
                    $"{(isLast ? "" : ",")}\r\n"
                    ;
            }

            // The line opens with ", " because the last column line has no trailing comma. Keys
            // {Id: false, Day: true} give "([Id],[Day] DESC)"; the parser expects no space before
            // the opening parenthesis.
            if (tmpTableName == null && sqlTableDescription.PrimaryKey?.Fields?.Count > 0)///create with primaries
            {
                res += $", CONSTRAINT {sqlTableDescription.PrimaryKey.ConstraintName} PRIMARY KEY CLUSTERED" +
                        $"({string.Join(",", sqlTableDescription.PrimaryKey.Fields.Select(x => "[" + x.Key + "]" + (x.Value ? " DESC" : "")))})\r\n"
                ;
            }

            res += ")\r\n";
            // Index and table names are written without brackets here, matching the index regex in
            // ParseSqlTableDescription, which accepts only letters, digits and underscores.
            if (tmpTableName == null)//create with indexes
            {
                if (sqlTableDescription.Indexes?.Count > 0)
                {
                    foreach (var index in sqlTableDescription.Indexes)
                    {
                        res +=
                            $"CREATE INDEX {index.IndexName} ON {sqlTableDescription.Name} ({string.Join(",", index.Fields.Select(x => "[" + x.Key + "]" + (x.Value ? " DESC" : "")))})\r\n"
                        ;
                    }
                }

            }

            return res;
        }

        /// <summary>
        /// Appends the nullability clause with its leading space so it can be concatenated directly
        /// after the type.
        /// </summary>
        private string GetFieldNullSettings(SqlFieldDescription fieldDescription)
        {
            if (!fieldDescription.IsNullable)
                return " NOT NULL";
            return " NULL";
        }
        /// <summary>
        /// Returns the size suffix for a column type, or an empty string for types that take none.
        /// </summary>
        private string GetFieldLength(SqlFieldDescription fieldDescription)
        {
            switch (fieldDescription.SqlType)
            {

                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    // Length 0 stands for MAX: a parsed "(MAX)" fails int.TryParse and becomes 0,
                    // and this branch writes it back as "(MAX)".
                    return fieldDescription.Length == 0 ? "(MAX)" : $"({fieldDescription.Length})";
                case SqlDbType.Decimal:
                    // Decimal writes precision and scale, e.g. Length 18 and Digits 2 give
                    // "(18,2)"; with Length 0 the server's default precision applies.
                    return fieldDescription.Length == 0 ? "" : $"({fieldDescription.Length},{fieldDescription.Digits})";

                default:
                    return "";
            }
        }
        /// <summary>
        /// The default value is inserted as raw SQL text; a blank or whitespace value writes no
        /// DEFAULT clause.
        /// </summary>
        private string GetFieldDefaultValue(SqlFieldDescription fieldDescription)
        {
            if (!string.IsNullOrWhiteSpace(fieldDescription.DefaultValue))
                return " DEFAULT " + fieldDescription.DefaultValue;
            return "";
        }

        /// <summary>
        /// Upserts rows from tmpTableName into the table by the primary key, then drops
        /// tmpTableName. PrimaryKey must be set, since its fields are read unconditionally.
        /// </summary>
        public string GenerateMergeIntoScript(SqlTableDescription sqlTableDescription, string tmpTableName, HashSet<string> ignoreUpdateFields = null, HashSet<string> onlyFieldsForUpdate = null)
        {
            // Update columns are the non-key columns minus ignoreUpdateFields and, when
            // onlyFieldsForUpdate is given, only those in it. Non-key [Name, Price, Stamp] with
            // ignore {Stamp} update Name and Price.
            var nonPrimaryFields = GetNonPrimaryFields(sqlTableDescription)?.Where(x => (ignoreUpdateFields == null || !ignoreUpdateFields.Contains(x)) && (onlyFieldsForUpdate == null || onlyFieldsForUpdate.Contains(x))).ToList();
            var res =
                $"MERGE INTO {sqlTableDescription.Name} AS T \r\n" +
                $"USING {tmpTableName} AS S \r\n" +
                $"ON {string.Join(" AND ", sqlTableDescription.PrimaryKey.Fields.Select(x => $"T.[{x.Key}] = S.[{x.Key}]"))} \r\n"
            ;

            // When no column is left to update, the WHEN MATCHED branch is left out, since an
            // empty UPDATE SET would not be valid SQL; matched rows then stay unchanged.
            if (nonPrimaryFields.Any())
                res +=
                "WHEN MATCHED THEN \r\n" +
                    $"    UPDATE SET {string.Join(",\r\n       ", nonPrimaryFields.Select(x => $"T.[{x }] = S.[{x }]"))} \r\n"
                ;

            // The insert lists every column, key columns included, in ColumnOrder, and takes each
            // value from the same-named source column.
            res +=
                $"WHEN NOT MATCHED THEN \r\n" +
                $"    INSERT ( {string.Join(",\r\n       ", sqlTableDescription.Fields.OrderBy(x => x.ColumnOrder).Select(x => $"[{x.Name}]"))}  ) \r\n" +
                    $"    VALUES ( {string.Join(",\r\n       ", sqlTableDescription.Fields.OrderBy(x => x.ColumnOrder).Select(x => $"S.[{x.Name}]"))}  ); \r\n" +
                 $"DROP TABLE {tmpTableName};";

            return res;
        }

        /// <summary>
        /// Deletes the rows whose key values appear in tmpTableName, which must hold every primary
        /// key column under the same names.
        /// </summary>
        internal string GenerateDeleteByIdsScript(SqlTableDescription sqlTableDescription, string tmpTableName)
        {
            return
                $"DELETE T\r\n " +
                $"FROM [{sqlTableDescription.Name}] T \r\n" +
                $"INNER JOIN [{tmpTableName}] TMP \r\n" +
                $"ON {string.Join(" AND ", sqlTableDescription.PrimaryKey.Fields.Select(x => $"T.[{x.Key}] = TMP.[{x.Key}]"))} \r\n"
            ;
        }

        /// <summary>
        /// Unlike GenerateQueryScript, the WHERE keyword stands on its own line and the condition
        /// uses no indentation.
        /// </summary>
        public string GenerateDeleteScript(SqlQueryDescription sqlQueryDescription)
        {
            var sb = new StringBuilder();
            sb.AppendLine(
                 $"DELETE \r\n" +
                 $"FROM {sqlQueryDescription.FromTableName}"
            );

            // A null WhereCondition, an NA operator, or one with neither conditions nor values
            // writes no WHERE, so the statement removes every row of the table.
            if (sqlQueryDescription.WhereCondition?.Operator != SqlWhereConditionOperator.NA
                && (sqlQueryDescription.WhereCondition?.Conditions?.Count > 0 || sqlQueryDescription.WhereCondition?.Values?.Count > 0))
            {
                sb.AppendLine($"WHERE");
                // A new state with Sb null makes this call open the shared line buffer.
                AppendQueryCondition(sqlQueryDescription.WhereCondition, sb, new AppendQueryConditionState());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns non-key column names in ColumnOrder; key membership is checked with the key
        /// dictionary's own comparer.
        /// </summary>
        private List<string> GetNonPrimaryFields(SqlTableDescription sqlTableDescription)
        {
            return sqlTableDescription.Fields.OrderBy(x => x.ColumnOrder).Select(x => x.Name).Where(x => !sqlTableDescription.PrimaryKey.Fields.ContainsKey(x)).ToList();
        }

        /// <summary>
        /// Both arguments are scripts in the layout GenerateCreateTableScript writes. Only tables
        /// present in both produce statements; a table found in only one of them produces none.
        /// </summary>
        public string GenerateMigrationScripts(string prevSqlScript, string newSqlScript)
        {
            //parse prev and new sql descriptions
            var prevSqlDescriptions = ParseSqlTableDescriptions(prevSqlScript);
            var newSqlDescriptions = ParseSqlTableDescriptions(newSqlScript);
            var sb = new StringBuilder();

            //for table in new descriptions
            foreach (var newSqlDescription in newSqlDescriptions.Values)
            {
                //if table is in prev
                if (prevSqlDescriptions.TryGetValue(newSqlDescription.Name, out var prevSqlDescription))
                {
                    //generate migration
                    var migrationScript = GenerateMigrationScript(prevSqlDescription, newSqlDescription);
                    sb.Append(migrationScript);
                }
            }


            return sb.ToString();
        }

        /// <summary>
        /// Walks only the new fields, so a column that exists only in the previous script is left
        /// in place. Indexes and the key constraint that cover a changed column are dropped before
        /// it is altered and rebuilt afterwards.
        /// </summary>
        private string GenerateMigrationScript(SqlTableDescription prevSqlDescription, SqlTableDescription newSqlDescription)
        {
            var sb = new StringBuilder();

            // Names of indexes already dropped, so each index is dropped at most once and is
            // recreated at the end.
            var removedIndexes = new HashSet<string>();

            //primary change
            var primaryKeyRemoved = false;

            // Once set, primaryKeyRemoved stays true for the rest of the loop, so the key
            // constraint is dropped once and re-added once.
            foreach (var newSqlField in newSqlDescription.Fields)
            {
                if (prevSqlDescription.FieldsMap.TryGetValue(newSqlField.Name, out var prevSqlField))
                {
                    //check fields compatible
                    var typeChanged = newSqlField.SqlType != prevSqlField.SqlType || newSqlField.IsNullable != prevSqlField.IsNullable;
                    // Nullability is compared with the type, so a NULL to NOT NULL change alone
                    // also triggers the ALTER COLUMN path.
                    var lengthChanged = newSqlField.Length != prevSqlField.Length || newSqlField.Digits != prevSqlField.Digits;
                    // Parsed fields without a DEFAULT clause hold an empty string, so two such
                    // fields compare equal here.
                    var defaultChanged = newSqlField.DefaultValue != prevSqlField.DefaultValue;
                    if (typeChanged || lengthChanged || defaultChanged)
                    {
                        // ALTER COLUMN fails on a column used by an index, so every previous index
                        // containing this column is dropped first.
                        var indexesToRemove = prevSqlDescription.Indexes.Where(x => x.Fields.ContainsKey(newSqlField.Name)).Select(x => x.IndexName).ToList();
                        foreach (var indexName in indexesToRemove)
                        {
                            if (!removedIndexes.Contains(indexName))
                            {
                                sb.AppendLine($"DROP INDEX [{indexName}] ON [{prevSqlDescription.Name}]");
                                removedIndexes.Add(indexName);
                            }
                        }
                        if (!primaryKeyRemoved)
                        {
                            // The key constraint is dropped only when the changed column belongs
                            // to the previous key; the constraint is recreated after all column
                            // changes.
                            primaryKeyRemoved = prevSqlDescription.PrimaryKey?.Fields.ContainsKey(newSqlField.Name) ?? false;
                            if (primaryKeyRemoved)
                                sb.AppendLine($"ALTER TABLE [{prevSqlDescription.Name}] DROP CONSTRAINT [{prevSqlDescription.PrimaryKey.ConstraintName}] " +
                                  $"WITH ( ONLINE = OFF );");


                        }
                        // ALTER COLUMN takes no DEFAULT, and SQL Server changes no type of a column
                        // that a default is bound to: the previous default, under the name the
                        // server gave it, is dropped first, and the new one is added after.
                        if (!string.IsNullOrWhiteSpace(prevSqlField.DefaultValue))
                        {
                            // The variable name is unique per column, so several of these DECLAREs
                            // can share one batch: table dbo.Orders and column Price give
                            // @dbo_Orders_Price_Default.
                            var defaultVariable = $"@{Regex.Replace(newSqlDescription.Name, @"\W", "_")}_{newSqlField.Name}_Default";
                            // Quotes are doubled for the N'...' literal below, so O'Hara becomes
                            // O''Hara.
                            var tableName = newSqlDescription.Name.Replace("'", "''");
                            sb.AppendLine($"DECLARE {defaultVariable} NVARCHAR(128) = (SELECT [name] FROM sys.default_constraints " +
                                $"WHERE [parent_object_id] = OBJECT_ID(N'{tableName}') AND COL_NAME([parent_object_id], [parent_column_id]) = N'{newSqlField.Name}');");
                            // The constraint name is known only at run time, so DROP CONSTRAINT is
                            // built as a string and run through EXEC.
                            sb.AppendLine($"IF {defaultVariable} IS NOT NULL EXEC(N'ALTER TABLE [{tableName}] DROP CONSTRAINT [' + {defaultVariable} + N']');");
                        }
                        sb.AppendLine(
                           $"ALTER TABLE [{newSqlDescription.Name}] ALTER COLUMN [{newSqlField.Name}] " +
                           $"[{newSqlField.SqlType.ToString().ToUpper()}]" +
                           $"{GetFieldLength(newSqlField)}" +
                           $"{GetFieldNullSettings(newSqlField)}" +
                           $";");
                        // GetFieldDefaultValue supplies " DEFAULT x", giving "ADD DEFAULT x FOR
                        // [Col]"; the server names this new constraint itself, which is why the
                        // drop above looks names up.
                        if (!string.IsNullOrWhiteSpace(newSqlField.DefaultValue))
                            sb.AppendLine($"ALTER TABLE [{newSqlDescription.Name}] ADD{GetFieldDefaultValue(newSqlField)} FOR [{newSqlField.Name}];");
                    }

                }
                else
                {
                    // A column new to the table is added with its type, size, nullability and
                    // default in one statement.
                    sb.AppendLine(
                                  $"ALTER TABLE [{newSqlDescription.Name}] ADD [{newSqlField.Name}] " +
                                  $"[{newSqlField.SqlType.ToString().ToUpper()}]" +
                                  $"{GetFieldLength(newSqlField)}" +
                                  $"{GetFieldNullSettings(newSqlField)}" +
                                  $"{GetFieldDefaultValue(newSqlField)}" +
                                  $";");
                }
            }
            //delete removed indexes
            foreach (var prevIndex in prevSqlDescription.Indexes)
            {
                // Indexes are matched by name only: a previous index absent from the new
                // description is dropped unless the loop above already dropped it.
                if (!removedIndexes.Contains(prevIndex.IndexName) && !newSqlDescription.Indexes.Any(x => x.IndexName == prevIndex.IndexName))
                {
                    sb.AppendLine($"DROP INDEX [{prevIndex.IndexName}] ON [{prevSqlDescription.Name}];");
                }
            }
            //create new indexes
            foreach (var newIndex in newSqlDescription.Indexes)
            {
                // An index is created when it was dropped above or its name is new, always from
                // the new description's field list.
                if (removedIndexes.Contains(newIndex.IndexName) || !prevSqlDescription.Indexes.Any(x => x.IndexName == newIndex.IndexName))
                {
                    sb.AppendLine($"CREATE INDEX [{newIndex.IndexName}] ON {newSqlDescription.Name} " +
                        $"({string.Join(",", newIndex.Fields.Select(x => "[" + x.Key + "]" + (x.Value ? " DESC" : "")))});");

                }
            }



            // The key is re-added from the new description, which must then have a PrimaryKey.
            if (primaryKeyRemoved)
            {

                sb.AppendLine($"ALTER TABLE [{newSqlDescription.Name}] ADD CONSTRAINT [{newSqlDescription.PrimaryKey.ConstraintName}] PRIMARY KEY CLUSTERED" +
                    $"({string.Join(",", newSqlDescription.PrimaryKey.Fields.Select(x => "[" + x.Key + "]" + (x.Value ? " DESC" : "")))}); ");

            }
            return sb.ToString();
        }

        /// <summary>
        /// States of the line-by-line parser, in the order a script is read: the CREATE TABLE line,
        /// column lines, the key constraint line, its closing parenthesis, then index lines.
        /// </summary>
        internal enum ParseSqlTableDescriptionState
        {
            Create = 1,
            Fields = 2,
            PrimaryKey = 3,
            EndingParentheses = 4,
            Indexes = 5
        }
        /// <summary>
        /// Splits the script into chunks, each starting at a line that begins with "CREATE TABLE ",
        /// and parses each chunk. Only "\r\n" separates lines.
        /// </summary>
        public Dictionary<string, SqlTableDescription> ParseSqlTableDescriptions(string script)
        {
            var lines = script.Split("\r\n");

            var tableScripts = new List<string>();
            string currentTableScript = null;
            foreach (var line in lines)
            {
                if (line.StartsWith("CREATE TABLE "))
                {
                    if (currentTableScript != null)
                        tableScripts.Add(currentTableScript);
                    currentTableScript = "";
                }
                // += on a null string starts from empty, so lines before the first CREATE TABLE
                // form a leading chunk too; the parser returns null for it when its first
                // non-blank line is other text.
                currentTableScript += line + "\r\n";
            }
            if (currentTableScript != null)
                tableScripts.Add(currentTableScript);
            var tableDescriptions = new Dictionary<string, SqlTableDescription>();

            foreach (var tableScript in tableScripts)
            {
                var sqlTableDescription = ParseSqlTableDescription(tableScript);
                if (sqlTableDescription != null)
                    tableDescriptions[sqlTableDescription.Name] = sqlTableDescription;
            }

            return tableDescriptions;
        }
        /// <summary>
        /// Returns null when the first non-blank line is not CREATE TABLE or a column line does not
        /// match the field pattern. Unmatched key and index lines are only reported to the console.
        /// </summary>
        public SqlTableDescription ParseSqlTableDescription(string script)
        {
            var lines = script.Split("\r\n");
            var sqlTableDescription = new SqlTableDescription()
            {
                Fields = new List<SqlFieldDescription>(),
                FieldsMap = new Dictionary<string, SqlFieldDescription>(),
                Indexes = new List<SqlIndexDescription>()

            };
            ParseSqlTableDescriptionState state = ParseSqlTableDescriptionState.Create;
            foreach (var line in lines)
            {
                if (line.Trim() == "")
                    continue;

                if (state == ParseSqlTableDescriptionState.Create)
                {
                    if (line.StartsWith("CREATE TABLE"))
                    {
                        // "CREATE TABLE dbo.Orders (" gives the name "dbo.Orders".
                        sqlTableDescription.Name = line.Replace("CREATE TABLE", "").Replace("(", "").Trim();
                        state = ParseSqlTableDescriptionState.Fields;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    if (state == ParseSqlTableDescriptionState.Fields)
                    {
                        if (line.StartsWith("    ["))
                        {
                            // Matches lines like "    [Price] [DECIMAL](18,2) NOT NULL DEFAULT
                            // 0,": name Price, type DECIMAL, length 18, digits 2, isnull " NOT
                            // NULL". The lazy default group before the optional comma and end
                            // anchor captures "0" without the trailing comma.
                            Regex regex = new Regex(@"^[ ]+\[(?<name>[A-Za-z0-9_]+)\] \[(?<type>[A-Za-z0-9_]+)\](\((?<length>[A-Za-z0-9_]+)(\,(?<digits>[0-9]+))?\))?(?<isnull> NULL| NOT NULL)?( DEFAULT (?<default>.*?))?[\,]?$");


                            var m = regex.Match(line);
                            if (!m.Success)
                            {
                                Console.WriteLine(" is not a valid field " + line);
                                return null;
                            }
                            int length = 0;
                            int digits = 0;
                            // A failed parse leaves 0, so "(MAX)" and a missing size both give
                            // length 0.
                            int.TryParse(m.Groups["length"].Value ?? "", out length);
                            int.TryParse(m.Groups["digits"].Value ?? "", out digits);
                            // Type matching ignores case, so "NVARCHAR" parses to
                            // SqlDbType.NVarChar; an unknown name leaves the enum's zero value,
                            // BigInt.
                            Enum.TryParse(m.Groups["type"].Value ?? "", true, out SqlDbType type);
                            var fieldDescription = new SqlFieldDescription();
                            fieldDescription.Name = m.Groups["name"].Value;
                            fieldDescription.Length = length;
                            fieldDescription.Digits = digits;
                            fieldDescription.SqlType = type;
                            // Without a nullability clause the group is empty and the field counts
                            // as nullable.
                            fieldDescription.IsNullable = !(m.Groups["isnull"].Value?.Contains("NOT NULL") ?? false);
                            fieldDescription.DefaultValue = m.Groups["default"].Value;
                            sqlTableDescription.Fields.Add(fieldDescription);
                            sqlTableDescription.FieldsMap[fieldDescription.Name] = fieldDescription;
                        }
                        else
                        {
                            // The state changes without consuming the line: the PrimaryKey check
                            // below runs on this same line, since it is a separate if and not an
                            // else-if.
                            state = ParseSqlTableDescriptionState.PrimaryKey;
                        }
                    }
                    if (state == ParseSqlTableDescriptionState.PrimaryKey)
                    {
                        // Matches ", CONSTRAINT PK_Orders PRIMARY KEY CLUSTERED([Id],[Day] DESC)";
                        // the fields group is split on commas below.
                        Regex regex = new Regex(@"^\, CONSTRAINT (?<name>[A-Za-z0-9_]+) PRIMARY KEY CLUSTERED\((?<fields>.*)\)$");
                        var m = regex.Match(line);
                        if (!m.Success)
                        {
                            // not primary key       
                            Console.WriteLine(" no primary key ");
                        }
                        else
                        {
                            //handleprimary key   

                            sqlTableDescription.PrimaryKey = new SqlPrimaryKeyDescription();
                            sqlTableDescription.PrimaryKey.ConstraintName = m.Groups["name"].Value;
                            sqlTableDescription.PrimaryKey.Fields = new Dictionary<string, bool>();
                            foreach (var value in m.Groups["fields"].Value.Split(","))
                            {
                                // "[Day] DESC" gives isDesc true and, after brackets, spaces and
                                // DESC are removed, the name Day.
                                var isDesc = value.EndsWith("DESC");
                                var fieldName = value.Replace("[", "").Replace("]", "").Replace(" ", "").Replace("DESC", "");
                                sqlTableDescription.PrimaryKey.Fields[fieldName] = isDesc;
                            }

                        }
                        // Without a key line, the line examined was already the closing
                        // parenthesis, so parsing moves straight to indexes; after a key line, the
                        // next non-blank line is the parenthesis and is skipped.
                        state = m.Success ? ParseSqlTableDescriptionState.EndingParentheses : ParseSqlTableDescriptionState.Indexes;
                    }
                    else if (state == ParseSqlTableDescriptionState.EndingParentheses)
                    {
                        state = ParseSqlTableDescriptionState.Indexes;
                    }
                    else if (state == ParseSqlTableDescriptionState.Indexes)
                    {

                        // Matches "CREATE INDEX IX_Day ON Orders ([Day] DESC)" as written by
                        // GenerateCreateTableScript; the table name in the line is not checked
                        // against the parsed name.
                        Regex regex = new Regex(@"^CREATE INDEX (?<name>[A-Za-z0-9_]+) ON [A-Za-z0-9_]+ \((?<fields>.*)\)[\s]*$");

                        var m = regex.Match(line);
                        if (!m.Success)
                        {
                            Console.WriteLine(" not valid index " + line);
                        }
                        else
                        {
                            var sqlIndexDescription = new SqlIndexDescription();
                            sqlIndexDescription.IndexName = m.Groups["name"].Value;
                            sqlIndexDescription.Fields = new Dictionary<string, bool>();
                            foreach (var value in m.Groups["fields"].Value.Split(","))
                            {
                                var isDesc = value.EndsWith("DESC");
                                var fieldName = value.Replace("[", "").Replace("]", "").Replace(" ", "").Replace("DESC", "");
                                sqlIndexDescription.Fields[fieldName] = isDesc;
                            }
                            sqlTableDescription.Indexes.Add(sqlIndexDescription);
                        }

                    }
                }
            }


            return sqlTableDescription;
        }

        /// <summary>
        /// Selects every column of the table, under its NameAlias when one is set, for the rows
        /// whose key values appear in tmpTableName.
        /// </summary>
        internal string GenerateGetByIdsScript(SqlTableDescription sqlTableDescription, string tmpTableName)
        {
            return
                $"SELECT \r\n" +
                $"       {string.Join(",\r\n       ", sqlTableDescription.Fields.OrderBy(x => x.ColumnOrder).Select(x => GetSelectColumn("T", x.Name, x.NameAlias)))}\r\n" +
                $"FROM [{sqlTableDescription.Name}] T \r\n" +
                $"INNER JOIN [{tmpTableName}] TMP \r\n" +
                $"ON {string.Join(" AND ", sqlTableDescription.PrimaryKey.Fields.Select(x => $"T.[{x.Key}] = TMP.[{x.Key}]"))} \r\n"
            ;
        }

        /// <summary>
        /// ident prefixes each line, so a subquery rendered through GenerateFrom or
        /// GenerateJoinFrom is indented inside its parentheses.
        /// </summary>
        public string GenerateQueryScript(SqlQueryDescription sqlQueryDescription, string ident = "")
        {
            var sb = new StringBuilder();

            sb.AppendLine(
                 $"{ident}SELECT {(sqlQueryDescription.Top > 0 ? $"TOP ({sqlQueryDescription.Top}) " : "")}\r\n" +
                 $"{ident}    {string.Join(",\r\n" + ident + "    ", sqlQueryDescription.SelectColumns.Select(x => GetSelectColumn(x)))}\r\n" +
                 $"{ident}FROM  {GenerateFrom(sqlQueryDescription)}  "
            );

            if (sqlQueryDescription.Joins?.Count > 0)
            {
                foreach (var joinDescription in sqlQueryDescription.Joins)
                {
                    //join type
                    var joinType =
                        joinDescription.JoinType == SqlJoinType.Inner ? "INNER" :
                        joinDescription.JoinType == SqlJoinType.Right ? "RIGHT OUTER" :
                        joinDescription.JoinType == SqlJoinType.Left ? "LEFT OUTER" :
                        joinDescription.JoinType == SqlJoinType.Full ? "FULL OUTER" :
                        "NA"
                        ;


                    sb.AppendLine(
                        $"{ident}{joinType} JOIN {GenerateJoinFrom(joinDescription)} ON {string.Join(" AND ", joinDescription.On.Select(x => AppendJoinCondition(joinDescription.Alias, x)))}"
                    );

                }
            }
            if (sqlQueryDescription.WhereCondition?.Operator != SqlWhereConditionOperator.NA
                && (sqlQueryDescription.WhereCondition?.Conditions?.Count > 0 || sqlQueryDescription.WhereCondition?.Values?.Count > 0))
            {

                // No line break follows WHERE here: NewLine below makes the condition buffer start
                // with one, so the condition begins on the next line indented by four more spaces.
                sb.Append($"{ident}WHERE");
                AppendQueryCondition(sqlQueryDescription.WhereCondition, sb, new AppendQueryConditionState { Ident = ident, NewLine = true });
                sb.AppendLine();

            }

            if (sqlQueryDescription.GroupBy?.Count > 0)
            {
                // GROUP BY and ORDER BY columns are rendered without aggregation or alias, as
                // plain [alias].[column].
                sb.AppendLine($"{ident}GROUP BY {string.Join(",", sqlQueryDescription.GroupBy.Select(x => GetSelectColumn(x.TableAlias, x.Column, null)))}");
            }
            if (sqlQueryDescription.OrderBy?.Count > 0)
            {
                sb.AppendLine($"{ident}ORDER BY {string.Join(",", sqlQueryDescription.OrderBy.Select(x => $"{GetSelectColumn(x.TableAlias, x.Column, null)}{(x.IsDescending ? " DESC" : "")}"))}");

            }

            return sb.ToString();
        }

        /// <summary>
        /// Eq compares two columns, e.g. "J.[OrderId] = O.[Id]"; any other operator compares the
        /// column with the raw OperatorValue, e.g. Gt with 5 gives "J.[Qty] &gt; 5".
        /// </summary>
        private string AppendJoinCondition(string joinTableAlias, SqlQueryJoinConditionDescription joinCondition)
        {
            if (joinCondition.Operator == SqlWhereConditionOperator.Eq)
            {
                return $"{joinTableAlias}.[{joinCondition.TableColumn}] = {joinCondition.OtherTableAlias}.[{joinCondition.OtherTableColumn}]";
            }
            return $"{joinTableAlias}.[{joinCondition.TableColumn}] {WhereOperatorToString(joinCondition.Operator)} {joinCondition.OperatorValue}";
        }

        /// <summary>
        /// Either a nested query in parentheses on its own lines or the table name, followed by the
        /// alias when one is set.
        /// </summary>
        public string GenerateFrom(SqlQueryDescription sqlQueryDescription)
        {

            string from = "";

            if (sqlQueryDescription.FromQueryDescription != null)
            {
                from += "\r\n  (\r\n";
                // The nested query always gets a four-space indent, whatever the outer indent is.
                from += GenerateQueryScript(sqlQueryDescription.FromQueryDescription, "    ");
                from += "  )";
            }
            else
            {
                from = sqlQueryDescription.FromTableName;
            }

            if (!string.IsNullOrWhiteSpace(sqlQueryDescription.FromTableAlias))
            {
                from += " ";
                from += sqlQueryDescription.FromTableAlias;
            }


            return from;
        }
        /// <summary>
        /// Unlike GenerateFrom, the alias is always appended, since join conditions are written
        /// against it.
        /// </summary>
        private string GenerateJoinFrom(SqlQueryJoinDescription joinDescription)
        {
            string from = "";

            if (joinDescription.QueryDescription != null)
            {
                from += "\r\n  (\r\n";
                from += GenerateQueryScript(joinDescription.QueryDescription, "    ");
                from += "  )";
            }
            else
            {
                from = joinDescription.TableName;
            }
            from += " ";
            from += joinDescription.Alias;


            return from;
        }

        public string GetSelectColumn(SqlSelectColumnDescription selectColumnDescription)
        {
            return GetSelectColumn(selectColumnDescription.TableAlias, selectColumnDescription.Column, selectColumnDescription.Alias, selectColumnDescription.Aggregation, selectColumnDescription.IsNullValue);
        }
        /// <summary>
        /// Wrapping goes aggregation outside ISNULL outside the column. With an aggregation,
        /// isNullValue 0, tableAlias o and column Total, the result is AGG(ISNULL([o].[Total],0))
        /// AS [Total], with AGG the aggregation's enum name in upper case.
        /// </summary>
        public string GetSelectColumn(string tableAlias, string column, string columnAlias, ColumnAggregationType aggregation = ColumnAggregationType.NA, object isNullValue = null)
        {
            var res = "";
            if (aggregation != ColumnAggregationType.NA)
            {
                res += aggregation.ToString().ToUpper() + "(";
            }
            if (isNullValue != null)
                res += "ISNULL(";
            if (!string.IsNullOrWhiteSpace(tableAlias))
            {
                res += "[" + tableAlias + "].";
            }
            res += "[" + column + "]";
            if (isNullValue != null)
            {
                // isNullValue is written with its invariant ToString form, so a string value needs
                // its own quotes.
                res += $",{Convert.ToString(isNullValue, CultureInfo.InvariantCulture)})";
            }

            if (aggregation != ColumnAggregationType.NA)
            {
                res += ")";
                if (string.IsNullOrWhiteSpace(columnAlias))
                {
                    // An aggregated column without an alias is named after its column, so the
                    // result column keeps a name.
                    columnAlias = column;
                }
            }

            if (!string.IsNullOrWhiteSpace(columnAlias))
            {
                res += " AS [" + columnAlias + "]";
            }
            return res;
        }


        /// <summary>
        /// NewLine asks the next call to start a fresh buffer line; Sb is the line being built,
        /// shared across the recursion; Ident is the indent for each wrapped line.
        /// </summary>
        class AppendQueryConditionState
        {
            internal bool NewLine { get; set; }
            internal StringBuilder Sb { get; set; }
            internal string Ident { get; set; } = "";
        }
        /// <summary>
        /// Writes a condition tree into sb, building text in state.Sb and moving it to sb whenever
        /// a line is long enough to wrap.
        /// </summary>
        private void AppendQueryCondition(SqlWhereConditionDescription whereCondition, StringBuilder sb, AppendQueryConditionState state)
        {

            bool opensBuffer = false;
            // Only the call that opens the buffer sets opensBuffer, and it is the one that writes the
            // rest of the buffer at the end. Nested calls leave their text in the shared buffer.
            if (state.NewLine || state.Sb == null)
            {
                opensBuffer = true;
                if (state.Sb != null)
                    sb.Append(state.Sb);

                state.Sb = new StringBuilder();
                state.Sb.AppendLine();
                state.Sb.Append($"{state.Ident}    ");
            }

            // With an empty ident, a buffer already longer than 50 characters is ended as a line
            // before more text is added.
            if (state.Sb.Length > 50 + state.Ident.Length)
            {
                sb.AppendLine(state.Sb.ToString());
                state.Sb = new StringBuilder();
                state.Sb.Append($"{state.Ident}    ");
            }

            state.NewLine = false;

            switch (whereCondition.Operator)
            {
                case SqlWhereConditionOperator.And:
                case SqlWhereConditionOperator.Or:

                    // And and Or wrap their children in parentheses joined by the operator, e.g.
                    // ([A]=1 AND [B]>2).
                    state.Sb.Append("(");
                    int i = 0;

                    foreach (var condition in whereCondition.Conditions)
                    {
                        if (i > 0)
                            state.Sb.Append($" {WhereOperatorToString(whereCondition.Operator)} ");
                        AppendQueryCondition(condition, sb, state);
                        i++;
                    }
                    state.Sb.Append(")");

                    break;
                case SqlWhereConditionOperator.Not:

                    state.Sb.Append("NOT (");
                    // Only the first child is used; NOT with no children throws, since First fails
                    // on an empty sequence.
                    AppendQueryCondition(whereCondition.Conditions.First(), sb, state);
                    state.Sb.Append(")");
                    break;
                case SqlWhereConditionOperator.Eq:

                case SqlWhereConditionOperator.Ne:
                case SqlWhereConditionOperator.Gt:
                case SqlWhereConditionOperator.Gte:
                case SqlWhereConditionOperator.Lt:
                case SqlWhereConditionOperator.Lte:

                    // The operands and the operator are joined with no spaces, so "T.[Id]" Eq "5"
                    // gives "T.[Id]=5".
                    // A null operand, stored with neither column nor value, compares the other
                    // one by IS NULL, on either side.
                    var nullOperand = whereCondition.Values.FindIndex(x => x.Column == null && x.Value == null);
                    if (whereCondition.Operator is SqlWhereConditionOperator.Eq or SqlWhereConditionOperator.Ne && nullOperand >= 0)
                    {
                        // 1 - nullOperand picks the other operand: a null operand at index 1
                        // writes Values[0], e.g. "[Deleted] IS NULL".
                        state.Sb.Append(WhereValueToString(whereCondition.Values[1 - nullOperand]));
                        state.Sb.Append(whereCondition.Operator == SqlWhereConditionOperator.Eq ? " IS NULL" : " IS NOT NULL");
                        break;
                    }
                    state.Sb.Append(WhereValueToString(whereCondition.Values[0]));
                    state.Sb.Append(WhereOperatorToString(whereCondition.Operator));
                    state.Sb.Append(WhereValueToString(whereCondition.Values[1]));
                    break;

                case SqlWhereConditionOperator.In:
                    // No spaces are added around IN, so with Values[1] holding "(1,2)" the text is
                    // "[Id]IN(1,2)".
                    state.Sb.Append(WhereValueToString(whereCondition.Values[0]));
                    state.Sb.Append(WhereOperatorToString(whereCondition.Operator));
                    state.Sb.Append(WhereValueToString(whereCondition.Values[1]));
                    break;
            }

            if (opensBuffer)
                sb.Append(state.Sb);
            else
            {
                // Nested calls break the line after a closed group once the buffer passes 40
                // characters plus the indent.
                if (state.Sb.Length > 40 + state.Ident.Length && state.Sb.ToString().Last() == ')')
                {
                    sb.AppendLine(state.Sb.ToString());
                    state.Sb = new StringBuilder();
                    state.Sb.Append($"{state.Ident}    ");
                }
            }

        }
        /// <summary>
        /// Joins the non-blank parts in order: Alias T and Column Id give "T.[Id]", Value 5 alone
        /// gives "5". The alias is not bracketed.
        /// </summary>
        private string WhereValueToString(SqlWhereConditionValue sqlWhereConditionValue)
        {
            string str = "";
            if (!string.IsNullOrWhiteSpace(sqlWhereConditionValue.Alias))
            {
                str += sqlWhereConditionValue.Alias + ".";
            }
            if (!string.IsNullOrWhiteSpace(sqlWhereConditionValue.Column))
            {
                str += "[" + sqlWhereConditionValue.Column + "]";
            }
            if (!string.IsNullOrWhiteSpace(sqlWhereConditionValue.Value))
                str += sqlWhereConditionValue.Value;
            return str;
        }
        /// <summary>
        /// NA and any value without a case map to an empty string.
        /// </summary>
        private string WhereOperatorToString(SqlWhereConditionOperator whereOperator)
        {
            switch (whereOperator)
            {
                case SqlWhereConditionOperator.And:
                    return "AND";
                case SqlWhereConditionOperator.Or:
                    return "OR";
                case SqlWhereConditionOperator.Not:
                    return "NOT";
                case SqlWhereConditionOperator.Eq:
                    return "=";
                case SqlWhereConditionOperator.Ne:
                    return "<>";
                case SqlWhereConditionOperator.Gt:
                    return ">";
                case SqlWhereConditionOperator.Gte:
                    return ">=";
                case SqlWhereConditionOperator.Lt:
                    return "<";
                case SqlWhereConditionOperator.Lte:
                    return "<=";
                case SqlWhereConditionOperator.NA:
                    return "";
                case SqlWhereConditionOperator.In:
                    return "IN";
                default:
                    return "";

            }
        }
    }
}
