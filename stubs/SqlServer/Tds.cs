// A stand-in for SQL Server: the TDS 7.4 wire format (packets, tokens, data types) that the stand-in speaks.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace ElraTro.Stubs.SqlServer;

static class PacketType
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
}

/// <summary>Reads whole TDS messages (one or more packets up to end-of-message) and writes replies.</summary>
sealed class TdsStream
{
    readonly NetworkStream _net;
    public int PacketSize { get; set; } = 4096;

    public TdsStream(NetworkStream net) { _net = net; }

    /// <summary>The next message, or null when the client closed. Status carries the reset-connection flag (0x08 / 0x10).</summary>
    public async Task<(byte Type, byte Status, byte[] Data)?> ReadMessageAsync(CancellationToken ct)
    {
        var body = new MemoryStream();
        byte type = 0, firstStatus = 0;
        bool first = true;
        var header = new byte[8];
        while (true)
        {
            if (!await FillAsync(header, ct)) return null;
            if (first) { type = header[0]; firstStatus = header[1]; first = false; }
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new IOException("Bad TDS packet length " + length);
            var data = new byte[length - 8];
            if (!await FillAsync(data, ct)) return null;
            body.Write(data);
            if ((header[1] & 0x01) != 0) break;
        }
        return (type, firstStatus, body.ToArray());
    }

