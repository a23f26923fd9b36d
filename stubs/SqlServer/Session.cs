// A stand-in for SQL Server: one client connection - PRELOGIN, LOGIN7, then SQL batches, RPCs and transaction requests.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

sealed class Session : IDisposable
{
    public Server Server { get; }
    public Login Login { get; private set; }
    public Database Database { get; private set; }
    public SqliteConnection Connection { get; private set; }
    public int Spid { get; }
    public long RowCount { get; set; }
    public bool InTransaction { get; private set; }
    public Dictionary<string, object> Parameters { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    readonly TcpClient _client;
    readonly TdsStream _tds;
    string _loginDatabase;
    long _transactionId;
    readonly Dictionary<string, string> _attached = new(StringComparer.OrdinalIgnoreCase);

    public Session(Server server, TcpClient client, int spid)
    {
        Server = server; _client = client; Spid = spid;
        _tds = new TdsStream(client.GetStream());
    }

    public void Kill() { try { _client.Close(); } catch { } }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            if (!await HandshakeAsync(ct)) return;
            while (!ct.IsCancellationRequested)
            {
                var message = await _tds.ReadMessageAsync(ct);
                if (message == null) return;
                var (type, status, data) = message.Value;
                var reply = new Reply(this);
                if ((status & 0x18) != 0) Reset((status & 0x10) == 0, reply);
                switch (type)
                {
                    case PacketType.SqlBatch:
                    {
                        var r = new TdsReader(data);
                        r.Pos = SkipAllHeaders(r);
                        string sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
                        Parameters = new(StringComparer.OrdinalIgnoreCase);
                        Server.Log($"[{Spid}] batch: {Flat(sql)}");
                        Engine.RunBatch(this, sql, reply);
                        break;
                    }
                    case PacketType.Rpc:
                    {
                        var r = new TdsReader(data);
                        r.Pos = SkipAllHeaders(r);
                        RunRpc(r, reply);
                        break;
                    }
                    case PacketType.TransactionManager:
                    {
                        var r = new TdsReader(data);
                        r.Pos = SkipAllHeaders(r);
                        TransactionRequest(r, reply);
                        break;
                    }
                    // Attention is read only after the reply to the previous request is sent, so
                    // it is just acknowledged and never cuts a running batch short as it does in
                    // SQL Server.
                    case PacketType.Attention:
                        reply.Writer.DoneToken(TokenWriter.Done, 0x20, 0, 0);
                        await _tds.WriteMessageAsync(PacketType.Reply, reply.Writer.ToArray(), ct);
                        continue;
                    default:
                        reply.Error(new SqlError(4002, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect. The stream ended unexpectedly."));
                        break;
                }
                await _tds.WriteMessageAsync(PacketType.Reply, reply.Finish(type == PacketType.Rpc), ct);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Server.Log($"[{Spid}] session ended by {ex}");
        }
    }

    static string Flat(string sql) => System.Text.RegularExpressions.Regex.Replace(sql, @"\s+", " ").Trim();

    static int SkipAllHeaders(TdsReader r)
    {
        if (r.Length < 4) return 0;
        int total = r.Int();
        // Only TDS 7.2+ clients send ALL_HEADERS; its length is small and covers at least itself.
        return total >= 4 && total <= r.Length && total < 1000 ? total : 0;
    }

    void RunRpc(TdsReader r, Reply reply)
    {
        RpcRequest rpc;
        try { rpc = RpcRequest.Parse(r); }
        catch (SqlError e) { reply.Error(e); return; }
        // Only sp_executesql runs, by name or by the well-known procedure id 10, unlike SQL
        // Server, which runs any stored procedure and the other well-known ids such as sp_prepare
        // and sp_execute.
        string name = rpc.ProcName ?? (rpc.ProcId == 10 ? "sp_executesql" : "#" + rpc.ProcId);
        if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !name.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            reply.Error(new SqlError(2812, 16, $"Could not find stored procedure '{name}'."));
            return;
        }
        if (rpc.Params.Count == 0 || rpc.Params[0].Value is not string sql)
        {
            reply.Error(new SqlError(214, 16, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'."));
            return;
        }
        Parameters = new(StringComparer.OrdinalIgnoreCase);
        // The second parameter, the declaration list, is skipped unread, so values are not checked
        // against declared names and types as SQL Server checks them.
        foreach (var p in rpc.Params.Skip(2))
            Parameters[p.Name.StartsWith("@") ? p.Name : "@" + p.Name] = p.Value;
        Server.Log($"[{Spid}] rpc: {Flat(sql)}  {string.Join(", ", Parameters.Select(p => p.Key + "=" + (p.Value ?? "NULL")))}");
        Engine.RunBatch(this, sql, reply);
    }

    void TransactionRequest(TdsReader r, Reply reply)
    {
        int request = r.UShort();
        try
        {
            switch (request)
            {
                // The isolation level and transaction name carried by the begin request are
                // ignored, unlike SQL Server, which applies them.
                case 5: BeginTransaction(reply); break;
                case 7: EndTransaction(true, reply); break;
                case 8: EndTransaction(false, reply); break;
                // Savepoint and promote requests also end here with the distributed-transaction
                // error, unlike SQL Server, which supports both.
                default: throw new SqlError(8525, 16, "Distributed transactions are not supported by this server.");
            }
            reply.Statement(null, null, 0);
        }
        catch (SqlError e) { reply.Error(e); }
    }

    public void BeginTransaction(Reply reply)
    {
        // A second BEGIN is refused, unlike SQL Server, which nests transactions and counts them
        // in @@TRANCOUNT.
        if (InTransaction) throw new SqlError(8525, 16, "Nested transactions are not supported by this server.");
        Exec("BEGIN");
        InTransaction = true;
        _transactionId = Server.NextTransactionId();
        var id = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(id, _transactionId);
        reply.Writer.EnvChange(8, id, Array.Empty<byte>());
    }

    public void EndTransaction(bool commit, Reply reply)
    {
        if (!InTransaction)
            throw commit
                ? new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.")
                : new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        Exec(commit ? "COMMIT" : "ROLLBACK");
        InTransaction = false;
        var id = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(id, _transactionId);
        reply?.Writer.EnvChange(commit ? (byte)9 : (byte)10, Array.Empty<byte>(), id);
    }

    void Exec(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>sp_reset_connection: a pooled connection handed out again starts clean.</summary>
    void Reset(bool rollback, Reply reply)
    {
        if (rollback && InTransaction) EndTransaction(false, null);
        // The reset clears only the transaction, the row count and the database, unlike
        // sp_reset_connection in SQL Server, which also drops temporary tables and restores SET
        // options.
        RowCount = 0;
        if (!Database.Name.Equals(_loginDatabase, StringComparison.OrdinalIgnoreCase))
        {
            var db = Server.State.FindDatabase(_loginDatabase);
            if (db != null) Use(db, null);
        }
        reply.Writer.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    /// <summary>Switches the session to a database: its SQLite file becomes the session's connection.</summary>
    public void Use(Database db, Reply reply)
    {
        Server.CheckCanOpen(this, db);
        if (InTransaction) EndTransaction(false, reply);
        var old = Database;
        Connection?.Dispose();
        foreach (var a in _attached.Keys.ToList()) _attached.Remove(a);
        Connection = Server.OpenFile(db);
        Database = db;
        Functions.Register(Connection, this);
        if (reply != null)
        {
            reply.Writer.EnvChangeText(1, db.Name, old?.Name ?? "master");
            reply.Writer.Message(false, 5701, 1, 0, $"Changed database context to '{db.Name}'.", Server.ServerName);
        }
    }

    /// <summary>A three-part name into another database: that file is attached to the session's connection.</summary>
    public string AttachFor(string dbName)
    {
        var db = Server.State.FindDatabase(dbName) ?? throw new SqlError(208, 16, $"Invalid object name '{dbName}'.");
        string alias = "db_" + db.Id + "_" + Math.Abs(db.DataFile.GetHashCode() % 100000);
        if (_attached.TryGetValue(dbName, out var cached) && cached == alias) return alias;
        Server.CheckCanOpen(this, db);
        // A name that now means another database (dropped, restored elsewhere) is attached anew.
        if (cached != null)
            try { using var detach = Connection.CreateCommand(); detach.CommandText = $"DETACH DATABASE \"{cached}\""; detach.ExecuteNonQuery(); }
            catch (SqliteException) { }
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = $"ATTACH DATABASE $f AS \"{alias}\"";
        cmd.Parameters.AddWithValue("$f", db.DataFile);
        cmd.ExecuteNonQuery();
        _attached[dbName] = alias;
        return alias;
    }

    async Task<bool> HandshakeAsync(CancellationToken ct)
    {
        var pre = await _tds.ReadMessageAsync(ct);
        if (pre == null) return false;
        var (type, _, data) = pre.Value;
        if (type == PacketType.PreLogin)
        {
            await _tds.WriteMessageAsync(PacketType.Reply, PreLoginReply(), ct);
            var next = await _tds.ReadMessageAsync(ct);
            if (next == null) return false;
            (type, _, data) = next.Value;
        }
        if (type != PacketType.Login7) return false;
        var reply = new TokenWriter();
        var error = Login7(data, reply, out int packetSize);
        if (error != null)
        {
            await _tds.WriteMessageAsync(PacketType.Reply, reply.ToArray(), ct);
            return false;
        }
        await _tds.WriteMessageAsync(PacketType.Reply, reply.ToArray(), ct);
        _tds.PacketSize = packetSize;
        return true;
    }

    static byte[] PreLoginReply()
    {
        var v = Server.ProductVersion.Split('.').Select(int.Parse).ToArray();
        var options = new List<(byte Token, byte[] Data)>
        {
            (0x00, new byte[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2], 0, 0 }),
            (0x01, new byte[] { 0x02 }), // ENCRYPT_NOT_SUP: the login goes in clear
            (0x02, new byte[] { 0x00 }), // instance name matches
            (0x03, Array.Empty<byte>()),
            (0x04, new byte[] { 0x00 }), // no MARS
        };
        var m = new MemoryStream();
        int offset = options.Count * 5 + 1;
        foreach (var (token, d) in options)
        {
            m.WriteByte(token);
            m.WriteByte((byte)(offset >> 8)); m.WriteByte((byte)offset);
            m.WriteByte((byte)(d.Length >> 8)); m.WriteByte((byte)d.Length);
            offset += d.Length;
        }
        m.WriteByte(0xFF);
        foreach (var (_, d) in options) m.Write(d);
        return m.ToArray();
    }

    SqlError Login7(byte[] data, TokenWriter w, out int packetSize)
    {
        var r = new TdsReader(data);
        packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)), 512, 32767);
        bool integrated = (data[25] & 0x80) != 0;
        string Field(int at) => Encoding.Unicode.GetString(data, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2)) * 2);
        string user = Field(40);
        var pw = data.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(44)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(46)) * 2).ToArray();
        for (int i = 0; i < pw.Length; i++) { byte b = (byte)(pw[i] ^ 0xA5); pw[i] = (byte)((b >> 4) | (b << 4)); }
        string password = Encoding.Unicode.GetString(pw);
        string database = Field(68);
        string app = Field(48);

        SqlError Fail(SqlError e, SqlError first = null)
        {
            if (first != null) w.Message(true, first.Number, first.State, first.Severity, first.Message, Server.ServerName);
            w.Message(true, e.Number, e.State, e.Severity, e.Message, Server.ServerName);
            w.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
            Server.Log($"[{Spid}] login refused: {user} ({e.Number})");
            return e;
        }

        // Integrated Windows authentication is always refused, unlike SQL Server, which accepts it
        // when the Windows account or one of its groups has a login.
        if (integrated || user.Length == 0)
            return Fail(new SqlError(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication."));
        Login login;
        lock (Server.State.Sync) login = Server.State.FindLogin(user);
        if (login == null || login.Windows || !login.CheckPassword(password))
            return Fail(new SqlError(18456, 14, $"Login failed for user '{user}'."));
        if (login.Disabled)
            return Fail(new SqlError(18470, 14, $"Login failed for user '{user}'. Reason: The account is disabled."));
        Login = login;
        string dbName = database.Length > 0 ? database : login.DefaultDatabase;
        var db = Server.State.FindDatabase(dbName);
        try
        {
            if (db == null) throw new SqlError(4060, 11, $"Cannot open database \"{dbName}\" requested by the login. The login failed.");
            Use(db, null);
        }
        catch (SqlError e)
        {
            if (e.Number == 916) e = new SqlError(4060, 11, $"Cannot open database \"{db.Name}\" requested by the login. The login failed.");
            return Fail(new SqlError(18456, 14, $"Login failed for user '{user}'."), e);
        }
        _loginDatabase = db.Name;
        w.EnvChangeText(1, db.Name, "master");
        w.Message(false, 5701, 2, 0, $"Changed database context to '{db.Name}'.", Server.ServerName);
        w.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
        // The language is always us_english, whatever the login's default language or the language
        // in LOGIN7, unlike SQL Server.
        w.EnvChangeText(2, "us_english", "");
        w.Message(false, 5703, 1, 0, "Changed language setting to us_english.", Server.ServerName);
        var ack = new TokenWriter();
        ack.Byte(1);
        // The TDS version is always acknowledged as 7.4, whatever the client asks for, unlike SQL
        // Server, which acknowledges the version it settles on with the client.
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("Microsoft SQL Server");
        var v = Server.ProductVersion.Split('.').Select(int.Parse).ToArray();
        ack.Bytes(new[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2] });
        var ackBytes = ack.ToArray();
        w.Byte(TokenWriter.LoginAck); w.UShort(ackBytes.Length); w.Bytes(ackBytes);
        w.EnvChangeText(4, packetSize.ToString(), "4096");
        w.DoneToken(TokenWriter.Done, 0, 0, 0);
        Server.Log($"[{Spid}] login {login.Name} to {db.Name} ({app})");
        return null;
    }

    public void Dispose()
    {
        try { if (InTransaction) EndTransaction(false, null); } catch { }
        Connection?.Dispose();
        _client.Dispose();
    }
}

