/*
 * Holds the connection string and the table description, and runs the schema and bulk write
 * commands that need only that description. SetTableDescription must be called, directly or
 * through the typed subclass's Init, before any method here, because each one builds its SQL from
 * SqlTableDescription. Each method opens and disposes its own connection.
 */
using System.Data;
using System.Data.SqlClient;

namespace Alsano.SqlUtils.SqlTable;

public abstract class BaseSqlTable
{
    protected readonly string _connectionString;

    /// <summary>
    /// To be used in projects where the code for development and production are different.
    /// </summary>
    public TableDescriptionGenerator TableDescriptionGenerator { get; protected set; }

    /// <summary>
    /// To be used in projects where the code for development and production are the same.
    /// </summary>    
    public Alsano.SqlUtils.SqlDescriptions.SqlTableDescription SqlTableDescription { get; private set; }

    public BaseSqlTable(string connectionString) {
        _connectionString = connectionString;
    }

    /// <summary>
    /// To be used in projects where the code for development and production are the same.
    /// </summary>
    /// <param name="sqlTableDescription"></param>
    public void SetTableDescription(Alsano.SqlUtils.SqlDescriptions.SqlTableDescription sqlTableDescription) {
        SqlTableDescription = sqlTableDescription;
    }

    public string GenerateCreateTableScript() {
        var scriptsGenerator = new Alsano.SqlUtils.Scripts.ScriptsGenerator();
        return scriptsGenerator.GenerateCreateTableScript(SqlTableDescription, null, false);
    }

    /// <summary>
    /// Drop and create are sent as one batch; OBJECT_ID with type 'U' finds only a user table, so
    /// the drop is skipped when the table does not exist yet.
    /// </summary>
    public void DropCreateTable()
    {
        using (var conn = new SqlConnection()) {
            conn.ConnectionString = _connectionString;            
            var scriptsGenerator = new Alsano.SqlUtils.Scripts.ScriptsGenerator();
            using (SqlCommand command = new SqlCommand(
                $"IF OBJECT_ID('{SqlTableDescription.Name}', 'U') IS NOT NULL DROP TABLE {SqlTableDescription.Name}; {scriptsGenerator.GenerateCreateTableScript(SqlTableDescription, null, false)}", conn)) {
                conn.Open();
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Upserts in three steps on one open connection: create a temporary table shaped like the
    /// target, bulk copy the rows into it, then run the generated MERGE from it. The ignore and
    /// only sets go to the merge script to choose the updated columns.
    /// </summary>
    public void BulkUpsert(DataTable dataTable, HashSet<string>? ignoreFieldsForUpdate = null, HashSet<string>? onlyFieldsForUpdate = null) {
        using (var conn = new SqlConnection())        
        {
            conn.ConnectionString = _connectionString;
            using (var cmd = new SqlCommand("", conn))
            {
                conn.Open();
                // The single # makes a session-local table, so the bulk copy and the merge must
                // share conn; the table goes away when the connection closes.
                string tmpTableName = $"#{SqlTableDescription.Name}_{DateTime.UtcNow.Ticks}";
                cmd.CommandText = new Alsano.SqlUtils.Scripts.ScriptsGenerator().GenerateCreateTableScript(SqlTableDescription, tmpTableName, false);
                cmd.ExecuteNonQuery();

                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                {
                    bulkCopy.BulkCopyTimeout = 660;
                    bulkCopy.DestinationTableName = tmpTableName;
                    bulkCopy.WriteToServer(dataTable);
                    bulkCopy.Close();

                    cmd.CommandTimeout = 300;
                    cmd.CommandText = new Alsano.SqlUtils.Scripts.ScriptsGenerator().GenerateMergeIntoScript(SqlTableDescription, tmpTableName, ignoreFieldsForUpdate, onlyFieldsForUpdate);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }    
}
