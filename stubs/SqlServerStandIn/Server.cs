// Stand-in for SQL Server (see Program.cs): the listener, its catalog and the sessions it serves.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

/// <summary>
/// A stand-in for SQL Server on 127.0.0.1: it speaks TDS 7.4 without TLS to System.Data.SqlClient and keeps
/// its databases in memory. Port 0 picks a free port; Port tells which.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly TcpListener _listener;
    private int _nextId = 4;
    private int _nextSpid = 50;

    /// <summary>Every request runs under this lock, so statements never interleave.</summary>
    public object Lock { get; } = new();
    public Dictionary<string, Database> Databases { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Table> GlobalTempTables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Session> Sessions { get; } = [];
    public int Port { get; }

    public StandInServer(int port = 0)
    {
        Databases["master"] = new Database { Name = "master", Id = 1 };
        Databases["tempdb"] = new Database { Name = "tempdb", Id = 2 };
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                var session = new Session(this, _listener.AcceptTcpClient());
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
        }
    }

    public int NextId() => Interlocked.Increment(ref _nextId);

    public int NextSpid() => Interlocked.Increment(ref _nextSpid);

    public void Dispose()
    {
        _listener.Stop();
        lock (Lock)
            foreach (var session in Sessions.ToList())
                session.Kill();
    }
}
