// Stand-in for the finance system's Microsoft SQL Server database: a small TDS 7.4 server on
// 127.0.0.1 that speaks only what System.Data.SqlClient sends for this program (pre-login without
// encryption, login, SQL batches, sp_executesql, transactions) and runs the SQL unchanged on
// SQLite databases in a data folder, one file per database name.
//
// Usage: FinanceDb <port> <user> <password> <data folder> [seed.sql ...]
// Each seed file creates the database named by its file name (COMPANY.sql -> COMPANY), with
// schema.sql's tables, when the data folder does not hold it yet.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FinanceDb;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        var folder = args[3];
        Directory.CreateDirectory(folder);
        foreach (var seed in args.Skip(4))
        {
            var path = Path.Combine(folder, Path.GetFileNameWithoutExtension(seed) + ".db");
            if (File.Exists(path)) continue;
            using var db = new SqliteConnection("Data Source=" + path);
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")) + File.ReadAllText(seed);
            cmd.ExecuteNonQuery();
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"FinanceDb listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new Session(client, args[1], args[2], folder);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

/// <summary>
/// One client connection: reads TDS messages, answers each with one tabular response.
/// </summary>
public class Session(TcpClient client, string user, string password, string folder)
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    // Latin1_General_CI_AS: LCID 1033 with the case-insensitive flags, and its sort id.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly NetworkStream _stream = client.GetStream();
    private SqliteConnection _db;
    private SqliteTransaction _transaction;
    private long _transactionId;

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type, out var data))
            {
                var response = new Response();
                switch (type)
                {
                    case PreLogin: AnswerPreLogin(response); break;
                    case Login7: if (!Login(data, response)) { Send(response); return; } break;
                    case SqlBatch: Execute(Encoding.Unicode.GetString(data[SkipHeaders(data)..]), [], response, false); break;
                    case Rpc: ExecuteRpc(data, response); break;
                    case TransactionManager: ManageTransaction(data, response); break;
                    // SQL Server stops the running batch on an attention. Here each request is
                    // answered in full before the next message is read, so an attention only gets
                    // a DONE with the attention flag.
                    case Attention: response.Done(0xFD, DoneAttention, 0, 0); break;
                    default: response.Done(0xFD, 0, 0, 0); break;
                }
                Send(response);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _transaction?.Dispose();
            _db?.Dispose();
            client.Close();
        }
    }

    private bool ReadMessage(out byte type, out byte[] data)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) { data = null; return false; }
            type = header[0];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) { data = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        data = message.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private void Send(Response response)
    {
        var data = response.ToArray();
        // Packets are always cut at 4096 bytes, and Login always reports 4096 as the packet size.
        // SQL Server instead uses the packet size the client asks for in its login.
        const int size = 4096 - 8;
        for (var offset = 0; offset < data.Length || offset == 0; offset += size)
        {
            var length = Math.Min(size, data.Length - offset);
            var last = offset + length >= data.Length;
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = 1;
            Array.Copy(data, offset, packet, 8, length);
            _stream.Write(packet);
            if (last) break;
        }
    }

    /// <summary>
    /// Version, encryption not supported, no instance, no MARS.
    /// </summary>
    private static void AnswerPreLogin(Response r)
    {
        // Always answers that encryption is not supported, so the login travels unencrypted. SQL
        // Server by default encrypts at least the login.
        byte[][] options = [[13, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [], [0x00]];
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            r.Byte((byte)i);
            r.Byte((byte)(offset >> 8)); r.Byte((byte)offset);
            r.Byte((byte)(options[i].Length >> 8)); r.Byte((byte)options[i].Length);
            offset += options[i].Length;
        }
        r.Byte(0xFF);
        foreach (var option in options) r.Bytes(option);
    }

    private bool Login(byte[] data, Response r)
    {
        string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
        var login = Field(40);
        var passwordBytes = new byte[BitConverter.ToUInt16(data, 46) * 2];
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
            passwordBytes[i] = (byte)((b << 4) | (b >> 4));
        }
        var database = Field(68);
        var path = Path.Combine(folder, database + ".db");

        // Checks only the single user name and password given on the command line, where SQL
        // Server checks its own logins.
        if (login != user || Encoding.Unicode.GetString(passwordBytes) != password)
        {
            r.Error(18456, 14, $"Login failed for user '{login}'.");
            r.Done(0xFD, DoneError, 0, 0);
            return false;
        }
        if (database.Length == 0 || !File.Exists(path))
        {
            r.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            r.Done(0xFD, DoneError, 0, 0);
            return false;
        }

        _db = new SqliteConnection("Data Source=" + path);
        _db.Open();

        r.EnvChange(1, Response.BVarChar(database), Response.BVarChar("master"));
        r.EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
        r.EnvChange(4, Response.BVarChar("4096"), Response.BVarChar("4096"));
        var ack = new Response();
        ack.Byte(1);
        ack.Bytes([0x74, 0x00, 0x00, 0x04]);
        ack.Bytes(Response.BVarChar("FinanceDb"));
        ack.Bytes([13, 0, 0x07, 0xD0]);
        r.Token(0xAD, ack.ToArray());
        r.Done(0xFD, 0, 0, 0);
        return true;
    }

    /// <summary>
    /// The ALL_HEADERS block that starts batches, RPCs and transaction requests: its first four
    /// bytes hold its total length.
    /// </summary>
    private static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    /// <summary>
    /// sp_executesql: the statement, the parameter declarations, then the parameter values.
    /// </summary>
    private void ExecuteRpc(byte[] data, Response r)
    {
        var at = SkipHeaders(data);
        var nameLength = BitConverter.ToUInt16(data, at);
        at += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
        at += 2; // option flags
        var values = new List<(string Name, object Value)>();
        while (at < data.Length)
        {
            var name = Encoding.Unicode.GetString(data, at + 1, data[at] * 2);
            at += 1 + data[at] * 2 + 1; // name, status flags
            values.Add((name, ReadValue(data, ref at)));
        }
        // The declared parameter types in the second value are dropped, and values bind by name as
        // they were read. SQL Server converts each value to its declared type.
        var parameters = values.Skip(2).Select(v => new SqliteParameter(v.Name, v.Value ?? DBNull.Value)).ToList();
        Execute((string)values[0].Value, parameters, r, true);
    }

    private static object ReadValue(byte[] data, ref int at)
    {
        var type = data[at++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x6D: // FLTN
            {
                at++; // max length
                var length = data[at++];
                var start = at;
                at += length;
                if (length == 0) return null;
                if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(data, start) : BitConverter.ToDouble(data, start);
                return length switch { 1 => data[start], 2 => BitConverter.ToInt16(data, start), 4 => BitConverter.ToInt32(data, start), _ => BitConverter.ToInt64(data, start) };
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            {
                var maxLength = BitConverter.ToUInt16(data, at);
                at += 2 + Collation.Length;
                if (maxLength != 0xFFFF)
                {
                    var length = BitConverter.ToUInt16(data, at);
                    at += 2;
                    if (length == 0xFFFF) return null;
                    at += length;
                    return Encoding.Unicode.GetString(data, at - length, length);
                }
                // Partially length-prefixed: a total length, then chunks until a zero-length one.
                var total = BitConverter.ToUInt64(data, at);
                at += 8;
                if (total == ulong.MaxValue) return null;
                var text = new StringBuilder();
                for (var chunk = BitConverter.ToInt32(data, at); chunk > 0; chunk = BitConverter.ToInt32(data, at))
                {
                    text.Append(Encoding.Unicode.GetString(data, at + 4, chunk));
                    at += 4 + chunk;
                }
                at += 4;
                return text.ToString();
            }
            case 0x63: // NTEXT
            {
                at += 4 + Collation.Length;
                var length = BitConverter.ToInt32(data, at);
                at += 4;
                if (length < 0) return null;
                at += length;
                return Encoding.Unicode.GetString(data, at - length, length);
            }
            default:
                // Parameters of any type other than int, float and Unicode text throw here,
                // whereas SQL Server accepts every TDS type.
                throw new NotSupportedException($"Parameter type 0x{type:X2}");
        }
    }

    /// <summary>
    /// Runs the SQL on SQLite and answers with its result set and row count, or with an ERROR
    /// token that the client raises as a SqlException.
    /// </summary>
    private void Execute(string sql, List<SqliteParameter> parameters, Response r, bool inProc)
    {
        try
        {
            using var cmd = _db.CreateCommand();
            // The text goes to SQLite unchanged, so T-SQL that SQLite cannot parse fails here even
            // though SQL Server would run it.
            cmd.CommandText = sql;
            cmd.Transaction = _transaction;
            cmd.Parameters.AddRange(parameters);
            using var reader = cmd.ExecuteReader();
            long rows = 0;
            var isSelect = reader.FieldCount > 0;
            if (isSelect)
            {
                // Columns are sent only as 4-byte int, 8-byte float or nvarchar, chosen from the
                // SQLite declared type. SQL Server sends each column's own type; here bigint
                // reaches the client as int, and decimal or date columns reach it as text.
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(reader.GetDataTypeName(i))).ToArray();
                var meta = new Response();
                meta.UShort((ushort)types.Length);
                for (var i = 0; i < types.Length; i++)
                {
                    meta.Bytes([0, 0, 0, 0, 0x01, 0x00]); // user type, nullable
                    switch (types[i])
                    {
                        case 0x26: meta.Bytes([0x26, 4]); break;
                        case 0x6D: meta.Bytes([0x6D, 8]); break;
                        default: meta.Bytes([0xE7, 0x40, 0x1F, .. Collation]); break;
                    }
                    meta.Bytes(Response.BVarChar(reader.GetName(i)));
                }
                r.Bytes([0x81, .. meta.ToArray()]);
                while (reader.Read())
                {
                    r.Byte(0xD1);
                    for (var i = 0; i < types.Length; i++)
                    {
                        var isNull = reader.IsDBNull(i);
                        switch (types[i])
                        {
                            case 0x26: if (isNull) r.Byte(0); else { r.Byte(4); r.Bytes(BitConverter.GetBytes(Convert.ToInt32(reader.GetValue(i)))); } break;
                            case 0x6D: if (isNull) r.Byte(0); else { r.Byte(8); r.Bytes(BitConverter.GetBytes(Convert.ToDouble(reader.GetValue(i)))); } break;
                            default:
                                if (isNull) r.UShort(0xFFFF);
                                else { var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)); r.UShort((ushort)text.Length); r.Bytes(text); }
                                break;
                        }
                    }
                    rows++;
                }
            }
            else
            {
                rows = reader.RecordsAffected;
            }
            if (inProc)
            {
                r.Done(0xFF, (ushort)(DoneMore | DoneCount), (ushort)(isSelect ? 0xC1 : 0xC3), rows);
                r.Done(0xFE, 0, 0xE0, 0);
            }
            else
            {
                r.Done(0xFD, DoneCount, (ushort)(isSelect ? 0xC1 : 0xC3), rows);
            }
        }
        catch (SqliteException e)
        {
            // Every SQLite failure becomes error 50000 with severity 16 and SQLite's message,
            // where SQL Server reports a specific number for each kind of error.
            r.Error(50000, 16, e.Message);
            r.Done(inProc ? (byte)0xFE : (byte)0xFD, DoneError, 0, 0);
        }
    }

    /// <summary>
    /// A column's TDS type from its SQLite declared type: INTN, FLTN or NVARCHAR.
    /// </summary>
    private static byte ColumnType(string declared)
    {
        declared = declared.ToUpperInvariant();
        if (declared.Contains("INT")) return 0x26;
        if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB")) return 0x6D;
        return 0xE7;
    }

    /// <summary>
    /// Begin (5), commit (7) and rollback (8) requests, answered with the ENVCHANGE that carries
    /// the transaction descriptor the client sends back in its headers.
    /// </summary>
    private void ManageTransaction(byte[] data, Response r)
    {
        // Keeps one transaction per connection and ignores the descriptor that the client sends in
        // its headers. Requests other than begin, commit and rollback get only a DONE, while SQL
        // Server also handles savepoints and nesting.
        var request = BitConverter.ToUInt16(data, SkipHeaders(data));
        var descriptor = Response.BVarByte(BitConverter.GetBytes(_transactionId));
        switch (request)
        {
            case 5:
                _transaction = _db.BeginTransaction();
                _transactionId++;
                r.EnvChange(8, Response.BVarByte(BitConverter.GetBytes(_transactionId)), [0]);
                break;
            case 7:
                _transaction?.Commit();
                _transaction = null;
                r.EnvChange(9, [0], descriptor);
                break;
            case 8:
                _transaction?.Rollback();
                _transaction = null;
                r.EnvChange(10, [0], descriptor);
                break;
        }
        r.Done(0xFD, 0, 0, 0);
    }
}

