// Stand-in for SQL Server (see Program.cs): executes the statements of a batch from their ScriptDom parse tree.
using System.Data;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public partial class Executor(Session session, TdsWriter writer, bool inProc)
{
    private const ushort SelectCommand = 0xC1, InsertCommand = 0xC3, DeleteCommand = 0xC4, MergeCommand = 0x117;
    private static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    private readonly TSql160Parser _parser = new(true);

    private readonly Dictionary<string, (SqlType Type, object Value)> _variables = new(StringComparer.OrdinalIgnoreCase);

    private StandInServer Server => session.Server;

    public void SetVariable(string name, SqlType type, object value) => _variables[name] = (type, Values.Coerce(value, type));

    public void Run(string sql)
    {
        var script = (TSqlScript)_parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            throw new SqlError(102, errors[0].Message);
        if (script.Batches.Count > 1)
            throw new SqlError(102, "Incorrect syntax near 'GO'.");
        foreach (var statement in script.Batches.SelectMany(b => b.Statements))
            Execute(statement);
    }

    private void Done(ushort command = 0, long? count = null) =>
        writer.Done(inProc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken, (ushort)(0x01 | (count.HasValue ? 0x10 : 0)), command, count ?? 0);

    private void Execute(TSqlStatement statement)
    {
        switch (statement)
        {
            case SelectStatement s:
                Select(s);
                return;
            case InsertStatement s:
                Done(InsertCommand, Insert(s.InsertSpecification));
                return;
            case DeleteStatement s:
                Done(DeleteCommand, Delete(s.DeleteSpecification));
                return;
            case MergeStatement s:
                Done(MergeCommand, Merge(s.MergeSpecification));
                return;
            case IfStatement s:
                if (Test(s.Predicate, Scope.Empty) == true)
                    Execute(s.ThenStatement);
                else if (s.ElseStatement != null)
                    Execute(s.ElseStatement);
                return;
            case WhileStatement s:
                while (Test(s.Predicate, Scope.Empty) == true)
                    Execute(s.Statement);
                return;
            case BeginEndBlockStatement s:
                s.StatementList.Statements.ToList().ForEach(Execute);
                return;
            case DeclareVariableStatement s:
                foreach (var declaration in s.Declarations)
                {
                    var type = SqlType.From(declaration.DataType);
                    // A second DECLARE of the same name in one batch keeps the first type here and
                    // only reassigns the value, where SQL Server refuses it with error 134.
                    _variables.TryAdd(declaration.VariableName.Value, (type, null));
                    if (declaration.Value != null)
                        SetVariable(declaration.VariableName.Value, type, Eval(declaration.Value, Scope.Empty));
                }
                return;
            case ExecuteStatement { ExecuteSpecification.ExecutableEntity: ExecutableStringList list }:
                new Executor(session, writer, inProc).Run(string.Concat(list.Strings.Select(x => Values.Text(Eval(x, Scope.Empty)))));
                return;
            case ExecuteStatement { ExecuteSpecification.ExecutableEntity: ExecutableProcedureReference procedure }:
                TableCollations(procedure);
                return;
            case PredicateSetStatement s:
                // Only FMTONLY takes effect; any other SET option is accepted and ignored, whereas
                // SQL Server applies it.
                if (s.Options.HasFlag(SetOptions.FmtOnly))
                    session.FmtOnly = s.IsOn;
                break;
            case CreateTableStatement s:
                var table = new Table { Name = s.SchemaObjectName.BaseIdentifier.Value, Id = Server.NextId() };
                AddElements(table, s.Definition);
                AddTable(s.SchemaObjectName, table);
                break;
            case DropTableStatement s:
                foreach (var name in s.Objects)
                    if (!TablesOf(name).Remove(name.BaseIdentifier.Value) && !s.IsIfExists)
                        throw new SqlError(3701, $"Cannot drop the table '{Name(name)}', because it does not exist or you do not have permission.");
                break;
            case AlterTableAddTableElementStatement s:
                AddElements(Table(s.SchemaObjectName), s.Definition);
                break;
            case AlterTableAlterColumnStatement s:
                AlterColumn(Table(s.SchemaObjectName), s);
                break;
            case AlterTableDropTableElementStatement s:
                DropElements(Table(s.SchemaObjectName), s.AlterTableDropTableElements);
                break;
            case CreateIndexStatement s:
                var indexed = Table(s.OnName);
                if (indexed.Indexes.ContainsKey(s.Name.Value))
                    throw new SqlError(1913, $"The operation failed because an index or statistics with name '{s.Name.Value}' already exists on table '{indexed.Name}'.");
                // A UNIQUE index is stored like any other and never enforced, unlike SQL Server,
                // which refuses duplicate keys in it.
                indexed.Indexes[s.Name.Value] = s.Columns.Select(c => indexed.Columns[ColumnIndex(indexed, c.Column)].Name).ToList();
                break;
            case DropIndexStatement s:
                foreach (var clause in s.DropIndexClauses.Cast<DropIndexClause>())
                    if (!Table(clause.Object).Indexes.Remove(clause.Index.Value))
                        throw new SqlError(3701, $"Cannot drop the index '{Name(clause.Object)}.{clause.Index.Value}', because it does not exist or you do not have permission.");
                break;
            case InsertBulkStatement s:
                session.PendingBulk = Table(s.To);
                break;
            case CreateDatabaseStatement s:
                if (Server.Databases.ContainsKey(s.DatabaseName.Value))
                    throw new SqlError(1801, $"Database '{s.DatabaseName.Value}' already exists. Choose a different database name.");
                Server.Databases[s.DatabaseName.Value] = new Database { Name = s.DatabaseName.Value, Id = Math.Max(5, Server.Databases.Values.Max(d => d.Id) + 1) };
                break;
            case DropDatabaseStatement s:
                foreach (var name in s.Databases.Select(d => d.Value))
                {
                    var database = Server.Databases.GetValueOrDefault(name)
                        ?? throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
                    if (Server.Sessions.Any(x => x.Database == database))
                        throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
                    Server.Databases.Remove(name);
                }
                break;
            // The SET options themselves, such as SINGLE_USER, are ignored here, while SQL Server
            // applies them.
            case AlterDatabaseSetStatement s:
                // WITH ROLLBACK IMMEDIATE ends the other sessions in the database at once.
                if (s.Termination?.ImmediateRollback == true)
                    Server.Sessions.Where(x => x != session && x.Database.Name.Equals(s.DatabaseName.Value, IgnoreCase)).ToList().ForEach(x => x.Kill());
                break;
            case KillStatement s:
                var spid = Convert.ToInt32(Eval(s.Parameter, Scope.Empty));
                var target = Server.Sessions.FirstOrDefault(x => x.Spid == spid) ?? throw new SqlError(6106, $"Process ID {spid} is not an active process ID.");
                if (target == session)
                    throw new SqlError(6104, "Cannot use KILL to kill your own process.");
                target.Kill();
                break;
            default:
                // Statements outside these cases, such as UPDATE or CREATE VIEW, fail with 40000,
                // though SQL Server runs them.
                throw new SqlError(40000, $"The stand-in does not execute {statement.GetType().Name}.");
        }
        Done();
    }

    private static string Name(SchemaObjectName name) => string.Join(".", name.Identifiers.Select(x => x.Value));

    private static string Last(ColumnReferenceExpression column) => column.MultiPartIdentifier.Identifiers[^1].Value;

    private static int ColumnIndex(Table table, ColumnReferenceExpression column) =>
        table.IndexOf(Last(column)) is var index and >= 0 ? index : throw new SqlError(207, $"Invalid column name '{Last(column)}'.");

    /// <summary>Where a name lives: ##name among all sessions, #name in this session, else in its database.</summary>
    private Dictionary<string, Table> TablesOf(SchemaObjectName name)
    {
        var baseName = name.BaseIdentifier.Value;
        if (baseName.StartsWith("##"))
            return Server.GlobalTempTables;
        if (baseName.StartsWith('#'))
            return session.TempTables;
        var database = name.DatabaseIdentifier?.Value;
        // A database name that does not exist gives an empty, discarded dictionary, so CREATE
        // TABLE there succeeds with no effect and lookups find nothing, where SQL Server reports
        // that the database does not exist.
        return (string.IsNullOrEmpty(database) ? session.Database : Server.Databases.GetValueOrDefault(database))?.Tables ?? [];
    }

    /// <summary>A table, or one of the system views sys.databases and sysprocesses, or null.</summary>
    private Table FindTable(SchemaObjectName name)
    {
        var baseName = name.BaseIdentifier.Value;
        // These views carry only the columns listed, far fewer than SQL Server's, and
        // sys.default_constraints covers only the session's current database.
        if (baseName.Equals("databases", IgnoreCase) && name.SchemaIdentifier?.Value.Equals("sys", IgnoreCase) == true)
            return View("databases", [("name", new SqlType(SqlDbType.NVarChar, 128)), ("database_id", new SqlType(SqlDbType.Int))],
                Server.Databases.Values.Select(d => new object[] { d.Name, d.Id }));
        if (baseName.Equals("default_constraints", IgnoreCase) && name.SchemaIdentifier?.Value.Equals("sys", IgnoreCase) == true)
            return View("default_constraints", [("name", new SqlType(SqlDbType.NVarChar, 128)), ("parent_object_id", new SqlType(SqlDbType.Int)), ("parent_column_id", new SqlType(SqlDbType.Int))],
                session.Database.Tables.Values.SelectMany(t => t.Columns.Select((c, i) => new object[] { c.DefaultName, t.Id, i + 1 })).Where(r => r[0] != null));
        if (baseName.Equals("sysprocesses", IgnoreCase))
            return View("sysprocesses", [("spid", new SqlType(SqlDbType.SmallInt)), ("dbid", new SqlType(SqlDbType.SmallInt))],
                Server.Sessions.Select(s => new object[] { (short)s.Spid, (short)s.Database.Id }));
        return TablesOf(name).GetValueOrDefault(baseName);
    }

    private static Table View(string name, (string Name, SqlType Type)[] columns, IEnumerable<object[]> rows) =>
        new() { Name = name, Columns = columns.Select(c => new Column { Name = c.Name, Type = c.Type }).ToList(), Rows = rows.ToList() };

    private Table Table(SchemaObjectName name) => FindTable(name) ?? throw new SqlError(208, $"Invalid object name '{Name(name)}'.");

    private void AddTable(SchemaObjectName name, Table table)
    {
        var tables = TablesOf(name);
        if (!tables.TryAdd(table.Name, table))
            throw new SqlError(2714, $"There is already an object named '{table.Name}' in the database.");
        if (table.Name.StartsWith("##"))
            session.GlobalTempTables.Add(table.Name);
    }

    /// <summary>The columns and primary key of CREATE TABLE or ALTER TABLE ADD; rows already there get NULL, or the default of a NOT NULL column.</summary>
    private void AddElements(Table table, TableDefinition definition)
    {
        foreach (var definitionColumn in definition.ColumnDefinitions)
        {
            var column = new Column { Name = definitionColumn.ColumnIdentifier.Value, Type = SqlType.From(definitionColumn.DataType) };
            SetDefault(table, column, definitionColumn.DefaultConstraint);
            if (table.IndexOf(column.Name) >= 0)
                throw new SqlError(2705, $"Column names in each table must be unique. Column name '{column.Name}' in table '{table.Name}' is specified more than once.");
            column.Nullable = definitionColumn.Constraints.OfType<NullableConstraintDefinition>().LastOrDefault()?.Nullable ?? true;
            if (!column.Nullable && column.Default == null && table.Rows.Count > 0)
                throw new SqlError(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified. Column '{column.Name}' cannot be added to non-empty table '{table.Name}'.");
            table.Columns.Add(column);
            var fill = column.Nullable || column.Default == null ? null : Values.Coerce(Eval(column.Default, Scope.Empty), column.Type);
            table.Rows = table.Rows.Select(r => (object[])[.. r, fill]).ToList();
            if (definitionColumn.Constraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey) is { } key)
                SetPrimaryKey(table, key.ConstraintIdentifier?.Value, [column.Name]);
        }
        foreach (var key in definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
            SetPrimaryKey(table, key.ConstraintIdentifier?.Value, key.Columns.Select(c => table.Columns[ColumnIndex(table, c.Column)].Name).ToList());
        foreach (var constraint in definition.TableConstraints.OfType<DefaultConstraintDefinition>())
        {
            var column = table.Columns.ElementAtOrDefault(table.IndexOf(constraint.Column.Value)) ?? throw new SqlError(1752, $"Column '{constraint.Column.Value}' in table '{table.Name}' is invalid for creating a default constraint.");
            if (column.Default != null)
                throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
            SetDefault(table, column, constraint);
        }
    }

    /// <summary>A column's default constraint, named as written or, like SQL Server, after its table and column.</summary>
    private static void SetDefault(Table table, Column column, DefaultConstraintDefinition constraint)
    {
        column.Default = constraint?.Expression;
        column.DefaultName = constraint == null ? null : constraint.ConstraintIdentifier?.Value ?? $"DF__{table.Name}__{column.Name}";
    }

    private static void SetPrimaryKey(Table table, string name, List<string> columns)
    {
        if (table.PrimaryKey.Count > 0)
            throw new SqlError(1779, $"Table '{table.Name}' already has a primary key defined on it.");
        table.PrimaryKeyName = name ?? $"PK__{table.Name}";
        table.PrimaryKey = columns;
        foreach (var column in columns)
            table.Columns[table.IndexOf(column)].Nullable = false;
    }

    private void AlterColumn(Table table, AlterTableAlterColumnStatement statement)
    {
        var index = table.IndexOf(statement.ColumnIdentifier.Value);
        var column = index >= 0 ? table.Columns[index] : throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{statement.ColumnIdentifier.Value}' does not exist in table '{table.Name}'.");
        column.Type = SqlType.From(statement.DataType);
        column.Nullable = statement.AlterTableAlterColumnOption != AlterTableAlterColumnOption.NotNull;
        foreach (var row in table.Rows)
            row[index] = NotNull(table, index, Values.Coerce(row[index], column.Type), "UPDATE");
    }

    private static void DropElements(Table table, IEnumerable<AlterTableDropTableElement> elements)
    {
        foreach (var element in elements)
        {
            var name = element.Name.Value;
            if (element.TableElementType == TableElementType.Column && table.IndexOf(name) is var index and >= 0)
            {
                // Dropping a column that belongs to the primary key or an index, or that has a
                // default, succeeds here and leaves its name in PrimaryKey or Indexes; SQL Server
                // refuses such a drop.
                table.Columns.RemoveAt(index);
                table.Rows = table.Rows.Select(r => r.Where((_, i) => i != index).ToArray()).ToList();
            }
            else if (element.TableElementType != TableElementType.Column && name.Equals(table.PrimaryKeyName, IgnoreCase))
            {
                table.PrimaryKey = [];
                table.PrimaryKeyName = null;
            }
            else if (element.TableElementType != TableElementType.Column && table.Columns.FirstOrDefault(c => name.Equals(c.DefaultName, IgnoreCase)) is { } column)
                SetDefault(table, column, null);
            else
                throw new SqlError(3728, $"'{name}' is not a constraint.");
        }
    }

    /// <summary>A new row of the table: each column's default, or NULL.</summary>
    public object[] NewRow(Table table) =>
        table.Columns.Select(c => c.Default == null ? null : Values.Coerce(Eval(c.Default, Scope.Empty), c.Type)).ToArray();

    /// <summary>The value, unless it is a NULL for a NOT NULL column, which the statement cannot write.</summary>
    private object NotNull(Table table, int index, object value, string statement) =>
        value != null || table.Columns[index].Nullable ? value
            : throw new SqlError(515, $"Cannot insert the value NULL into column '{table.Columns[index].Name}', table '{session.Database.Name}.dbo.{table.Name}'; column does not allow nulls. {statement} fails.");

    private static string Key(Table table, object[] row) =>
        string.Join("\u0001", table.PrimaryKey.Select(c => Values.Text(row[table.IndexOf(c)])?.TrimEnd().ToUpperInvariant()));

    /// <summary>Adds the rows, all or none: a NULL in a NOT NULL column or a duplicate primary key refuses them.</summary>
    public void Insert(Table table, List<object[]> rows)
    {
        var keys = table.Rows.Select(r => Key(table, r)).ToHashSet();
        foreach (var row in rows)
        {
            for (int i = 0; i < table.Columns.Count; i++)
                NotNull(table, i, row[i], "INSERT");
            if (table.PrimaryKey.Count > 0 && !keys.Add(Key(table, row)))
                throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{table.PrimaryKeyName}'. Cannot insert duplicate key in object 'dbo.{table.Name}'. " +
                    $"The duplicate key value is ({string.Join(", ", table.PrimaryKey.Select(c => Values.Text(row[table.IndexOf(c)])))}).");
        }
        table.Rows.AddRange(rows);
    }

    private long Insert(InsertSpecification specification)
    {
        var table = Table(((NamedTableReference)specification.Target).SchemaObject);
        var indexes = specification.Columns.Count > 0 ? specification.Columns.Select(c => ColumnIndex(table, c)).ToList() : Enumerable.Range(0, table.Columns.Count).ToList();
        var rows = new List<object[]>();
        // Only a VALUES source is handled: INSERT ... SELECT or INSERT ... EXEC fails with an
        // InvalidCastException here instead of running as in SQL Server.
        foreach (var values in ((ValuesInsertSource)specification.InsertSource).RowValues)
        {
            if (values.ColumnValues.Count != indexes.Count)
                throw new SqlError(213, "Column name or number of supplied values does not match table definition.");
            var row = NewRow(table);
            for (int i = 0; i < indexes.Count; i++)
                if (values.ColumnValues[i] is not DefaultLiteral)
                    row[indexes[i]] = Values.Coerce(Eval(values.ColumnValues[i], Scope.Empty), table.Columns[indexes[i]].Type);
            rows.Add(row);
        }
        Insert(table, rows);
        return rows.Count;
    }

    /// <summary>DELETE [alias] FROM ... JOIN ... WHERE ...: removes the target's rows that the joined rows hold.</summary>
    private long Delete(DeleteSpecification specification)
    {
        var target = (NamedTableReference)specification.Target;
        var set = specification.FromClause == null ? From(target, null) : From(specification.FromClause.TableReferences, null);
        var name = target.SchemaObject.BaseIdentifier.Value;
        var index = set.Sources.FindIndex(s => s.Alias.Equals(name, IgnoreCase));
        if (index < 0)
            index = set.Sources.FindIndex(s => s.Table.Name.Equals(name, IgnoreCase));
        var table = index >= 0 ? set.Sources[index].Table : Table(target.SchemaObject);
        var doomed = set.Rows.Where(r => specification.WhereClause == null || Test(specification.WhereClause.SearchCondition, new Scope(set.Sources, r)) == true)
            .Select(r => r[index]).Where(r => r != null).ToHashSet(ReferenceEqualityComparer.Instance);
        return table.Rows.RemoveAll(doomed.Contains);
    }

    /// <summary>MERGE: each source row updates the target rows it matches, or is inserted when it matches none.</summary>
    private long Merge(MergeSpecification specification)
    {
        var target = (NamedTableReference)specification.Target;
        var table = Table(target.SchemaObject);
        var source = From(specification.TableReference, null);
        List<Source> sources = [new(specification.TableAlias?.Value ?? target.Alias?.Value ?? table.Name, table), .. source.Sources];
        var updated = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var inserted = new List<object[]>();
        var targetRows = table.Rows.ToList();
        foreach (var sourceRow in source.Rows)
        {
            var matches = targetRows.Where(t => Test(specification.SearchCondition, new Scope(sources, [t, .. sourceRow])) == true).ToList();
            // The clause is chosen by its MATCHED or NOT MATCHED kind alone: an AND condition on
            // it is not read, and NOT MATCHED BY SOURCE and DELETE clauses do nothing, unlike SQL
            // Server.
            var clause = specification.ActionClauses.FirstOrDefault(c => matches.Count > 0 ? c.Condition == MergeCondition.Matched : c.Condition is MergeCondition.NotMatched or MergeCondition.NotMatchedByTarget);
            if (clause?.Action is UpdateMergeAction update)
                foreach (var row in matches)
                {
                    if (!updated.Add(row))
                        throw new SqlError(8672, "The MERGE statement attempted to UPDATE or DELETE the same row more than once.");
                    var scope = new Scope(sources, [row, .. sourceRow]);
                    foreach (var (index, value) in update.SetClauses.Cast<AssignmentSetClause>().Select(c => (ColumnIndex(table, c.Column), Eval(c.NewValue, scope))).ToList())
                        row[index] = NotNull(table, index, Values.Coerce(value, table.Columns[index].Type), "UPDATE");
                }
            else if (clause?.Action is InsertMergeAction insert)
            {
                var scope = new Scope(sources, [null, .. sourceRow]);
                var row = NewRow(table);
                var values = ((ValuesInsertSource)insert.Source).RowValues[0].ColumnValues;
                foreach (var (index, value) in insert.Columns.Select((c, i) => (ColumnIndex(table, c), values[i])))
                    row[index] = Values.Coerce(Eval(value, scope), table.Columns[index].Type);
                inserted.Add(row);
            }
        }
        Insert(table, inserted);
        return updated.Count + inserted.Count;
    }

    /// <summary>sp_tablecollations_100 N'[schema].[table]': one row per column, with the collation of the character columns.</summary>
    private void TableCollations(ExecutableProcedureReference procedure)
    {
        var name = procedure.ProcedureReference.ProcedureReference.Name;
        if (!name.BaseIdentifier.Value.Equals("sp_tablecollations_100", IgnoreCase))
            throw new SqlError(2812, $"Could not find stored procedure '{Name(name)}'.");
        var text = Values.Text(Eval(procedure.Parameters[0].ParameterValue, Scope.Empty));
        // The procedure's database names the table's: tempdb..sp_tablecollations_100 N'.[#t]' reads tempdb..[#t].
        var table = FindTable(_parser.ParseSchemaObjectName(new StringReader($"{name.DatabaseIdentifier?.Value}.{text}".TrimStart('.')), out _))
            ?? throw new SqlError(208, $"Invalid object name '{text}'.");
        var nameType = new SqlType(SqlDbType.NVarChar, 128);
        var types = new[] { new SqlType(SqlDbType.Int), nameType, nameType, nameType };
        writer.ColumnMetadata([("colid", types[0]), ("name", nameType), ("tds_collation_100", nameType), ("collation_100", nameType)]);
        foreach (var (column, i) in table.Columns.Select((c, i) => (c, i)))
            writer.Row(types, [i + 1, column.Name, null, column.Type.IsString ? TdsWriter.CollationName : null]);
        Done(SelectCommand, table.Columns.Count);
    }

    private void Select(SelectStatement statement)
    {
        var result = Query(statement.QueryExpression, null);
        if (result == null)
        {
            Done(SelectCommand);
            return;
        }
        writer.ColumnMetadata(result.Columns);
        if (session.FmtOnly)
        {
            Done();
            return;
        }
        var types = result.Columns.Select(c => c.Type).ToList();
        result.Rows.ForEach(r => writer.Row(types, r));
        Done(SelectCommand, result.Rows.Count);
    }
}
