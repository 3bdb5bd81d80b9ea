// Stand-in for SQL Server (see Program.cs): reading and writing the TDS 7.4 wire format (MS-TDS).
using System.Data;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds the token stream of one response; the session splits it into packets.</summary>
public class TdsWriter
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, sort id 52.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    public const string CollationName = "SQL_Latin1_General_CP1_CI_AS";
    public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;

    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _w;

    public TdsWriter() => _w = new BinaryWriter(_stream, Encoding.Unicode);

    public byte[] ToArray() => _stream.ToArray();

    public void Raw(byte[] bytes) => _w.Write(bytes);

    private void Token(byte type, Action<BinaryWriter> body)
    {
        var part = new MemoryStream();
        body(new BinaryWriter(part, Encoding.Unicode));
        _w.Write(type);
        _w.Write((ushort)part.Length);
        _w.Write(part.ToArray());
    }

    private static void BVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Token(0xE3, w =>
    {
        w.Write(type);
        BVarChar(w, newValue);
        BVarChar(w, oldValue);
    });

    public void CollationChange() => Token(0xE3, w =>
    {
        w.Write((byte)7);
        w.Write((byte)Collation.Length);
        w.Write(Collation);
        w.Write((byte)0);
    });

    public void LoginAck() => Token(0xAD, w =>
    {
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, "Microsoft SQL Server");
        w.Write(new byte[] { 16, 0, 0x10, 0x00 });
    });

    public void Error(int number, string message) => Token(0xAA, w =>
    {
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, "SqlServerStandIn");
        BVarChar(w, "");
        w.Write(1);
    });

    public void Done(byte token, ushort status, ushort command, long count)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(count);
    }

    public void ColumnMetadata(IList<(string Name, SqlType Type)> columns)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        foreach (var (name, type) in columns)
        {
            _w.Write(0);
            // Every column gets the same user type and flags, whatever the table's nullability or
            // identity, whereas SQL Server sends each column's own.
            _w.Write((ushort)0x09);
            TypeInfo(type);
            BVarChar(_w, name);
        }
    }

    private static int DecimalBytes(byte precision) => precision <= 9 ? 4 : precision <= 19 ? 8 : precision <= 28 ? 12 : 16;

    private static int TimeBytes(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    private void TypeInfo(SqlType type)
    {
        switch (type.Db)
        {
            case SqlDbType.Int: _w.Write(new byte[] { 0x26, 4 }); break;
            case SqlDbType.BigInt: _w.Write(new byte[] { 0x26, 8 }); break;
            case SqlDbType.SmallInt: _w.Write(new byte[] { 0x26, 2 }); break;
            case SqlDbType.TinyInt: _w.Write(new byte[] { 0x26, 1 }); break;
            case SqlDbType.Bit: _w.Write(new byte[] { 0x68, 1 }); break;
            case SqlDbType.Float: _w.Write(new byte[] { 0x6D, 8 }); break;
            case SqlDbType.Real: _w.Write(new byte[] { 0x6D, 4 }); break;
            case SqlDbType.DateTime: _w.Write(new byte[] { 0x6F, 8 }); break;
            case SqlDbType.DateTime2: _w.Write(new byte[] { 0x2A, type.Scale }); break;
            case SqlDbType.Date: _w.Write((byte)0x28); break;
            case SqlDbType.UniqueIdentifier: _w.Write(new byte[] { 0x24, 16 }); break;
            // The length of DECIMALN is that of the widest value, as SQL Server sends it: SqlBulkCopy writes values that long.
            case SqlDbType.Decimal: _w.Write(new byte[] { 0x6A, 17, type.Precision, type.Scale }); break;
            default:
                // Types not handled above, such as money, time or varbinary, also fall here and
                // are described with a character type and a collation, whereas SQL Server sends
                // their own TYPE_INFO.
                _w.Write(type.Db switch { SqlDbType.NVarChar => (byte)0xE7, SqlDbType.NChar => (byte)0xEF, SqlDbType.VarChar => (byte)0xA7, _ => (byte)0xAF });
                _w.Write((ushort)(type.Length < 0 ? 0xFFFF : type.Length * (type.IsUnicode ? 2 : 1)));
                _w.Write(Collation);
                break;
        }
    }

    public void Row(IList<SqlType> types, object[] values)
    {
        _w.Write((byte)0xD1);
        for (int i = 0; i < types.Count; i++)
            Value(types[i], Values.Coerce(values[i], types[i]));
    }

    private void Value(SqlType type, object value)
    {
        if (type.IsString)
        {
            // Non-Unicode text is encoded as ISO-8859-1 here, while SQL_Latin1_General_CP1_CI_AS
            // uses code page 1252, so characters such as the euro sign come out differently from
            // SQL Server.
            var bytes = value == null ? null : (type.IsUnicode ? Encoding.Unicode : Encoding.Latin1).GetBytes((string)value);
            if (type.Length >= 0)
            {
                _w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                _w.Write(bytes ?? []);
                return;
            }
            // (MAX) types go as PLP: the total length, one chunk, then the terminator.
            _w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
            if (bytes?.Length > 0)
            {
                _w.Write(bytes.Length);
                _w.Write(bytes);
            }
            if (bytes != null)
                _w.Write(0);
            return;
        }
        if (value == null)
        {
            _w.Write((byte)0);
            return;
        }
        switch (value)
        {
            case int v: _w.Write((byte)4); _w.Write(v); break;
            case long v: _w.Write((byte)8); _w.Write(v); break;
            case short v: _w.Write((byte)2); _w.Write(v); break;
            case byte v: _w.Write((byte)1); _w.Write(v); break;
            case bool v: _w.Write((byte)1); _w.Write(v); break;
            case double v: _w.Write((byte)8); _w.Write(v); break;
            case float v: _w.Write((byte)4); _w.Write(v); break;
            case Guid v: _w.Write((byte)16); _w.Write(v.ToByteArray()); break;
            case decimal v:
                var length = DecimalBytes(type.Precision);
                var bits = decimal.GetBits(v);
                var mantissa = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0]) * BigInteger.Pow(10, type.Scale - v.Scale);
                var magnitude = new byte[length];
                mantissa.ToByteArray(true).CopyTo(magnitude, 0);
                _w.Write((byte)(1 + length));
                _w.Write((byte)(v < 0 ? 0 : 1));
                _w.Write(magnitude);
                break;
            case DateTime v when type.Db == SqlDbType.DateTime:
                _w.Write((byte)8);
                _w.Write((v.Date - new DateTime(1900, 1, 1)).Days);
                _w.Write((uint)Math.Round(v.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                break;
            case DateTime v:
                var timeBytes = type.Db == SqlDbType.Date ? 0 : TimeBytes(type.Scale);
                _w.Write((byte)(timeBytes + 3));
                var time = BitConverter.GetBytes(v.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - type.Scale));
                _w.Write(time, 0, timeBytes);
                _w.Write(BitConverter.GetBytes((v.Date - DateTime.MinValue).Days), 0, 3);
                break;
        }
    }
}