/// <summary>The reply to one request: each statement's tokens closed by its DONE; the last DONE has no "more" bit.</summary>
sealed class Reply
{
    readonly Session _s;
    public readonly TokenWriter Writer = new();
    readonly List<(byte[] Tokens, ushort Status, ushort Cmd, long Count)> _done = new();
    TokenWriter _current = new();
    bool _error;

    public Reply(Session s) { _s = s; }

    public void Statement(ResultSet[] results, long? count, ushort cmd)
    {
        if (results != null) foreach (var rs in results) _current.Results(rs);
        ushort status = count.HasValue ? TokenWriter.DoneCount : (ushort)0;
        _done.Add((_current.ToArray(), status, cmd, count ?? 0));
        _current = new TokenWriter();
    }

    public void Info(string text, int number = 0) => _current.Message(false, number, 1, 0, text, _s.Server.ServerName);

    public void Error(SqlError e)
    {
        _error = true;
        for (var x = e; x != null; x = x.Next)
            _current.Message(true, x.Number, x.State, x.Severity, x.Message, _s.Server.ServerName);
        _done.Add((_current.ToArray(), TokenWriter.DoneError, 0, 0));
        _current = new TokenWriter();
        _s.Server.Log($"[{_s.Spid}] error {e.Number}: {e.Message}");
    }

