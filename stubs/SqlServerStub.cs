// Stand-in for 수호천사's SQL Server (not a real SQL Server): a small TDS 7.4 endpoint on loopback that
// answers PRELOGIN without encryption, checks LOGIN7 against the logins in data/stub-data.json, and hands
// each SQL batch or sp_executesql RPC to SQLite. Its databases are built at start from data/*.sql (file
// name = database name) and listed in sys.databases with ids from 5. Every result column is NVARCHAR.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs;

public sealed class SqlServerStub : IAsyncDisposable
{
    private const int PacketSize = 4096;
    private readonly TcpListener _listener;
    private readonly Dictionary<string, string> _databases = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _logins;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "suho-stub-" + Guid.NewGuid().ToString("N"));
    private readonly CancellationTokenSource _stop = new();

    public int Port { get; }

    private SqlServerStub(string dataDir, int port, Dictionary<string, string> logins)
    {
        _logins = logins;
        Directory.CreateDirectory(_dir);
        foreach (var script in Directory.GetFiles(dataDir, "*.sql").Order())
        {
            var name = Path.GetFileNameWithoutExtension(script);
            var file = Path.Combine(_dir, name + ".db");
            using var conn = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = File.ReadAllText(script);
            cmd.ExecuteNonQuery();
            _databases[name] = file;
        }
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    /// <summary>Starts listening on loopback; port 0 takes a free one.</summary>
    public static SqlServerStub Start(string dataDir, int port, Dictionary<string, string> logins) => new(dataDir, port, logins);

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var stop = _stop.Token.Register(client.Close);
        var stream = client.GetStream();
        SqliteConnection? db = null;
        try
        {
            while (await ReadMessage(stream) is var (type, payload))
            {
                var tokens = new Tokens();
                switch (type)
                {
                    case 0x12: await Send(stream, PreloginReply()); continue;
                    case 0x10:
                        db = Login(payload, tokens);
                        await Send(stream, tokens.ToArray());
                        if (db is null) return;
                        continue;
                    case 0x01: Execute(db!, Unicode(payload, AllHeaders(payload)), new(), tokens); break;
                    case 0x03: Rpc(db!, payload, tokens); break;
                    case 0x06: tokens.Done(0x0020, 0); break;
                    // Any other message type, such as a transaction manager request, closes the
                    // session without a reply, where SQL Server would answer it.
                    default: return;
                }
                await Send(stream, tokens.ToArray());
            }
        }
        catch (Exception) { }
        finally { db?.Dispose(); }
    }

    /// <summary>One whole client message (packets up to the end-of-message bit), or null at end of stream.</summary>
    private static async Task<(byte Type, byte[] Payload)?> ReadMessage(NetworkStream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(data);
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    private static async Task Send(NetworkStream stream, byte[] reply, byte type = 0x04)
    {
        var offset = 0;
        byte packetId = 1;
        do
        {
            var size = Math.Min(PacketSize - 8, reply.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + size == reply.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            reply.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
            offset += size;
        } while (offset < reply.Length);
    }

    /// <summary>VERSION, ENCRYPTION = not supported, INSTOPT = match, MARS = off.</summary>
    private static byte[] PreloginReply()
    {
        byte[][] options = [[16, 0, 0x0F, 0xA0, 0, 0], [0x02], [0x00], [0x00]];
        byte[] ids = [0x00, 0x01, 0x02, 0x04];
        var reply = new List<byte>();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            reply.AddRange([ids[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }
        reply.Add(0xFF);
        foreach (var o in options) reply.AddRange(o);
        return reply.ToArray();
    }

    /// <summary>Checks user and password; on success opens the requested database.</summary>
    private SqliteConnection? Login(byte[] p, Tokens tokens)
    {
        string Field(int at) => Encoding.Unicode.GetString(p, U16(p, at), U16(p, at + 2) * 2);
        var user = Field(40);
        var passwordBytes = p.AsSpan(U16(p, 44), U16(p, 46) * 2).ToArray();
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = passwordBytes[i] ^ 0xA5;
            passwordBytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        var database = Field(68);
        if (!_logins.TryGetValue(user, out var expected) || expected != Encoding.Unicode.GetString(passwordBytes))
        {
            tokens.Error(18456, 14, $"Login failed for user '{user}'.");
            tokens.Done(0x0002, 0);
            return null;
        }
        if (database.Length > 0 && !database.Equals("master", StringComparison.OrdinalIgnoreCase) && !_databases.ContainsKey(database))
        {
            tokens.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            tokens.Done(0x0002, 0);
            return null;
        }
        // An empty or "master" database opens a blank in-memory SQLite. sys.databases is the only
        // system view, and it is rebuilt for each session, unlike SQL Server's master.
        var conn = new SqliteConnection("Data Source=" + (_databases.GetValueOrDefault(database) ?? ":memory:") + ";Pooling=False");
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases(name TEXT, database_id INT);"
                + "INSERT INTO sys.databases VALUES ('master', 1), ('tempdb', 2), ('model', 3), ('msdb', 4);";
            cmd.ExecuteNonQuery();
            var id = 5;
            foreach (var name in _databases.Keys.Order())
            {
                cmd.CommandText = "INSERT INTO sys.databases VALUES ($name, $id)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$id", id++);
                cmd.ExecuteNonQuery();
            }
        }
        tokens.EnvChange(1, database.Length > 0 ? database : "master");
        // The reply always gives 4096, whatever packet size LOGIN7 asks for, while SQL Server
        // grants the size the client requests.
        tokens.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture));
        tokens.Collation();
        tokens.LoginAck();
        tokens.Done(0, 0);
        return conn;
    }

    /// <summary>sp_executesql: statement, declarations, then the named NVARCHAR/INT parameters.</summary>
    private static void Rpc(SqliteConnection db, byte[] p, Tokens tokens)
    {
        // Any RPC is run as sp_executesql: the procedure name or id is skipped unread, unlike SQL
        // Server, which runs the procedure it names.
        var at = AllHeaders(p);
        var nameLength = U16(p, at);
        at += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
        at += 2; // option flags
        var values = new List<(string Name, object? Value)>();
        while (at < p.Length)
        {
            var name = Encoding.Unicode.GetString(p, at + 1, p[at] * 2);
            at += 1 + p[at] * 2 + 1;
            var type = p[at++];
            object? value;
            if (type is 0xE7 or 0xEF)
            {
                var max = U16(p, at);
                at += 7;
                if (max == 0xFFFF)
                {
                    var total = BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(at));
                    at += 8;
                    var text = new MemoryStream();
                    while (total != ulong.MaxValue)
                    {
                        var chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
                        at += 4;
                        if (chunk == 0) break;
                        text.Write(p, at, chunk);
                        at += chunk;
                    }
                    value = total == ulong.MaxValue ? null : Encoding.Unicode.GetString(text.ToArray());
                }
                else
                {
                    var length = U16(p, at);
                    at += 2;
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(p, at, length);
                    at += length == 0xFFFF ? 0 : length;
                }
            }
            else if (type == 0x26)
            {
                var length = p[at + 1];
                at += 2;
                value = length switch
                {
                    0 => null,
                    1 => p[at],
                    2 => BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(at)),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at)),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(at)),
                };
                at += length;
            }
            else throw new NotSupportedException($"parameter type 0x{type:X2}");
            values.Add((name, value));
        }
        Execute(db, (string)values[0].Value!, values.Skip(2).ToList(), tokens);
    }

    private static void Execute(SqliteConnection db, string sql, List<(string Name, object? Value)> parameters, Tokens tokens)
    {
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            do
            {
                long count = 0;
                if (reader.FieldCount > 0)
                {
                    tokens.Columns(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList());
                    while (reader.Read())
                    {
                        tokens.Row(Enumerable.Range(0, reader.FieldCount)
                            .Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToList());
                        count++;
                    }
                }
                else count = Math.Max(reader.RecordsAffected, 0);
                tokens.Done(0x0010 | 0x0001, count);
            } while (reader.NextResult());
            tokens.Done(0, 0);
        }
        catch (SqliteException ex)
        {
            // Every SQLite failure comes back as error 50000, severity 16, with SQLite's own text,
            // not SQL Server's number and message.
            tokens.Error(50000, 16, ex.Message);
            tokens.Done(0x0002, 0);
        }
    }

    private static int AllHeaders(byte[] p) => (int)BinaryPrimitives.ReadUInt32LittleEndian(p);
    private static int U16(byte[] p, int at) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
    private static string Unicode(byte[] p, int at) => Encoding.Unicode.GetString(p, at, p.Length - at);

    /// <summary>Stops listening and drops every open session.</summary>
    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }

    /// <summary>Writes TDS reply tokens.</summary>
    private sealed class Tokens
    {
        private readonly MemoryStream _out = new();
        private readonly BinaryWriter _w;
        public Tokens() { _w = new BinaryWriter(_out, Encoding.Unicode); }
        public byte[] ToArray() => _out.ToArray();

        /// <summary>A token with a two-byte length before its body.</summary>
        private void Sized(byte token, Action<BinaryWriter> body)
        {
            var inner = new MemoryStream();
            body(new BinaryWriter(inner));
            _w.Write(token);
            _w.Write((ushort)inner.Length);
            _w.Write(inner.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string value) =>
            Sized(0xE3, w => { w.Write(type); BVarChar(w, value); BVarChar(w, ""); });

        /// <summary>Latin1_General_CI_AS as the default collation.</summary>
        public void Collation() => Sized(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(CollationBytes); w.Write((byte)0); });

        public void LoginAck() => Sized(0xAD, w =>
        {
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, "Microsoft SQL Server");
            w.Write(new byte[] { 16, 0, 0x0F, 0xA0 });
        });

        public void Error(int number, byte severity, string message) => Sized(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "suho-stub");
            BVarChar(w, "");
            w.Write(1);
        });

        public void Done(ushort status, long count)
        {
            _w.Write((byte)0xFD);
            _w.Write(status);
            _w.Write((ushort)0xC1);
            _w.Write(count);
        }

        private static readonly byte[] CollationBytes = [0x09, 0x04, 0xD0, 0x00, 0x34];

        public void Columns(IReadOnlyList<string> names)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)names.Count);
            foreach (var name in names)
            {
                _w.Write(0u);
                _w.Write((ushort)0x0001);
                _w.Write((byte)0xE7);
                _w.Write((ushort)8000);
                _w.Write(CollationBytes);
                BVarChar(_w, name);
            }
        }

        public void Row(IReadOnlyList<string?> values)
        {
            _w.Write((byte)0xD1);
            foreach (var value in values)
            {
                if (value is null) { _w.Write((ushort)0xFFFF); continue; }
                var bytes = Encoding.Unicode.GetBytes(value.Length > 4000 ? value[..4000] : value);
                _w.Write((ushort)bytes.Length);
                _w.Write(bytes);
            }
        }
    }
}
