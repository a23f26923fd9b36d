// A stand-in for SQL Server: reads RPC requests (sp_executesql and its typed parameters) as SqlClient sends them.
using System.Text;

namespace ElraTro.Stubs.SqlServer;

sealed class RpcParam
{
    public string Name;
    public object Value; // null for SQL NULL; string, long, double, decimal, bool, byte[], DateTime, Guid
}

sealed class RpcRequest
{
    public string ProcName;
    public int ProcId;
    public List<RpcParam> Params = new();

    public static RpcRequest Parse(TdsReader r)
    {
        var req = new RpcRequest();
        int nameLen = r.UShort();
        if (nameLen == 0xFFFF) req.ProcId = r.UShort();
        else req.ProcName = r.Unicode(nameLen);
        r.UShort(); // option flags
        while (r.More)
        {
            byte peek = r.Byte();
            if (peek == 0x80 || peek == 0xFF) throw new SqlError(8009, 16, "Batched RPC requests are not supported by this server.");
            r.Pos--;
            var p = new RpcParam { Name = r.BVarChar() };
            r.Byte(); // status flags
            p.Value = ReadTypedValue(r);
            req.Params.Add(p);
        }
        return req;
    }

    static object ReadTypedValue(TdsReader r)
    {
        byte type = r.Byte();
        switch (type)
        {
            case 0x1F: return null;
            case 0x30: return (long)r.Byte();
            case 0x32: return r.Byte() != 0;
            case 0x34: return (long)(short)r.UShort();
            case 0x38: return (long)r.Int();
            case 0x7F: return r.Long();
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(r.Int());
            case 0x3E: return BitConverter.Int64BitsToDouble(r.Long());
            case 0x3C: return Money(r, 8);
            case 0x7A: return Money(r, 4);
            case 0x3D: return DateTimeValue(r, 8);
            case 0x3A: return DateTimeValue(r, 4);
            case 0x26: // INTN
            {
                r.Byte(); int n = r.Byte();
                return n switch { 0 => null, 1 => (long)r.Byte(), 2 => (long)(short)r.UShort(), 4 => (long)r.Int(), _ => r.Long() };
            }
            case 0x68: { r.Byte(); int n = r.Byte(); return n == 0 ? null : r.Byte() != 0; }
            case 0x6D: // FLTN
            {
                r.Byte(); int n = r.Byte();
                return n switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle(r.Int()), _ => BitConverter.Int64BitsToDouble(r.Long()) };
            }
            case 0x6E: { r.Byte(); int n = r.Byte(); return n == 0 ? null : Money(r, n); }
            case 0x6F: { r.Byte(); int n = r.Byte(); return n == 0 ? null : DateTimeValue(r, n); }
            case 0x24: { r.Byte(); int n = r.Byte(); return n == 0 ? null : new Guid(r.Bytes(16)); }
            case 0x6A: case 0x6C: // DECIMALN / NUMERICN
            {
                r.Byte(); r.Byte(); int scale = r.Byte();
                int n = r.Byte();
                if (n == 0) return null;
                bool positive = r.Byte() == 1;
                var magnitude = new System.Numerics.BigInteger(r.Bytes(n - 1), isUnsigned: true);
                decimal d = (decimal)magnitude;
                for (int i = 0; i < scale; i++) d /= 10;
                return positive ? d : -d;
            }
            case 0x28: // DATEN
            {
                int n = r.Byte();
                if (n == 0) return null;
                int days = r.Byte() | r.Byte() << 8 | r.Byte() << 16;
                return DateTime.MinValue.AddDays(days);
            }
            case 0x29: case 0x2A: case 0x2B: // TIMEN / DATETIME2N / DATETIMEOFFSETN
            {
                int scale = r.Byte();
                int n = r.Byte();
                if (n == 0) return null;
                int timeBytes = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                long time = 0;
                for (int i = 0; i < timeBytes; i++) time |= (long)r.Byte() << (8 * i);
                for (int i = scale; i < 7; i++) time *= 10;
                if (type == 0x29) return new DateTime(time);
                int days = r.Byte() | r.Byte() << 8 | r.Byte() << 16;
                var value = DateTime.MinValue.AddDays(days).AddTicks(time);
                if (type == 0x2B) { short offset = (short)r.UShort(); value = value.AddMinutes(offset); }
                return value;
            }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: // (N)VARCHAR / (N)CHAR
            {
                int max = r.UShort(); r.Bytes(5);
                byte[] data = max == 0xFFFF ? Plp(r) : Short(r);
                if (data == null) return null;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            case 0xA5: case 0xAD: // VARBINARY / BINARY
            {
                int max = r.UShort();
                return max == 0xFFFF ? Plp(r) : Short(r);
            }
            case 0x62: // SQL_VARIANT
            {
                r.Int();
                int n = r.Int();
                if (n == 0) return null;
                int end = r.Pos + n;
                byte baseType = r.Byte(); int props = r.Byte();
                var inner = new TdsReader(Rebuild(r, baseType, props, n - 2 - props));
                r.Pos = end;
                return ReadTypedValue(inner);
            }
            default:
                throw new SqlError(8016, 16, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{type:X2} is not supported by this server.");
        }
    }

    /// <summary>Turns a sql_variant body into the type's own TYPE_INFO + value so it can be read the common way.</summary>
    static byte[] Rebuild(TdsReader r, byte baseType, int props, int dataLength)
    {
        var m = new MemoryStream();
        m.WriteByte(baseType);
        byte[] propBytes = r.Bytes(props);
        byte[] data = r.Bytes(dataLength);
        switch (baseType)
        {
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                m.Write(propBytes.Length >= 7 ? propBytes.AsSpan(5, 2) : new byte[] { 0x40, 0x1F });
                if (baseType != 0xA5 && baseType != 0xAD) m.Write(propBytes.AsSpan(0, 5));
                m.WriteByte((byte)data.Length); m.WriteByte((byte)(data.Length >> 8));
                break;
            case 0x6A: case 0x6C:
                m.WriteByte(17); m.Write(propBytes); m.WriteByte((byte)data.Length); break;
            case 0x29: case 0x2A: case 0x2B:
                m.Write(propBytes); m.WriteByte((byte)data.Length); break;
            case 0x28: m.WriteByte((byte)data.Length); break;
            case 0x24: m.WriteByte(16); m.WriteByte(16); break;
        }
        m.Write(data);
        return m.ToArray();
    }

    static byte[] Short(TdsReader r)
    {
        int n = r.UShort();
        return n == 0xFFFF ? null : r.Bytes(n);
    }

    static byte[] Plp(TdsReader r)
    {
        ulong total = r.ULong();
        if (total == ulong.MaxValue) return null;
        var m = new MemoryStream();
        while (true)
        {
            int chunk = r.Int();
            if (chunk == 0) break;
            m.Write(r.Bytes(chunk));
        }
        return m.ToArray();
    }

    static decimal Money(TdsReader r, int n)
    {
        long v = n == 4 ? r.Int() : ((long)r.Int() << 32) | r.UInt();
        return v / 10000m;
    }

    static DateTime DateTimeValue(TdsReader r, int n)
    {
        if (n == 4) { int days = r.UShort(); int minutes = r.UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
        int d = r.Int(); uint ticks = r.UInt();
        return new DateTime(1900, 1, 1).AddDays(d).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
    }
}
