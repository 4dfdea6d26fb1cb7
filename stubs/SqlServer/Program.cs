// Stand-in for SQL Server: answers the part of TDS 7.4 that the site's SqlClient speaks (PRELOGIN, LOGIN7
// and RPC calls of stored procedures) and runs each call on MariaDB, sending back every result set.
// Usage: SqlServer <port> <MariaDB connection string>
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client, args[1]));
}

static async Task Serve(TcpClient client, string mariaDb)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, message) = await ReadMessage(stream);
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply, Encoding.Unicode);
            if (type == 0x12)
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 }); // VERSION, ENCRYPTION: not supported
            else if (type == 0x10)
                LoginAck(w);
            else if (type == 3)
                await Rpc(new BinaryReader(new MemoryStream(message), Encoding.Unicode), w, mariaDb);
            else
                Done(w, 0xFD, 0, 0);
            await WriteMessage(stream, reply.ToArray());
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

static async Task<(byte, byte[])> ReadMessage(NetworkStream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    while (true)
    {
        await stream.ReadExactlyAsync(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        await stream.ReadExactlyAsync(body);
        message.Write(body);
        if ((header[1] & 1) != 0)
            return (header[0], message.ToArray());
    }
}

static async Task WriteMessage(NetworkStream stream, byte[] data)
{
    const int size = 4088;
    for (int at = 0; at == 0 || at < data.Length; at += size)
    {
        int length = Math.Min(size, data.Length - at);
        await stream.WriteAsync(new byte[] { 4, (byte)(at + size >= data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
        await stream.WriteAsync(data.AsMemory(at, length));
    }
}

// Any LOGIN7 is acknowledged without looking at its user name or password, whereas SQL Server
// checks them and can refuse the login.
static void LoginAck(BinaryWriter w)
{
    const string name = "GardaTro";
    w.Write((byte)0xAD);
    w.Write((short)(10 + 2 * name.Length));
    w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
    w.Write(name.ToCharArray());
    w.Write(new byte[] { 16, 0, 0, 0 });
    w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE of the collation
    w.Write(Collation());
    w.Write((byte)0);
    Done(w, 0xFD, 0, 0);
}

static byte[] Collation() => new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };

static void Done(BinaryWriter w, byte token, short status, long rows)
{
    w.Write(token);
    w.Write(status);
    w.Write((short)0xE0);
    w.Write(rows);
}

static async Task Rpc(BinaryReader r, BinaryWriter w, string mariaDb)
{
    r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
    string procedure = new(r.ReadChars(r.ReadUInt16()));
    r.ReadUInt16();
    using var connection = new MySqlConnection(mariaDb);
    var command = new MySqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
    while (r.BaseStream.Position < r.BaseStream.Length)
    {
        string name = new string(r.ReadChars(r.ReadByte())).TrimStart('@');
        // A parameter flagged to take its default is bound as NULL here, whereas SQL Server gives
        // it the default that the procedure declares.
        bool useDefault = (r.ReadByte() & 2) != 0;
        object value = ReadValue(r);
        command.Parameters.AddWithValue(name, useDefault ? DBNull.Value : value);
    }
    try
    {
        await connection.OpenAsync();
        using var reader = await command.ExecuteReaderAsync();
        do
        {
            if (reader.FieldCount > 0)
                Done(w, 0xFF, 0x11, WriteResult(reader, w));
        } while (await reader.NextResultAsync());
        // The procedure's return status is never sent, unlike SQL Server, which puts a
        // RETURNSTATUS token ahead of the final DONEPROC.
        Done(w, 0xFE, 0, 0);
    }
    catch (MySqlException e)
    {
        w.Write((byte)0xAA);
        w.Write((short)(14 + 2 * e.Message.Length));
        // Every MariaDB error goes out as error number 50000 with state 1 and class 16, whereas
        // SQL Server sends each error's own number, state and severity.
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((short)e.Message.Length);
        w.Write(e.Message.ToCharArray());
        w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
        Done(w, 0xFE, 2, 0);
    }
}

static object ReadValue(BinaryReader r)
{
    byte type = r.ReadByte();
    if (type == 0x26)
    {
        r.ReadByte();
        int length = r.ReadByte();
        return length == 0 ? DBNull.Value : length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : r.ReadByte();
    }
    if (type != 0xE7)
        throw new NotSupportedException("TDS type " + type);
    bool plp = r.ReadUInt16() == 0xFFFF;
    r.ReadBytes(5);
    if (!plp)
    {
        int length = r.ReadUInt16();
        return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
    }
    if (r.ReadUInt64() == ulong.MaxValue)
        return DBNull.Value;
    var text = new MemoryStream();
    for (int chunk; (chunk = r.ReadInt32()) != 0;)
        text.Write(r.ReadBytes(chunk));
    return Encoding.Unicode.GetString(text.ToArray());
}

static long WriteResult(MySqlDataReader reader, BinaryWriter w)
{
    var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
    w.Write((byte)0x81);
    w.Write((short)types.Length);
    for (int i = 0; i < types.Length; i++)
    {
        w.Write(0);
        w.Write((short)1); // nullable
        if (types[i] == typeof(int))
            w.Write(new byte[] { 0x26, 4 });
        else if (types[i] == typeof(DateTime))
            w.Write(new byte[] { 0x2A, 0 }); // datetime2(0), which holds dates from the year 1
        else
        {
            w.Write(new byte[] { 0xE7, 0x40, 0x1F });
            w.Write(Collation());
        }
        w.Write((byte)reader.GetName(i).Length);
        w.Write(reader.GetName(i).ToCharArray());
    }
    long rows = 0;
    for (; reader.Read(); rows++)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < types.Length; i++)
        {
            object value = reader.GetValue(i);
            if (types[i] == typeof(int))
            {
                w.Write((byte)(value is DBNull ? 0 : 4));
                if (value is int number)
                    w.Write(number);
            }
            else if (types[i] == typeof(DateTime))
            {
                w.Write((byte)(value is DBNull ? 0 : 6));
                if (value is DateTime time)
                {
                    w.Write(BitConverter.GetBytes((int)time.TimeOfDay.TotalSeconds), 0, 3);
                    w.Write(BitConverter.GetBytes(time.Date.Subtract(DateTime.MinValue).Days), 0, 3);
                }
            }
            else if (value is DBNull)
                w.Write((ushort)0xFFFF);
            else
            {
                string text = Convert.ToString(value)!;
                w.Write((short)(2 * text.Length));
                w.Write(text.ToCharArray());
            }
        }
    }
    return rows;
}