/// <summary>Reads the parts of a client message: strings, TYPE_INFO and values (parameters, bulk rows).</summary>
public class TdsReader(byte[] data) : BinaryReader(new MemoryStream(data), Encoding.Unicode)
{
    public record TypeInfo(byte Type, int MaxLength, byte Scale);

    public bool AtEnd => BaseStream.Position >= BaseStream.Length;

    public string Chars(int count) => Encoding.Unicode.GetString(ReadBytes(count * 2));

    public string BVarChar() => Chars(ReadByte());

    public TypeInfo ReadTypeInfo()
    {
        var type = ReadByte();
        switch (type)
        {
            case 0x1F: return new(type, 0, 0);
            case 0x30 or 0x32: return new(type, 1, 0);
            case 0x34: return new(type, 2, 0);
            case 0x38 or 0x3B or 0x3A or 0x7A: return new(type, 4, 0);
            case 0x7F or 0x3E or 0x3D or 0x3C: return new(type, 8, 0);
            case 0x28: return new(type, 3, 0);
            case 0x29 or 0x2A or 0x2B: return new(type, 0, ReadByte());
            case 0x6A or 0x6C:
                var length = ReadByte();
                ReadByte();
                return new(type, length, ReadByte());
            case 0xA7 or 0xAF or 0xE7 or 0xEF:
                var maxLength = ReadUInt16();
                ReadBytes(5);
                return new(type, maxLength, 0);
            case 0xA5 or 0xAD: return new(type, ReadUInt16(), 0);
            case 0x23 or 0x63:
                var textLength = ReadInt32();
                ReadBytes(5);
                return new(type, textLength, 0);
            case 0x22: return new(type, ReadInt32(), 0);
            default: return new(type, ReadByte(), 0);
        }
    }

    private static bool IsFixed(byte type) => type is 0x1F or 0x30 or 0x32 or 0x34 or 0x38 or 0x3B or 0x3A or 0x7A or 0x7F or 0x3E or 0x3D or 0x3C;

    public object ReadValue(TypeInfo info)
    {
        var type = info.Type;
        bool shortLength = type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD, longLength = type is 0x23 or 0x63 or 0x22;
        byte[] bytes;
        if (IsFixed(type))
            bytes = ReadBytes(info.MaxLength);
        else if (shortLength && info.MaxLength == 0xFFFF)
        {
            if (ReadUInt64() == ulong.MaxValue)
                return null;
            var plp = new MemoryStream();
            for (var chunk = ReadInt32(); chunk > 0; chunk = ReadInt32())
                plp.Write(ReadBytes(chunk));
            bytes = plp.ToArray();
        }
        else
        {
            var length = shortLength ? ReadUInt16() : longLength ? ReadInt32() : ReadByte();
            if (shortLength ? length == 0xFFFF : longLength ? length < 0 : length == 0)
                return null;
            bytes = ReadBytes(length);
        }
        return type switch
        {
            0x1F => null,
            0x30 or 0x34 or 0x38 or 0x7F or 0x26 => bytes.Length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => (object)BitConverter.ToInt64(bytes) },
            0x32 or 0x68 => bytes[0] != 0,
            0x3B or 0x3E or 0x6D => bytes.Length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
            0x3A or 0x3D or 0x6F => bytes.Length == 4
                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes)).AddMinutes(BitConverter.ToUInt16(bytes, 2))
                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * (TimeSpan.TicksPerSecond / 300.0))),
            0x3C or 0x7A or 0x6E => (bytes.Length == 4 ? BitConverter.ToInt32(bytes) : (long)BitConverter.ToInt32(bytes) << 32 | BitConverter.ToUInt32(bytes, 4)) / 10000m,
            0x6A or 0x6C => (decimal)new BigInteger(bytes.AsSpan(1), true) / (decimal)Math.Pow(10, info.Scale) * (bytes[0] == 0 ? -1 : 1),
            0x24 => new Guid(bytes),
            0x28 => DateTime.MinValue.AddDays(bytes[0] | bytes[1] << 8 | bytes[2] << 16),
            0x2A => DateTime.MinValue.AddDays(bytes[^3] | bytes[^2] << 8 | bytes[^1] << 16)
                .AddTicks(BitConverter.ToInt64([.. bytes[..^3], .. new byte[11 - bytes.Length]]) * (long)Math.Pow(10, 7 - info.Scale)),
            0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(bytes),
            0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(bytes),
            _ => bytes,
        };
    }
}
