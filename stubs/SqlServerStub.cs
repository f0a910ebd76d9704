// Stand-in for SQL Server (the TimeCheck database): speaks just enough TDS on 127.0.0.1:1433 for System.Data.SqlClient
// (pre-login without encryption, login, RPC and SQL batch) and runs each request on one in-memory SQLite database
// made at start from TimeCheck.sql. An RPC for stored procedure N runs the SQLite text of N.sql with its parameters.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

/// <summary>
/// Each connection gets its own thread, which reads one TDS message at a time and replies. The
/// reply is worked out on the one shared SQLite connection under a lock. The thread stops when a
/// read or a reply fails. Unlike SQL Server, no login is checked. All connections share one SQLite
/// connection, so a transaction begun by one covers the others. A procedure call runs the file
/// named after the procedure rather than a stored procedure.
/// </summary>
public static class SqlServerStub
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static SqliteConnection db;
    static string folder;

    public static void Start(string sqlFolder)
    {
        folder = sqlFolder;
        db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = File.ReadAllText(Path.Combine(folder, "TimeCheck.sql"));
            cmd.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, request) = Receive(stream);
                var w = new BinaryWriter(new MemoryStream());
                if (type == 0x12)
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                else if (type == 0x10)
                {
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(Collation); w.Write((byte)0);
                    const string name = "TimeCheck stand-in";
                    w.Write((byte)0xAD); w.Write((short)(10 + name.Length * 2));
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Text1(w, name); w.Write(new byte[] { 1, 0, 0, 0 });
                    Done(w, 0xFD, 0, 0);
                }
                else if (type == 0x01)
                {
                    int p = BitConverter.ToInt32(request, 0);
                    string sql = Encoding.Unicode.GetString(request, p, request.Length - p);
                    Console.WriteLine("Batch: " + sql);
                    Execute(w, sql, new List<SqliteParameter>(), false);
                }
                else if (type == 0x03)
                    Rpc(w, request);
                Send(stream, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (Exception) { }
    }

    static void Rpc(BinaryWriter w, byte[] request)
    {
        int p = BitConverter.ToInt32(request, 0);
        int n = BitConverter.ToUInt16(request, p);
        string procedure = Encoding.Unicode.GetString(request, p + 2, n * 2);
        p += 4 + n * 2;
        var parameters = new List<SqliteParameter>();
        while (p < request.Length)
        {
            string name = Encoding.Unicode.GetString(request, p + 1, request[p] * 2);
            p += 2 + request[p] * 2;
            object value = DBNull.Value;
            if (request[p] == 0x26)
            {
                if (request[p + 2] == 4) value = BitConverter.ToInt32(request, p + 3);
                p += 3 + request[p + 2];
            }
            else if (BitConverter.ToUInt16(request, p + 1) == 0xFFFF)
            {
                p += 16;
                var text = new MemoryStream();
                if (BitConverter.ToInt64(request, p - 8) != -1)
                {
                    for (int chunk; (chunk = BitConverter.ToInt32(request, p)) != 0; p += 4 + chunk)
                        text.Write(request, p + 4, chunk);
                    value = Encoding.Unicode.GetString(text.ToArray());
                    p += 4;
                }
            }
            else
            {
                int length = BitConverter.ToUInt16(request, p + 8);
                if (length != 0xFFFF) value = Encoding.Unicode.GetString(request, p + 10, length);
                p += 10 + (length == 0xFFFF ? 0 : length);
            }
            parameters.Add(new SqliteParameter(name, value));
        }
        Console.WriteLine("RPC: " + procedure + " " + string.Join(", ", parameters.Select(x => x.ParameterName + "=" + x.Value)));
        string file = Path.Combine(folder, procedure + ".sql");
        if (File.Exists(file))
            Execute(w, File.ReadAllText(file), parameters, true);
        else
            Error(w, "Could not find stored procedure '" + procedure + "'.", 0xFE);
    }

    static void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters, bool rpc)
    {
        byte end = rpc ? (byte)0xFE : (byte)0xFD;
        lock (db)
        {
            try
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(parameters);
                using var reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0) ResultSet(w, reader, rpc ? (byte)0xFF : end);
                } while (reader.NextResult());
                Done(w, end, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
            catch (Exception e)
            {
                Error(w, e.Message, end);
            }
        }
    }

    static void ResultSet(BinaryWriter w, SqliteDataReader reader, byte done)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            rows.Add(values);
        }
        var isInt = new bool[reader.FieldCount];
        w.Write((byte)0x81); w.Write((short)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Unlike SQL Server, which reports each column's declared type, the type here is
            // guessed from the values. A column is sent as a 4-byte int only if every value is an
            // integer or null, and then each value is written as 32 bits. Any other column, dates
            // and decimals included, is sent as nvarchar text in invariant culture.
            isInt[i] = rows.All(v => v[i] is long or DBNull) && (rows.Any(v => v[i] is long) || reader.GetDataTypeName(i) == "INTEGER");
            w.Write(0); w.Write((short)1);
            if (isInt[i]) w.Write(new byte[] { 0x26, 4 });
            else { w.Write(new byte[] { 0xE7, 0x40, 0x1F }); w.Write(Collation); }
            Text1(w, reader.GetName(i));
        }
        foreach (var values in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] is DBNull) w.Write(isInt[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (isInt[i]) { w.Write((byte)4); w.Write((int)(long)values[i]); }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(values[i], CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length); w.Write(text);
                }
            }
        }
        Done(w, done, 0x11, rows.Count);
    }

    static void Error(BinaryWriter w, string message, byte done)
    {
        w.Write((byte)0xAA); w.Write((short)(14 + message.Length * 2));
        // Every error gets number 50000, state 1 and class 16, whatever SQLite reported, whereas
        // SQL Server gives each error its own number.
        w.Write(50000); w.Write((byte)1); w.Write((byte)16);
        w.Write((short)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        Text1(w, ""); Text1(w, ""); w.Write(0);
        Done(w, done, 2, 0);
    }

    static void Done(BinaryWriter w, byte token, short status, long count)
    {
        w.Write(token); w.Write(status); w.Write((short)0); w.Write(count);
    }

    static void Text1(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
    }

    static (int, byte[]) Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream stream, byte[] data)
    {
        for (int offset = 0, id = 1; ; id++)
        {
            int n = Math.Min(4088, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            stream.Write(data, offset, n);
            offset += n;
            if (last) return;
        }
    }
}
