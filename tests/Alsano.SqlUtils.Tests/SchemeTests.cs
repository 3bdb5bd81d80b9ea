/*
 * Checks SqlSchemeCreator against the SQL Server started by the shared collection fixture.
 * Migrating the same database twice must record each migration only once and leave one Customers
 * row, and migrating a newly created database must apply both migrations. DropDb must remove a
 * database even while a pooled connection still holds it. Results are read back with
 * SqlCommandReader.ExecuteToDictionary, whose rows are indexed by column name.
 */
using System.Data.SqlClient;
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlLinqQuery;
using Xunit;

namespace Alsano.SqlUtils.Tests;

[Collection("StandIn")]
public class SchemeTests(StandInFixture standIn)
{
    [Fact]
    public void UpdateSchemeCreatesTheDatabaseAndRunsEachMigrationOnce()
    {
        var connectionString = standIn.ConnectionString("Migrated");

        new SqlSchemeCreator().UpdateScheme(typeof(SchemeTests).Assembly, connectionString);
        // The second run must find both migrations already in __SqlMigrationHistory and apply
        // neither; the history check below would otherwise show duplicates.
        new SqlSchemeCreator().UpdateScheme(typeof(SchemeTests).Assembly, connectionString);

        var history = SqlCommandReader.ExecuteToDictionary(connectionString, "SELECT MigrationId FROM __SqlMigrationHistory ORDER BY MigrationId");
        Assert.Equal(["001_CreateCustomers", "002_AddCountry"], history.Select(x => x["MigrationId"]));
        var customer = Assert.Single(SqlCommandReader.ExecuteToDictionary(connectionString, "SELECT Id, Name, Country FROM Customers"));
        Assert.Equal(("Ada", "IT"), (customer["Name"], customer["Country"]));

        // Created here with no tables at all, so UpdateScheme must build the history table and run
        // both migrations itself.
        standIn.Execute("CREATE DATABASE MigratedEmpty");
        new SqlSchemeCreator().UpdateScheme(typeof(SchemeTests).Assembly, standIn.ConnectionString("MigratedEmpty"));
        Assert.Equal(2, SqlCommandReader.ExecuteToDictionary(standIn.ConnectionString("MigratedEmpty"), "SELECT MigrationId FROM __SqlMigrationHistory").Count);
    }

    [Fact]
    public void DropDbDropsADatabaseInUse()
    {
        standIn.Execute("CREATE DATABASE Dropped");
        var connectionString = standIn.ConnectionString("Dropped");
        // Disposing returns the open connection to the SqlClient pool rather than closing its
        // session, so Dropped is still in use when DropDb runs.
        using (var pooled = new SqlConnection(connectionString))
            pooled.Open();

        new SqlSchemeCreator().DropDb(connectionString);

        // Queried through master, since Dropped itself can no longer be opened.
        Assert.Empty(SqlCommandReader.ExecuteToDictionary(standIn.ConnectionString(), "SELECT name FROM sys.databases WHERE name = 'Dropped'"));
        // SqlClient tries a login refused with 4060 once more after ConnectRetryInterval (10 s); once is enough here.
        using var again = new SqlConnection(connectionString + ";ConnectRetryCount=0");
        Assert.Equal(4060, Assert.Throws<SqlException>(again.Open).Number);
    }
}
