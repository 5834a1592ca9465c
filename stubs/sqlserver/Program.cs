// Stand-in for SQL Server, which these machines lack: a small TDS 7.4 listener speaking the part of the
// protocol that System.Data.SqlClient uses for JobManager (prelogin, login, RPC calls, attention), handing
// every call on to PostgreSQL. Settings (environment): TDS_PORT (1433), PG_HOST (localhost), PG_PORT (5432).
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

// Accepts TDS clients on the loopback address and gives each connection a Session that opens a
// PostgreSQL connection with the login's credentials and answers each RPC by calling the
// PostgreSQL routine of that name. Unlike SQL Server, it runs no T-SQL batches: any message other
// than prelogin, login, RPC or attention gets an error.
var port = int.Parse(Environment.GetEnvironmentVariable("TDS_PORT") ?? "1433");
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    _ = new Session(await listener.AcceptTcpClientAsync()).Run();
}

/// <summary>One TDS connection and the PostgreSQL connection behind it.</summary>
class Session(TcpClient client)
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly Stream stream = client.GetStream();
    private NpgsqlConnection? pg;
    private NpgsqlCommand? running;
    private byte packetId;

    public async Task Run()
    {
        try
        {
            Task<(byte Type, byte[] Data)>? next = null;
            // Ends after a refused login.
            while (pg?.State != ConnectionState.Closed)
            {
                var (type, data) = await (next ?? Read());
                next = null;
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION, then ENCRYPTION = not supported.
                    await Send(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 }, true);
                }
                else if (type == 0x10)
                {
                    await Send(await Login(data), true);
                }
                else if (type == 0x03)
                {
                    // While the routine runs, a packet every 500 ms lets the client send its ATTENTION.
                    var work = Task.Run(() => Rpc(data));
                    next = Read();
                    var attention = false;
                    while (!work.IsCompleted)
                    {
                        var done = await Task.WhenAny(work, (Task?)next ?? work, Task.Delay(500));
                        if (done == next)
                        {
                            next = null;
                            attention = true;
                            running?.Cancel();
                        }
                        else if (done != work)
                        {
                            await Send(Done(0xFF, 0x01, 0), false);
                        }
                    }
                    await Send(attention ? Done(0xFD, 0x20, 0) : await work, true);
                }
                else
                {
                    // ATTENTION after the reply was sent; anything else is not spoken here.
                    await Send(type == 0x06 ? Done(0xFD, 0x20, 0) : Error(40000, 16, $"TDS message type {type} is not supported.", Done(0xFD, 0x02, 0)), true);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    private async Task<(byte Type, byte[] Data)> Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            message.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    /// <summary>Sends a reply in packets of at most 4096 bytes; only the last one of a finished reply ends it.</summary>
    private async Task Send(byte[] data, bool last)
    {
        // Data always goes out in packets of at most 4088 bytes plus header, whatever packet size
        // the client asked for at login, whereas SQL Server uses the size agreed at login.
        for (int at = 0; at == 0 || at < data.Length; at += 4088)
        {
            int size = Math.Min(4088, data.Length - at) + 8;
            var packet = new byte[size];
            packet[0] = 0x04;
            packet[1] = (byte)(last && at + size - 8 >= data.Length ? 0x01 : 0x00);
            packet[2] = (byte)(size >> 8);
            packet[3] = (byte)size;
            packet[6] = ++packetId;
            Array.Copy(data, at, packet, 8, size - 8);
            await stream.WriteAsync(packet);
        }
    }

    private async Task<byte[]> Login(byte[] data)
    {
        // The password comes with each byte's nibbles swapped and then XORed with 0xA5.
        string Field(int at, bool password = false) => Encoding.Unicode.GetString(data.Skip(BitConverter.ToUInt16(data, at))
            .Take(BitConverter.ToUInt16(data, at + 2) * 2).Select(b => password ? (byte)((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 0x0F) << 4) : b).ToArray());
        var user = Field(40);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = Environment.GetEnvironmentVariable("PG_HOST") ?? "localhost",
            Port = int.Parse(Environment.GetEnvironmentVariable("PG_PORT") ?? "5432"),
            Username = user,
            Password = Field(44, true),
            Database = Field(68),
            ApplicationName = Field(48),
            Pooling = false,
            CommandTimeout = 0,
            KeepAlive = 1,
        };
        try
        {
            pg = new NpgsqlConnection(builder.ConnectionString);
            await pg.OpenAsync();
            // Once PostgreSQL drops the connection, so does this session, as a restarted server would.
            pg.StateChange += (_, e) => client.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Login of {user} refused: {ex.Message}");
            return Error(18456, 14, $"Login failed for user '{user}'.", Done(0xFD, 0x02, 0));
        }
        return Tokens(w =>
        {
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write((byte)0x01); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 16, 0, 0, 0 }); });
            w.Write(Done(0xFD, 0, 0));
        });
    }

    /// <summary>Calls the PostgreSQL routine named by the RPC, its parameters passed by name.</summary>
    private byte[] Rpc(byte[] data)
    {
        int p = BitConverter.ToInt32(data, 0);
        int length = BitConverter.ToUInt16(data, p);
        var name = Encoding.Unicode.GetString(data, p + 2, length * 2);
        p += 2 + length * 2 + 2;
        var values = new List<(string Name, object Value)>();
        while (p < data.Length)
        {
            var parameter = Encoding.Unicode.GetString(data, p + 1, data[p] * 2).TrimStart('@').ToLowerInvariant();
            p += 1 + data[p] * 2 + 1;
            var type = data[p++];
            object value = DBNull.Value;
            if (type == 0xE7)
            {
                var max = BitConverter.ToUInt16(data, p);
                p += 7;
                if (max == 0xFFFF && BitConverter.ToUInt64(data, p) != ulong.MaxValue)
                {
                    // PLP: chunks, each with its length, up to one of length 0.
                    var text = new MemoryStream();
                    for (p += 8; BitConverter.ToInt32(data, p) is var chunk && chunk > 0; p += 4 + chunk)
                    {
                        text.Write(data, p + 4, chunk);
                    }
                    p += 4;
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
                else if (max == 0xFFFF)
                {
                    p += 8;
                }
                else if (BitConverter.ToUInt16(data, p) is var size && size != 0xFFFF)
                {
                    value = Encoding.Unicode.GetString(data, p + 2, size);
                    p += 2 + size;
                }
                else
                {
                    p += 2;
                }
            }
            else if (type is 0x68 or 0x26 or 0x6F)
            {
                int size = data[p + 1];
                p += 2;
                if (size > 0)
                {
                    value = type == 0x68 ? data[p] != 0
                        : type == 0x6F ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, p)).AddMilliseconds((long)(BitConverter.ToUInt32(data, p + 4) / 0.3 + 0.5))
                        : size == 2 ? BitConverter.ToInt16(data, p) : size == 4 ? BitConverter.ToInt32(data, p) : size == 8 ? BitConverter.ToInt64(data, p) : data[p];
                }
                p += size;
            }
            else
            {
                // Only NVARCHAR, bit, integer and datetime parameters are read here. Any other
                // type ends the call with this error, where SQL Server would accept it.
                return Error(40000, 16, $"TDS type 0x{type:X2} of parameter {parameter} is not supported.", Done(0xFE, 0x02, 0));
            }
            values.Add((parameter, value));
        }

        var parts = name.ToLowerInvariant().Split('.');
        try
        {
            using var find = new NpgsqlCommand("SELECT p.prokind FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = @schema AND p.proname = @name", pg);
            // A name without a schema is looked up in public, where SQL Server would use the
            // caller's default schema.
            find.Parameters.AddWithValue("schema", parts.Length > 1 ? parts[^2] : "public");
            find.Parameters.AddWithValue("name", parts[^1]);
            if (find.ExecuteScalar() is not char kind)
            {
                return Error(2812, 16, $"Could not find stored procedure '{name}'.", Done(0xFE, 0x02, 0));
            }
            using var command = new NpgsqlCommand((kind == 'p' ? "CALL " : "SELECT * FROM ") + string.Join(".", parts.Select(Quote))
                + "(" + string.Join(", ", values.Select((v, i) => $"{Quote(v.Name)} => @p{i}")) + ")", pg);
            for (int i = 0; i < values.Count; i++)
            {
                command.Parameters.AddWithValue("p" + i, values[i].Value);
            }
            running = command;
            using var reader = command.ExecuteReader();
            return Tokens(w => Rows(w, reader));
        }
        catch (Exception ex)
        {
            // Every PostgreSQL failure comes back as error 50000 with PostgreSQL's message text,
            // not the number SQL Server would give for the same fault.
            return Error(50000, 16, (ex as PostgresException)?.MessageText ?? ex.Message, Done(0xFE, 0x02, 0));
        }
        finally
        {
            running = null;
        }
    }

    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Writes a result set, if any, as COLMETADATA and ROW tokens, then the DONEPROC.</summary>
    private static void Rows(BinaryWriter w, NpgsqlDataReader reader)
    {
        long count = 0;
        if (reader.FieldCount > 0)
        {
            var types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetFieldType(i))).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                var (type, size) = types[i];
                w.Write(type);
                if (type == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(size);
                }
                BVarChar(w, reader.GetName(i));
            }
            for (; reader.Read(); count++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var (type, size) = types[i];
                    var value = reader.GetValue(i);
                    if (value is DBNull)
                    {
                        w.Write(type == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    }
                    else if (type == 0xE7)
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                    else
                    {
                        w.Write(size);
                        if (value is DateTime time)
                        {
                            w.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                            w.Write((uint)((time.TimeOfDay.Ticks * 3 + 50000) / 100000));
                        }
                        else
                        {
                            w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, size);
                        }
                    }
                }
            }
        }
        w.Write(Done(0xFE, (ushort)(reader.FieldCount > 0 ? 0x10 : 0), count));
    }

    /// <summary>
    /// Columns of any other .NET type, such as decimal or Guid, are sent as NVARCHAR text, where
    /// SQL Server would send the column's own type.
    /// </summary>
    private static (byte Type, byte Size) TypeOf(Type type) =>
        type == typeof(bool) ? ((byte)0x68, (byte)1)
        : type == typeof(short) ? ((byte)0x26, (byte)2)
        : type == typeof(int) ? ((byte)0x26, (byte)4)
        : type == typeof(long) ? ((byte)0x26, (byte)8)
        : type == typeof(DateTime) ? ((byte)0x6F, (byte)8)
        : ((byte)0xE7, (byte)0);

    private static byte[] Tokens(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        var body = Tokens(write);
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    private static byte[] Done(byte token, ushort status, long count) =>
        Tokens(w => { w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(count); });

    private static byte[] Error(int number, byte severity, string message, byte[] done) => Tokens(w =>
    {
        Token(w, 0xAA, b =>
        {
            b.Write(number);
            b.Write((byte)1);
            b.Write(severity);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(b, "localhost");
            BVarChar(b, "");
            b.Write(0);
        });
        w.Write(done);
    });
}
