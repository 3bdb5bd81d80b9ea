/*
 * Starts one SQL Server in-process and exposes connection strings and small helpers for the
 * database tests. Through StandInCollection, xUnit creates it once for the "StandIn" collection
 * and disposes it, stopping the server, after the last test. Execute, CreateTable and Insert each
 * open their own connection through ConnectionString.
 */
using System.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace Alsano.SqlUtils.Tests;

/// <summary>Starts the SQL Server stand-in in-process on a free loopback port for the database tests.</summary>
public sealed class StandInFixture : IDisposable
{
    private readonly StandInServer _server = new();

    /// <summary>
    /// The database name is inserted as given and defaults to master.
    /// </summary>
    public string ConnectionString(string database = "master") =>
        $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={database};User ID=sa;Password=x";

    /// <summary>Runs SQL with its values as parameters; returns the rows it affected.</summary>
    public int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        // Always connects to master, so the SQL must name any other database itself, as CREATE
        // DATABASE does.
        using var connection = new SqlConnection(ConnectionString());
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        connection.Open();
        return command.ExecuteNonQuery();
    }

    public OrderTable CreateTable(string name)
    {
        var table = new OrderTable(ConnectionString(), name);
        // Dropped and created again, so each test gets an empty table even when it reuses a name.
        table.DropCreateTable();
        return table;
    }

    public void Insert(string table, params Order[] orders)
    {
        // One INSERT per order, each on its own connection. Note is not listed, so it takes the
        // column's default.
        foreach (var order in orders)
            Execute($"INSERT INTO {table} (Id, OrderName, Amount, Created, Qty) VALUES (@id, @name, @amount, @created, @qty)",
                ("@id", order.Id), ("@name", order.Name), ("@amount", order.Amount), ("@created", order.Created), ("@qty", order.Qty));
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// The name must match the [Collection("StandIn")] attribute on test classes; xUnit runs tests in
/// one collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("StandIn")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}
