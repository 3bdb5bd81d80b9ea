/*
 * Applies SQL migration scripts embedded in an assembly to a SQL Server database, and can also
 * drop that database. UpdateScheme first makes sure the database and its __SqlMigrationHistory
 * table exist, working through a connection to master. It then reads the ids of migrations already
 * applied and lists the embedded resources under "<assembly name>.SqlMigrations.", sorted by name.
 * Each migration not yet recorded is run, and its id is inserted into the history table. A
 * migration id is the resource name with the prefix and ".sql" removed, so one string links the
 * resource, its history row and its run order. DropDb also works through master: it forces
 * single-user mode and ends other sessions before dropping.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Alsano.SqlUtils.Scripts
{
    public class SqlSchemeCreator
    {
        /// <summary>
        /// EnsureDatabaseExist must run first, because the history query fails when the table is
        /// missing. Migrations run in sorted name order, so "10_x" sorts before "2_x" unless
        /// numbers are zero-padded.
        /// </summary>
        public void UpdateScheme(Assembly assembly, string connectionString)
        {
            EnsureDatabaseExist(connectionString);
            var existingMigrations = GetExistingSqlMigrations(connectionString);
            var assemblyMigrations = GetAssemblySqlMigrations(assembly);
            foreach (var migration in assemblyMigrations)
            {
                // The match is an exact string comparison, so a renamed resource counts as new and
                // runs again.
                if (!existingMigrations.Contains(migration))
                {
                    // A script that throws stops the loop, and every later migration is left unrun
                    // until the next call.
                    RunSqlMigration(assembly, connectionString, migration);
                }
            }
        }

        /// <summary>
        /// Returns whatever ExecuteNonQuery reports for the drop batch.
        /// </summary>
        public int DropDb(string connectionString)
        {

            var conStrBuilder = new SqlConnectionStringBuilder(connectionString);
            string dbName = conStrBuilder.InitialCatalog;
            // The connection goes to master so that this session is not itself using the database
            // being dropped.
            conStrBuilder.InitialCatalog = "master";
            // Identifiers cannot be passed as parameters, so the name is bracket-escaped instead:
            // a]b becomes [a]]b]. The sys.databases lookups use @dbName.
            string escapedName = dbName.Replace("]", "]]");

            // Rolls back and disconnects the other sessions; it is skipped when the database does
            // not exist.
            var singleUserSql = $@"IF EXISTS(select NULL from sys.databases where name= @dbName) 
BEGIN  
    ALTER DATABASE [{escapedName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;  
END 
";

            // Each pass builds one "Kill n;" statement per remaining session on the database,
            // skipping this one (@@SPID), then drops the database. The loop repeats while the
            // database still exists.
            var dropSql = $@"WHILE EXISTS(select NULL from sys.databases where name= @dbName) 
BEGIN 
    DECLARE @SQL varchar(max) 
    SELECT @SQL = COALESCE(@SQL, '') + 'Kill ' + Convert(varchar, SPId) + ';' 
    FROM MASTER..SysProcesses 
    WHERE DBId = DB_ID(@dbName) AND SPId<> @@SPId 
    EXEC(@SQL) 
    DROP DATABASE[{escapedName}] 
END";
            using (var conn = new SqlConnection(conStrBuilder.ToString()))
            {
                conn.Open();
                using (var singleUserCommand = new SqlCommand(singleUserSql, conn))
                {
                    singleUserCommand.Parameters.AddWithValue("@dbName", dbName);
                    singleUserCommand.ExecuteNonQuery();
                    using (var dropCommand = new SqlCommand(dropSql, conn))
                    {
                        dropCommand.Parameters.AddWithValue("@dbName", dbName);
                        return dropCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the database when it is missing, and the history table when the database has
        /// none, as a database created beforehand does not.
        /// </summary>
        private void EnsureDatabaseExist(string connectionString)
        {
            var conStrBuilder = new SqlConnectionStringBuilder(connectionString);
            string dbName = conStrBuilder.InitialCatalog;
            conStrBuilder.InitialCatalog = "master";

            using (var conn = new SqlConnection(conStrBuilder.ToString()))
            {
                conn.Open();
                using (var checkExists = new SqlCommand("SELECT database_id FROM sys.databases WHERE Name = @dbName", conn))
                {
                    checkExists.Parameters.AddWithValue("@dbName", dbName);
                    int result = 0;
                    object oresult = checkExists.ExecuteScalar();
                    // With no matching row, result stays 0 and the database gets created.
                    if (oresult != null)
                        int.TryParse(oresult.ToString(), out result);

                    using (var createCommand = new SqlCommand("CREATE DATABASE [" + dbName.Replace("]", "]]") + "]", conn))
                    {
                        // Creation is skipped when a database_id greater than 0 was found.
                        if (result <= 0)
                            createCommand.ExecuteNonQuery();
                        // The table must be created inside the database, so a second
                        // connection is opened with the original catalog.
                        conStrBuilder.InitialCatalog = dbName;

                        using (var dbConnection = new SqlConnection(conStrBuilder.ToString()))
                        {
                            dbConnection.Open();
                            using (var checkTable = new SqlCommand("SELECT OBJECT_ID(N'__SqlMigrationHistory')", dbConnection))
                            {
                                // OBJECT_ID yields NULL for a missing table, which ExecuteScalar
                                // returns as DBNull rather than int, so the table is then created.
                                if (checkTable.ExecuteScalar() is int)
                                    return;
                            }
                            using (var command =
                                new SqlCommand(@"CREATE TABLE __SqlMigrationHistory(
	[MigrationId] [nvarchar](150) NOT NULL) ON [PRIMARY]", dbConnection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        private List<string> GetExistingSqlMigrations(string connectionString)
        {
            // This uses the original connection string, so the query runs against the migration
            // database, not master.
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var historyCommand = new SqlCommand("SELECT MigrationId FROM __SqlMigrationHistory ORDER BY MigrationId", conn))
                {
                    var reader = historyCommand.ExecuteReader();
                    var dt = new DataTable();
                    dt.Load(reader);
                    // Only the first column is taken, converted to string.
                    return dt.AsEnumerable().Select(x => x.ItemArray[0].ToString()).ToList();
                }
            }
        }

        private List<string> GetAssemblySqlMigrations(System.Reflection.Assembly assembly)
        {
            var resources = assembly.GetManifestResourceNames();
            var resourcePrefix = assembly.GetName().Name + ".SqlMigrations.";

            var migrationFileNames = new List<string>();
            foreach (var resource in resources)
            {
                if (resource.StartsWith(resourcePrefix))
                {
                    // Replace strips every occurrence, so "App.SqlMigrations.001_init.sql" becomes
                    // "001_init".
                    migrationFileNames.Add(resource.Replace(resourcePrefix, "").Replace(".sql", ""));
                }
            }

            return migrationFileNames.OrderBy(x => x).ToList();
        }

        private void RunSqlMigration(Assembly assembly, string connectionString, string sqlMigration)
        {
            var resourcePrefix = assembly.GetName().Name + ".SqlMigrations.";
            // Rebuilds the full resource name by adding back the prefix and ".sql" that
            // GetAssemblySqlMigrations removed.
            var sqlStream = assembly.GetManifestResourceStream(resourcePrefix + sqlMigration + ".sql");
            string sql;
            using (var reader = new StreamReader(sqlStream))
                sql = reader.ReadToEnd();

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // The whole script is sent as one batch, so GO separators, which are not T-SQL,
                // cannot be used.
                using (var command = new SqlCommand(sql, conn))
                {
                    command.ExecuteNonQuery();
                    // The id is recorded only after the script completes, so a failed script
                    // leaves no row and is tried again next time.
                    using (var historyCommand = new SqlCommand("INSERT INTO __SqlMigrationHistory VALUES (@migrationId)", conn))
                    {
                        historyCommand.Parameters.AddWithValue("@migrationId", sqlMigration);
                        historyCommand.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