    public byte[] Finish(bool rpc)
    {
        var w = new TokenWriter();
        w.Bytes(Writer.ToArray());
        if (_done.Count == 0 && !_current.IsEmpty) _done.Add((_current.ToArray(), 0, 0, 0));
        else if (!_current.IsEmpty) _done[^1] = (_done[^1].Tokens.Concat(_current.ToArray()).ToArray(), _done[^1].Status, _done[^1].Cmd, _done[^1].Count);
        for (int i = 0; i < _done.Count; i++)
        {
            var d = _done[i];
            w.Bytes(d.Tokens);
            bool last = i == _done.Count - 1;
            if (rpc) w.DoneToken(TokenWriter.DoneInProc, (ushort)(d.Status | TokenWriter.DoneMore), d.Cmd, d.Count);
            else w.DoneToken(TokenWriter.Done, (ushort)(d.Status | (last ? 0 : TokenWriter.DoneMore)), d.Cmd, d.Count);
        }
        if (rpc)
        {
            w.Byte(TokenWriter.ReturnStatus); w.Int(_error ? -6 : 0);
            w.DoneToken(TokenWriter.DoneProc, _error ? TokenWriter.DoneError : (ushort)0, 0xE0, 0);
        }
        else if (_done.Count == 0) w.DoneToken(TokenWriter.Done, 0, 0, 0);
        return w.ToArray();
    }
}
