// Stand-in for SQL Server, for trying and testing the Setup on Linux, where no SQL Server runs:
// a small TDS 7.4 server on 127.0.0.1:1433 (the port SqlClient uses for a Data Source without
// one). Each login opens a MariaDB connection (MySqlConnector) with the login's own user,
// password and database; every SQL batch and sp_executesql call runs there, its parameters
// bound, and comes back as TDS tokens. No TLS: PRELOGIN answers that encryption is not
// supported. Strings, integers and NULL are the types it carries.
// Usage: dotnet run -- [MariaDB connection string without user, password and database]
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

var mariaDb = args.Length > 0 ? args[0] : "Server=127.0.0.1;Port=3306";
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, handing on to " + mariaDb);

while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client.GetStream(), mariaDb).Run()) { IsBackground = true }.Start();
}

class TdsSession(NetworkStream stream, string mariaDb)
{
    const int PacketSize = 4096;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
    MySqlConnection _mariaDb;

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, reset, data) = ReadMessage();
                var response = new MemoryStream();
                var w = new BinaryWriter(response);
                // Both reset flags reset the whole MariaDB session here, while SQL Server keeps
                // the open transaction when the client asks to skip it.
                if (reset)
                {
                    _mariaDb.ResetConnectionAsync().GetAwaiter().GetResult();
                    w.Write(new byte[] { 0xE3, 3, 0, 18, 0, 0 }); // ENVCHANGE: reset acknowledged
                }
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: if (!Login(w, data)) { Send(response); return; } break;
                    case 0x01: Execute(w, Encoding.Unicode.GetString(data, AllHeadersLength(data), data.Length - AllHeadersLength(data)), new(), false); break;
                    case 0x03: Rpc(w, data); break;
                    case 0x06: WriteDone(w, Done, DoneAttention, 0); break;
                    default: WriteError(w, 3701, $"Mensagem TDS 0x{type:X2} não suportada"); WriteDone(w, Done, DoneError, 0); break;
                }
                Send(response);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally
        {
            _mariaDb?.Dispose();
            stream.Dispose();
        }
    }

    (byte type, bool reset, byte[] data) ReadMessage()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0, firstStatus = 0;
        for (var first = true; first || (header[1] & 0x01) == 0; first = false)
        {
            stream.ReadExactly(header);
            if (first)
            {
                (type, firstStatus) = (header[0], header[1]);
            }
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            data.Write(payload);
        }
        return (type, (firstStatus & 0x18) != 0, data.ToArray());
    }

    void Send(MemoryStream response)
    {
        var data = response.ToArray();
        byte packetId = 1;
        for (var offset = 0; offset == 0 || offset < data.Length; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, data.Length - offset);
            var last = offset + length >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, packetId++, 0 });
            stream.Write(data, offset, length);
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (not supported), INSTOPT (valid), THREADID (none), MARS (off).
        byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options)
        {
            w.Write(option);
        }
    }

    bool Login(BinaryWriter w, byte[] login)
    {
        string Field(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        var password = login.AsSpan(BitConverter.ToUInt16(login, 44), BitConverter.ToUInt16(login, 46) * 2).ToArray()
                            .Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
        var database = Field(68);
        var builder = new MySqlConnectionStringBuilder(mariaDb) { UserID = Field(40), Password = Encoding.Unicode.GetString(password), Database = database };
        try
        {
            _mariaDb = new MySqlConnection(builder.ConnectionString);
            _mariaDb.Open();
        }
        catch (MySqlException ex)
        {
            WriteError(w, 18456, "Login failed for user '" + builder.UserID + "'. " + ex.Message, 14);
            WriteDone(w, Done, DoneError, 0);
            return false;
        }

        WriteEnvChange(w, 1, VarChar(database, false), VarChar("master", false));
        WriteEnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        // The packet size is fixed at 4096 as both the new and the old value, while SQL Server
        // takes the size the login asks for.
        WriteEnvChange(w, 4, VarChar(PacketSize.ToString(), false), VarChar(PacketSize.ToString(), false));
        var progName = VarChar("Microsoft SQL Server", false);
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + progName.Length + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
        w.Write(progName);
        w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        WriteDone(w, Done, 0, 0);
        return true;
    }

    static int AllHeadersLength(byte[] data) => BitConverter.ToInt32(data, 0);

    /// <summary>Only sp_executesql (ProcID 10 or by name): statement, declarations, then the values.</summary>
    void Rpc(BinaryWriter w, byte[] data)
    {
        var position = AllHeadersLength(data);
        var nameLength = BitConverter.ToUInt16(data, position);
        position += 2;
        var procedure = nameLength == 0xFFFF ? BitConverter.ToUInt16(data, position).ToString() : Encoding.Unicode.GetString(data, position, nameLength * 2);
        position += nameLength == 0xFFFF ? 2 : nameLength * 2;
        position += 2; // option flags
        var values = new List<(string name, object value)>();
        while (position < data.Length)
        {
            var name = Encoding.Unicode.GetString(data, position + 1, data[position] * 2);
            position += 1 + data[position] * 2 + 1; // name, status flags
            values.Add((name, ReadValue(data, ref position)));
        }

        // Any procedure but sp_executesql gets error 2812, which SQL Server gives only for a
        // procedure that does not exist.
        if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            WriteError(w, 2812, "Could not find stored procedure '" + procedure + "'.");
            WriteDone(w, DoneProc, DoneError, 0);
            return;
        }
        // The declarations in the second value are dropped, so parameters are typed from their
        // values and not from the declared SQL types as on SQL Server.
        Execute(w, (string)values[0].value, values.Skip(2).ToList(), true);
    }

    static object ReadValue(byte[] data, ref int position)
    {
        var type = data[position++];
        switch (type)
        {
            case 0x26: // INTN
                var length = data[position + 1];
                position += 2 + length;
                return length switch { 0 => DBNull.Value, 1 => data[position - 1], 2 => BitConverter.ToInt16(data, position - 2),
                                       4 => BitConverter.ToInt32(data, position - 4), _ => (object)BitConverter.ToInt64(data, position - 8) };
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
                var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                var maxLength = BitConverter.ToUInt16(data, position);
                position += 2 + 5; // max length, collation
                if (maxLength != 0xFFFF)
                {
                    var size = BitConverter.ToUInt16(data, position);
                    position += 2 + (size == 0xFFFF ? 0 : size);
                    return size == 0xFFFF ? DBNull.Value : encoding.GetString(data, position - size, size);
                }
                var total = BitConverter.ToUInt64(data, position); // PLP: chunks up to a zero length
                position += 8;
                if (total == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                var text = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(data, position)) != 0; position += 4 + chunk)
                {
                    text.Write(data, position + 4, chunk);
                }
                position += 4;
                return encoding.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"Tipo TDS 0x{type:X2} não suportado");
        }
    }

    void Execute(BinaryWriter w, string sql, List<(string name, object value)> parameters, bool rpc)
    {
        var done = rpc ? DoneInProc : Done;
        try
        {
            using var command = new MySqlCommand(sql, _mariaDb);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            using var reader = command.ExecuteReader();
            var more = true;
            while (more)
            {
                long count = 0;
                if (reader.FieldCount > 0)
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(i => Type.GetTypeCode(reader.GetFieldType(i))).ToArray();
                    w.Write((byte)0x81);
                    w.Write((ushort)columns.Length);
                    for (var i = 0; i < columns.Length; i++)
                    {
                        w.Write(0u);
                        w.Write((ushort)0x0001); // nullable
                        // Each non-integer column is sent as a nullable NVARCHAR holding its value
                        // as invariant text, where SQL Server sends the column's own type, such as
                        // datetime or decimal. Unsigned 32-bit integers go out as 8-byte integers.
                        w.Write(IntegerSize(columns[i]) > 0 ? new byte[] { 0x26, IntegerSize(columns[i]) } : new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray());
                        w.Write(VarChar(reader.GetName(i), false));
                    }
                    for (; reader.Read(); count++)
                    {
                        w.Write((byte)0xD1);
                        for (var i = 0; i < columns.Length; i++)
                        {
                            WriteColumn(w, reader.IsDBNull(i) ? null : reader.GetValue(i), IntegerSize(columns[i]));
                        }
                    }
                }
                else
                {
                    count = Math.Max(reader.RecordsAffected, 0);
                }
                more = reader.NextResult();
                WriteDone(w, done, (ushort)(DoneCount | (more || rpc ? DoneMore : 0)), count);
            }
        }
        catch (Exception ex) when (ex is MySqlException or NotSupportedException or InvalidCastException)
        {
            // Only these exceptions become an error token, and MariaDB's error numbers are passed
            // on as they are, not as SQL Server's numbers.
            WriteError(w, ex is MySqlException mySqlException ? mySqlException.Number : 50000, ex.Message);
            WriteDone(w, done, (ushort)(DoneError | (rpc ? DoneMore : 0)), 0);
        }
        if (rpc)
        {
            w.Write((byte)0x79); // RETURNSTATUS
            w.Write(0);
            WriteDone(w, DoneProc, 0, 0);
        }
    }

    static byte IntegerSize(TypeCode type) => type switch
    {
        TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 => 4,
        TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => 8,
        _ => 0
    };

    static void WriteColumn(BinaryWriter w, object value, byte integerSize)
    {
        if (integerSize > 0)
        {
            w.Write(value == null ? (byte)0 : integerSize);
            if (value != null)
            {
                w.Write(integerSize == 4 ? BitConverter.GetBytes(Convert.ToInt32(value)) : BitConverter.GetBytes(Convert.ToInt64(value)));
            }
            return;
        }
        if (value == null)
        {
            w.Write((ushort)0xFFFF);
            return;
        }
        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        w.Write((ushort)text.Length);
        w.Write(text);
    }

    /// <summary>UCS-2 text behind its length in characters: a byte (B_VARCHAR), or two (US_VARCHAR).</summary>
    static byte[] VarChar(string text, bool twoByteLength)
    {
        var bytes = Encoding.Unicode.GetBytes(text);
        var length = twoByteLength ? BitConverter.GetBytes((ushort)text.Length) : new[] { (byte)text.Length };
        return length.Concat(bytes).ToArray();
    }

    static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static void WriteError(BinaryWriter w, int number, string message, byte severity = 16)
    {
        var text = VarChar(message, true);
        var server = VarChar("SqlServerStandIn", false);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + text.Length + server.Length + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write(text);
        w.Write(server);
        w.Write((byte)0); // procedure name
        // State and line are always 1 and the server name is SqlServerStandIn, where SQL Server
        // reports the failing line and its own instance name.
        w.Write(1); // line
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(count);
    }
}
