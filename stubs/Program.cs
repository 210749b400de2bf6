// A stand-in for SQL Server, for running IOM_cs where no SQL Server runs; it is not SQL Server.
// It listens on 127.0.0.1 at the port it is given, accepts any SQL login, speaks the part of TDS 7.4
// that System.Data.SqlClient uses for UserIrisDB's calls (prelogin, login, SQL batch, RPC to
// sp_executesql) and hands every statement to one SQLite database made at start from src/NewIOM.sql.
// Usage: SqlStandIn PORT [COMMAND ARGS...]; with a command it runs that, then stops with its exit code.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// SQL_Latin1_General_CP1_CI_AS, the collation of every text value
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
using (var create = db.CreateCommand())
{
    create.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "NewIOM.sql"));
    create.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
new Thread(() =>
{
    while (true)
    {
        var client = listener.AcceptTcpClient();
        new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();
if (args.Length == 1)
    Thread.Sleep(Timeout.Infinite);
var run = Process.Start(args[1], args[2..]);
run.WaitForExit();
return run.ExitCode;

void Serve(NetworkStream stream)
{
    try
    {
        while (true)
        {
            var (type, message) = ReadMessage(stream);
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
                // PRELOGIN: VERSION and ENCRYPTION options, encryption not supported.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10)
                Login(w);
            else if (type == 1)
            {
                int headers = BitConverter.ToInt32(message, 0);
                Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), [], false);
            }
            else if (type == 3)
                Rpc(w, message);
            else
                throw new NotSupportedException("TDS message type " + type);
            WriteMessage(stream, reply.ToArray());
        }
    }
    catch (IOException)
    {
        // The client closed the connection.
    }
}

(byte, byte[]) ReadMessage(Stream stream)
{
    var message = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

void WriteMessage(Stream stream, byte[] data)
{
    // Packets of at most the 4096 bytes that the login reply sets.
    int at = 0, packet = 0;
    do
    {
        int length = Math.Min(4096 - 8, data.Length - at);
        at += length;
        stream.Write([4, (byte)(at == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)++packet, 0]);
        stream.Write(data, at - length, length);
    } while (at < data.Length);
}

void Login(BinaryWriter w)
{
    // ENVCHANGEs of database, collation and packet size, then LOGINACK.
    Token(w, 0xE3, [1, .. Name("NewIOM"), .. Name("master")]);
    Token(w, 0xE3, [7, 5, .. collation, 0]);
    Token(w, 0xE3, [4, .. Name("4096"), .. Name("4096")]);
    Token(w, 0xAD, [1, 0x74, 0, 0, 4, .. Name("SqlStandIn"), 1, 0, 0, 0]);
    Done(w, 0xFD, 0, 0, 0);
}

void Token(BinaryWriter w, byte token, byte[] body)
{
    w.Write(token);
    w.Write((ushort)body.Length);
    w.Write(body);
}

byte[] Name(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write(command);
    w.Write(count);
}

// RPC to sp_executesql: the statement, the parameter declarations, then each parameter.
void Rpc(BinaryWriter w, byte[] message)
{
    var r = new BinaryReader(new MemoryStream(message));
    r.BaseStream.Position = r.ReadInt32();
    if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
        throw new NotSupportedException("RPC other than sp_executesql");
    r.ReadUInt16();
    var values = new List<(string, object)>();
    while (r.BaseStream.Position < message.Length)
    {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte();
        byte type = r.ReadByte();
        if (type != 0xE7 && type != 0xA7)
            throw new NotSupportedException("parameter type " + type);
        r.ReadBytes(7); // maximum length and collation
        ushort length = r.ReadUInt16();
        byte[] data = length == 0xFFFF ? null : r.ReadBytes(length);
        var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
        values.Add((name, data == null ? DBNull.Value : encoding.GetString(data)));
    }
    Execute(w, (string)values[0].Item2, values.Skip(2), true);
}

// Runs one statement on SQLite and writes its result set or rows affected, or its error.
void Execute(BinaryWriter w, string sql, IEnumerable<(string, object)> parameters, bool rpc)
{
    ushort status = 0, command = 0xC1;
    long count = 0;
    lock (db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = Regex.Replace(sql, @"\bNewIOM\.dbo\.", "", RegexOptions.IgnoreCase);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        try
        {
            using var reader = cmd.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                // Any command but SELECT makes the client take the count as rows affected.
                command = 0xC3;
                count = reader.RecordsAffected;
            }
            else
                count = WriteRows(w, reader);
            status = 0x10;
        }
        catch (SqliteException e)
        {
            Token(w, 0xAA, [.. BitConverter.GetBytes(50000), 1, 16, .. BitConverter.GetBytes((ushort)e.Message.Length),
                .. Encoding.Unicode.GetBytes(e.Message), .. Name("SqlStandIn"), 0, .. BitConverter.GetBytes(1)]);
            status = 2;
        }
    }
    Done(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(status | (rpc ? 1 : 0)), command, count);
    if (rpc)
        Done(w, 0xFE, 0, 0, 0);
}

// Column metadata then each row; a column is integer, binary or else text by its first value that
// is not NULL, or by its declared type when all are NULL.
int WriteRows(BinaryWriter w, SqliteDataReader reader)
{
    var kinds = new char[reader.FieldCount];
    var rows = new List<object[]>();
    for (int i = 0; i < kinds.Length; i++)
        kinds[i] = reader.GetDataTypeName(i).Contains("bin", StringComparison.OrdinalIgnoreCase) ? 'b' : 't';
    while (reader.Read())
    {
        var row = new object[kinds.Length];
        reader.GetValues(row);
        rows.Add(row);
    }
    for (int i = 0; i < kinds.Length; i++)
    {
        var first = rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull);
        kinds[i] = first is long ? 'i' : first is byte[] ? 'b' : first == null ? kinds[i] : 't';
    }
    w.Write((byte)0x81);
    w.Write((ushort)kinds.Length);
    for (int i = 0; i < kinds.Length; i++)
    {
        w.Write(0);
        w.Write((ushort)1);
        if (kinds[i] == 'i')
            w.Write([0x26, 8]);
        else if (kinds[i] == 'b')
            w.Write([0xA5, 0x40, 0x1F]);
        else
            w.Write([0xE7, 0x40, 0x1F, .. collation]);
        w.Write(Name(reader.GetName(i)));
    }
    foreach (var row in rows)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < kinds.Length; i++)
        {
            if (kinds[i] == 'i')
            {
                w.Write((byte)(row[i] is DBNull ? 0 : 8));
                if (row[i] is long n)
                    w.Write(n);
                continue;
            }
            byte[] data = row[i] is DBNull ? null : row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
            w.Write((ushort)(data == null ? 0xFFFF : data.Length));
            if (data != null)
                w.Write(data);
        }
    }
    return rows.Count;
}
