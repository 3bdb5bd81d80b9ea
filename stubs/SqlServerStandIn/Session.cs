// Stand-in for SQL Server (see Program.cs): one client connection, its packets and its messages (MS-TDS).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class Session(StandInServer server, TcpClient client)
{
    private const byte Batch = 0x01, Rpc = 0x03, Attention = 0x06, BulkLoad = 0x07, Login7 = 0x10, PreLogin = 0x12;
    private const ushort ExecuteSqlProcId = 10;

    private readonly NetworkStream _stream = client.GetStream();
    private int _packetSize = 4096;
    private int _loginPacketSize = 4096;

    public StandInServer Server => server;
    public int Spid { get; private set; }
    public Database Database { get; set; }
    public Dictionary<string, Table> TempTables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> GlobalTempTables { get; } = [];
    public bool FmtOnly { get; set; }
    /// <summary>The table that the last `insert bulk` named, which the next BulkLoad message fills.</summary>
    public Table PendingBulk { get; set; }

    public void Run()
    {
        try
        {
            while (ReadMessage() is var (type, status, payload))
            {
                lock (server.Lock)
                {
                    if ((status & 0x08) != 0)
                        Reset();
                    var writer = new TdsWriter();
                    var close = Handle(type, payload, writer);
                    Send(writer.ToArray());
                    _packetSize = _loginPacketSize;
                    if (close)
                        break;
                }
            }
        }
        catch (Exception e)
        {
            if (e is not (IOException or SocketException or ObjectDisposedException))
                Console.Error.WriteLine(e);
        }
        finally
        {
            lock (server.Lock)
                End();
            client.Close();
        }
    }

    /// <summary>KILL: ends the session at once and closes its connection.</summary>
    public void Kill()
    {
        End();
        client.Close();
    }

    private void End()
    {
        server.Sessions.Remove(this);
        foreach (var name in GlobalTempTables)
            server.GlobalTempTables.Remove(name);
        GlobalTempTables.Clear();
        TempTables.Clear();
    }

    /// <summary>The reset of a pooled connection: its temp tables and settings go.</summary>
    private void Reset()
    {
        TempTables.Clear();
        FmtOnly = false;
        PendingBulk = null;
    }

    private (byte Type, byte Status, byte[] Payload)? ReadMessage()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        do
        {
            if (!ReadExactly(header))
                return null;
            if (payload.Length == 0)
                (type, status) = (header[0], header[1]);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body))
                return null;
            payload.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, status, payload.ToArray());
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    private void Send(byte[] data)
    {
        var offset = 0;
        byte packetId = 1;
        do
        {
            var length = Math.Min(_packetSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)Spid);
            packet[6] = packetId++;
            data.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            _stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
    }

    /// <summary>Answers one client message; returns true when the connection is to close after the answer.</summary>
    private bool Handle(byte type, byte[] payload, TdsWriter writer)
    {
        switch (type)
        {
            case PreLogin:
                // VERSION, ENCRYPTION (NOT_SUP: no TLS), INSTOPT, THREADID, MARS, then the terminator.
                writer.Raw([0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01, 0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
                    16, 0, 0x10, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00]);
                return false;
            case Login7:
                return Login(new TdsReader(payload), writer);
            case Attention:
                // Unlike SQL Server, which cancels the running request, this acknowledges the
                // attention at once: messages are read one at a time, so no request of this
                // session is still running when it arrives.
                writer.Done(TdsWriter.DoneToken, 0x20, 0, 0);
                return false;
            case Batch:
            case Rpc:
                var reader = new TdsReader(payload);
                reader.BaseStream.Position = reader.ReadUInt32();
                var inProc = type == Rpc;
                try
                {
                    var executor = new Executor(this, writer, inProc);
                    if (inProc)
                        RunProcedure(reader, executor);
                    else
                        executor.Run(reader.Chars((int)(reader.BaseStream.Length - reader.BaseStream.Position) / 2));
                    writer.Done(inProc ? TdsWriter.DoneProcToken : TdsWriter.DoneToken, 0, 0, 0);
                }
                catch (Exception e)
                {
                    Fail(writer, e, inProc ? TdsWriter.DoneProcToken : TdsWriter.DoneToken);
                }
                return false;
            case BulkLoad:
                try
                {
                    writer.Done(TdsWriter.DoneToken, 0x10, 0x07, Load(new TdsReader(payload), new Executor(this, writer, false)));
                }
                catch (Exception e)
                {
                    Fail(writer, e, TdsWriter.DoneToken);
                }
                return false;
            default:
                writer.Error(50000, $"The stand-in does not serve TDS messages of type {type}.");
                writer.Done(TdsWriter.DoneToken, 0x02, 0, 0);
                return false;
        }
    }

    /// <summary>Reports a failed request: the error, with SQL Server's number where it has one, then DONE with its error bit; internal faults are logged.</summary>
    private static void Fail(TdsWriter writer, Exception e, byte doneToken)
    {
        if (e is not SqlError)
            Console.Error.WriteLine(e);
        writer.Error((e as SqlError)?.Number ?? 50000, e.Message);
        writer.Done(doneToken, 0x02, 0, 0);
    }

    /// <summary>LOGIN7: any user and password; the session starts in the login's database, which must exist.</summary>
    private bool Login(TdsReader reader, TdsWriter writer)
    {
        reader.BaseStream.Position = 8;
        var packetSize = reader.ReadInt32();
        reader.BaseStream.Position = 68;
        int offset = reader.ReadUInt16(), length = reader.ReadUInt16();
        reader.BaseStream.Position = offset;
        var name = length == 0 ? "master" : reader.Chars(length);
        if (!server.Databases.TryGetValue(name, out var database))
        {
            writer.Error(4060, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            writer.Done(TdsWriter.DoneToken, 0x02, 0, 0);
            return true;
        }
        Database = database;
        Spid = server.NextSpid();
        server.Sessions.Add(this);
        writer.EnvChange(1, database.Name, "master");
        writer.CollationChange();
        writer.LoginAck();
        writer.EnvChange(4, packetSize.ToString(), _packetSize.ToString());
        writer.Done(TdsWriter.DoneToken, 0, 0, 0);
        _loginPacketSize = packetSize;
        return false;
    }

    /// <summary>An RPC request: sp_executesql with its statement, its parameter list and the parameters' values.</summary>
    private static void RunProcedure(TdsReader reader, Executor executor)
    {
        var nameLength = reader.ReadUInt16();
        // Only sp_executesql is run, whether named or given by its procedure id; any other
        // procedure, including those that SQL Server offers such as sp_prepare, fails with error
        // 2812.
        var procedure = nameLength == 0xFFFF ? reader.ReadUInt16() == ExecuteSqlProcId ? "sp_executesql" : "" : reader.Chars(nameLength);
        reader.ReadUInt16();
        var values = new List<(string Name, object Value)>();
        while (!reader.AtEnd)
        {
            var name = reader.BVarChar();
            // The parameter's status flags are skipped, so OUTPUT parameters never get values
            // back, unlike SQL Server, which returns them after the statement.
            reader.ReadByte();
            values.Add((name, reader.ReadValue(reader.ReadTypeInfo())));
        }
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        // The second value, the declared parameter list, is skipped: each parameter takes the type
        // of the value the client sent, whereas SQL Server uses the types in that list.
        foreach (var (name, value) in values.Skip(2))
            executor.SetVariable(name, Values.TypeOf(value), value);
        executor.Run((string)values[0].Value);
    }

    /// <summary>A BulkLoad message: COLMETADATA, then ROW tokens, then DONE; the rows go into the pending `insert bulk` table.</summary>
    private int Load(TdsReader reader, Executor executor)
    {
        var table = PendingBulk ?? throw new SqlError(4022, "Bulk load data was expected but not sent.");
        PendingBulk = null;
        reader.ReadByte();
        var columns = new List<(int Index, TdsReader.TypeInfo Info)>();
        for (int i = reader.ReadUInt16(); i > 0; i--)
        {
            reader.ReadUInt32();
            reader.ReadUInt16();
            var info = reader.ReadTypeInfo();
            columns.Add((table.IndexOf(reader.BVarChar()), info));
        }
        var rows = new List<object[]>();
        while (reader.ReadByte() == 0xD1)
        {
            var row = executor.NewRow(table);
            foreach (var (index, info) in columns)
                row[index] = Values.Coerce(reader.ReadValue(info), table.Columns[index].Type);
            rows.Add(row);
        }
        executor.Insert(table, rows);
        return rows.Count;
    }
}