    async Task<bool> FillAsync(byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _net.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    public async Task WriteMessageAsync(byte type, byte[] payload, CancellationToken ct)
    {
        int chunk = PacketSize - 8;
        int offset = 0;
        byte id = 1;
        var output = new MemoryStream();
        do
        {
            int n = Math.Min(chunk, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            var header = new byte[8];
            header[0] = type;
            header[1] = (byte)(last ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            // Header bytes 4 and 5 stay zero; SQL Server puts the session's SPID there in each
            // packet it sends.
            header[6] = id++;
            output.Write(header);
            output.Write(payload, offset, n);
            offset += n;
        } while (offset < payload.Length);
        await _net.WriteAsync(output.ToArray(), ct);
        await _net.FlushAsync(ct);
    }
}

/// <summary>Little-endian reader over a message body.</summary>
sealed class TdsReader
{
    readonly byte[] _b;
    public int Pos;
    public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
    public bool More => Pos < _b.Length;
    public int Length => _b.Length;
    public byte Byte() => _b[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public uint UInt() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public ulong ULong() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());
    public string UsVarChar() => Unicode(UShort());
}

/// <summary>Builds a reply token stream.</summary>
sealed class TokenWriter
{
    public const byte ColMetadata = 0x81, Error = 0xAA, Info = 0xAB, LoginAck = 0xAD, Row = 0xD1, EnvChangeToken = 0xE3,
        Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, ReturnStatus = 0x79;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly MemoryStream _m = new();
    public byte[] ToArray() => _m.ToArray();
    public bool IsEmpty => _m.Length == 0;

    public void Byte(byte v) => _m.WriteByte(v);
    public void UShort(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _m.Write(s); }
    public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
    public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
    public void Bytes(byte[] v) => _m.Write(v);
    public void BVarChar(string s) { s ??= ""; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { s ??= ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Message(bool error, int number, byte state, byte severity, string text, string server, int line = 1)
    {
        var body = new TokenWriter();
        body.Int(number); body.Byte(state); body.Byte(severity);
        // The procedure name is always empty here; SQL Server names the procedure when the message
        // arises inside one.
        body.UsVarChar(text); body.BVarChar(server); body.BVarChar(""); body.Int(line);
        var b = body.ToArray();
        Byte(error ? Error : Info); UShort(b.Length); Bytes(b);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(EnvChangeToken); UShort(1 + 1 + newValue.Length + 1 + oldValue.Length);
        Byte(type); Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void EnvChangeText(byte type, string newValue, string oldValue)
    {
        var n = Encoding.Unicode.GetBytes(newValue); var o = Encoding.Unicode.GetBytes(oldValue ?? "");
        Byte(EnvChangeToken); UShort(1 + 1 + n.Length + 1 + o.Length);
        Byte(type); Byte((byte)newValue.Length); Bytes(n); Byte((byte)(oldValue ?? "").Length); Bytes(o);
    }

    public void DoneToken(byte token, ushort status, ushort curCmd, long rows)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(rows);
    }

    public void Results(ResultSet rs)
    {
        Byte(ColMetadata); UShort(rs.Columns.Count);
        foreach (var c in rs.Columns)
        {
            // Every column is flagged nullable, whatever its definition; SQL Server reports each
            // column's real nullability.
            Int(0); UShort(0x0001 | 0x0008); // nullable, updatable unknown
            WriteTypeInfo(c);
            BVarChar(c.Name ?? "");
        }
        foreach (var row in rs.Rows)
        {
            Byte(Row);
            for (int i = 0; i < rs.Columns.Count; i++) WriteValue(rs.Columns[i], row[i]);
        }
    }

    void WriteTypeInfo(Column c)
    {
        switch (c.Type)
        {
            case SqlType.TinyInt: Byte(0x26); Byte(1); break;
            case SqlType.SmallInt: Byte(0x26); Byte(2); break;
            case SqlType.Int: Byte(0x26); Byte(4); break;
            case SqlType.BigInt: Byte(0x26); Byte(8); break;
            case SqlType.Bit: Byte(0x68); Byte(1); break;
            case SqlType.Float: Byte(0x6D); Byte(8); break;
            case SqlType.DateTime: Byte(0x6F); Byte(8); break;
            case SqlType.Date: Byte(0x28); break;
            // The scale is always 7 here, whereas SQL Server reports the column's declared scale.
            case SqlType.DateTime2: Byte(0x2A); Byte(7); break;
            // The length is fixed at 8000 bytes, or 0xFFFF for max, and the collation is always
            // the one above; SQL Server reports each column's declared length and collation.
            case SqlType.NVarChar: Byte(0xE7); UShort(c.Max ? 0xFFFF : 8000); Bytes(Collation); break;
            case SqlType.VarBinary: Byte(0xA5); UShort(c.Max ? 0xFFFF : 8000); break;
            default: throw new InvalidOperationException("type " + c.Type);
        }
    }

    void WriteValue(Column c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Type)
        {
            case SqlType.TinyInt: case SqlType.SmallInt: case SqlType.Int: case SqlType.BigInt:
            {
                if (isNull) { Byte(0); return; }
                long n = Convert.ToInt64(v);
                int size = c.Type switch { SqlType.TinyInt => 1, SqlType.SmallInt => 2, SqlType.Int => 4, _ => 8 };
                Byte((byte)size);
                for (int i = 0; i < size; i++) Byte((byte)(n >> (8 * i)));
                return;
            }
            case SqlType.Bit: if (isNull) Byte(0); else { Byte(1); Byte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); } return;
            case SqlType.Float: if (isNull) Byte(0); else { Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); } return;
            case SqlType.DateTime:
            {
                if (isNull) { Byte(0); return; }
                var t = (DateTime)v;
                Byte(8);
                Int((int)(t.Date - new DateTime(1900, 1, 1)).TotalDays);
                Int((int)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                return;
            }
            case SqlType.Date:
            {
                if (isNull) { Byte(0); return; }
                int days = (int)(((DateTime)v).Date - DateTime.MinValue).TotalDays;
                Byte(3); Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
                return;
            }
            case SqlType.DateTime2:
            {
                if (isNull) { Byte(0); return; }
                var t = (DateTime)v;
                long time = t.TimeOfDay.Ticks; // 100 ns units = scale 7
                int days = (int)(t.Date - DateTime.MinValue).TotalDays;
                Byte(8);
                for (int i = 0; i < 5; i++) Byte((byte)(time >> (8 * i)));
                Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
                return;
            }
            case SqlType.NVarChar:
            {
                byte[] data = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                WriteVar(c.Max, data);
                return;
            }
            case SqlType.VarBinary: WriteVar(c.Max, isNull ? null : (byte[])v); return;
        }
    }

    void WriteVar(bool max, byte[] data)
    {
        if (!max) { if (data == null) UShort(0xFFFF); else { UShort(data.Length); Bytes(data); } return; }
        if (data == null) { Long(-1); return; }
        Long(data.Length);
        if (data.Length > 0) { Int(data.Length); Bytes(data); }
        Int(0);
    }
}

enum SqlType { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, Date, DateTime2, NVarChar, VarBinary }

sealed class Column
{
    public string Name;
    public SqlType Type;
    public bool Max;
    public Column(string name, SqlType type, bool max = false) { Name = name; Type = type; Max = max; }
}

sealed class ResultSet
{
    public List<Column> Columns = new();
    public List<object[]> Rows = new();
}

/// <summary>An error as SQL Server reports it: number, severity (class), state, text.</summary>
sealed class SqlError : Exception
{
    public int Number { get; }
    public byte Severity { get; }
    public byte State { get; }
    /// <summary>When true the whole batch stops; otherwise the next statement still runs (as SQL Server does for most run-time errors).</summary>
    public bool AbortsBatch { get; }
    public SqlError(int number, byte severity, string message, byte state = 1, bool abortsBatch = true) : base(message)
    { Number = number; Severity = severity; State = state; AbortsBatch = abortsBatch; }

    /// <summary>A second error SQL Server reports after this one (e.g. 3013 "... is terminating abnormally.").</summary>
    public SqlError Next { get; init; }

    public static SqlError Syntax(string near) => new(102, 15, $"Incorrect syntax near '{near}'.");
}
