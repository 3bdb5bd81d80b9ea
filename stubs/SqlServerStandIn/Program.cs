// SqlServerStandIn: a stand-in for SQL Server, not SQL Server. No SQL Server can be had where this project is
// built and tested, so this small TDS 7.4 server on 127.0.0.1 serves System.Data.SqlClient instead: it parses each
// batch with Microsoft.SqlServer.TransactSql.ScriptDom and executes the parse tree over databases held in memory.
// It serves what Alsano.SqlUtils sends and no more. First argument: the port.
using SqlServerStandIn;

using var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
Thread.Sleep(Timeout.Infinite);