/// <summary>
/// Builds the tokens of one response in TDS's little-endian layout.
/// </summary>
public class Response
{
    private readonly MemoryStream _data = new();

    public byte[] ToArray() => _data.ToArray();
    public void Byte(byte b) => _data.WriteByte(b);
    public void Bytes(byte[] bytes) => _data.Write(bytes);
    public void UShort(ushort value) => Bytes(BitConverter.GetBytes(value));

    public static byte[] BVarChar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];
    public static byte[] BVarByte(byte[] bytes) => [(byte)bytes.Length, .. bytes];

    public void Token(byte token, byte[] body)
    {
        Byte(token);
        UShort((ushort)body.Length);
        Bytes(body);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, [type, .. newValue, .. oldValue]);

    public void Error(int number, byte severity, string message)
    {
        var body = new Response();
        body.Bytes(BitConverter.GetBytes(number));
        body.Byte(1);
        body.Byte(severity);
        body.UShort((ushort)message.Length);
        body.Bytes(Encoding.Unicode.GetBytes(message));
        body.Bytes(Response.BVarChar("FinanceDb"));
        body.Byte(0);
        body.Bytes(BitConverter.GetBytes(1));
        Token(0xAA, body.ToArray());
    }

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Bytes(BitConverter.GetBytes(rows));
    }
}
