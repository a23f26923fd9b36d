// A stand-in for SQL Server: reads RPC requests (sp_executesql and its typed parameters) as SqlClient sends them.
using System.Text;

namespace ElraTro.Stubs.SqlServer;

sealed class RpcParam
{
    public string Name;
    public object Value; // null for SQL NULL; string, long or DateTime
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
            // Batched RPCs are refused, unlike SQL Server, which runs several RPCs sent in one
            // request.
            if (peek == 0x80 || peek == 0xFF) throw new SqlError(8009, 16, "Batched RPC requests are not supported by this server.");
            r.Pos--;
            var p = new RpcParam { Name = r.BVarChar() };
            // The status flags are skipped, so a by-reference parameter never gets an output value
            // back, unlike SQL Server, which returns output parameters after the call.
            r.Byte(); // status flags
            p.Value = ReadTypedValue(r);
            req.Params.Add(p);
        }
        return req;
    }

    /// <summary>The parameter types SqlClient sends for the project's values: int (INTN), DateTime (DATETIMEN), string and DBNull (NVARCHAR).</summary>
    static object ReadTypedValue(TdsReader r)
    {
        byte type = r.Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                r.Byte(); int n = r.Byte();
                return n switch { 0 => null, 1 => (long)r.Byte(), 2 => (long)(short)r.UShort(), 4 => (long)r.Int(), _ => r.Long() };
            }
            case 0x6F: { r.Byte(); int n = r.Byte(); return n == 0 ? null : DateTimeValue(r, n); }
            case 0xE7: // NVARCHAR
            {
                int max = r.UShort(); r.Bytes(5);
                byte[] data = max == 0xFFFF ? Plp(r) : Short(r);
                return data == null ? null : Encoding.Unicode.GetString(data);
            }
            default:
                throw new SqlError(8016, 16, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{type:X2} is not supported by this server.");
        }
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

    static DateTime DateTimeValue(TdsReader r, int n)
    {
        if (n == 4) { int days = r.UShort(); int minutes = r.UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
        int d = r.Int(); uint ticks = r.UInt();
        return new DateTime(1900, 1, 1).AddDays(d).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
    }
}
