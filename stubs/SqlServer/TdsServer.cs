// Stand-in for the Obverel site's SQL Server, which cannot be had here. It speaks just enough of TDS (MS-TDS)
// on a loopback port for System.Data.SqlClient to connect and run the statements that DatabaseInteractor sends:
// PRELOGIN (encryption not supported), LOGIN7 (any login is accepted), SQL batches and sp_executesql RPCs,
// answered with result sets, row counts or an error. The SQL itself runs in SQLite after the few rewrites that
// those statements need. It is no database server: no transactions, attention, encryption or other types.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LicenseKey.Common;
using Microsoft.Data.Sqlite;

namespace SqlServer;

public sealed class TdsServer : IDisposable
{
    private const int _packetSize = 4096;
    private const byte _preLogin = 0x12, _login = 0x10, _sqlBatch = 0x01, _rpc = 0x03;
    private const ushort _doneCount = 0x10, _doneError = 0x02;

    // Latin1_General_CI_AS
    private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpListener _listener;
    private readonly string _databaseFile;
    private readonly List<TcpClient> _clients = new();

    public TdsServer(int port, string databaseFile)
    {
        _databaseFile = databaseFile;
        if (!File.Exists(databaseFile))
        {
            using var seed = new StreamReader(typeof(TdsServer).Assembly.GetManifestResourceStream("site.sql")!);
            using var database = Open();
            using var command = database.CreateCommand();
            command.CommandText = seed.ReadToEnd();
            command.ExecuteNonQuery();
        }

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Accept();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private SqliteConnection Open()
    {
        var database = new SqliteConnection($"Data Source={_databaseFile}");
        database.Open();
        database.CreateFunction("clr_GetAgentLicensesLeft", () => AgentLicensesLeft(database));
        return database;
    }

    /// <summary>The agents that the stored licence key allows, less the agent users (UserTypeID 1).</summary>
    private static long AgentLicensesLeft(SqliteConnection database)
    {
        using var command = database.CreateCommand();
        command.CommandText = "SELECT ParameterValue FROM Parameters WHERE Parameter = 'LicenseKey'";
        var key = new LicenseKeyReader().Decode((string)command.ExecuteScalar()!)!;
        command.CommandText = "SELECT COUNT(*) FROM Users WHERE UserTypeID = 1";
        return key.AgentsCount - (long)command.ExecuteScalar()!;
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            lock (_clients) _clients.Add(client);
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        try
        {
            using var database = Open();
            var stream = client.GetStream();
            while (await ReadMessage(stream) is var (type, message))
            {
                await WritePackets(stream, Respond(database, type, message));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    private static async Task<(byte Type, byte[] Message)?> ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false) < header.Length)
            {
                return null;
            }
            var body = new byte[(header[2] << 8 | header[3]) - header.Length];
            await stream.ReadExactlyAsync(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);

        return (header[0], message.ToArray());
    }

    private static async Task WritePackets(Stream stream, byte[] tokens)
    {
        const int room = _packetSize - 8;
        byte packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(room, tokens.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == tokens.Length ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = packetId++;
            Array.Copy(tokens, offset, packet, 8, length);
            await stream.WriteAsync(packet);
            offset += length;
        } while (offset < tokens.Length);
    }

    private static byte[] Respond(SqliteConnection database, byte type, byte[] message)
    {
        var output = new BinaryWriter(new MemoryStream());
        try
        {
            switch (type)
            {
                case _preLogin:
                    // VERSION at offset 11, 6 bytes; ENCRYPTION at offset 17, 1 byte: ENCRYPT_NOT_SUP
                    output.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                    break;
                case _login:
                    Token(output, 0xAD, body =>
                    {
                        body.Write((byte)1);
                        body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                        BVarChar(body, "Obverel SQL Server stand-in");
                        body.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                    });
                    Token(output, 0xE3, body =>
                    {
                        body.Write((byte)7);
                        body.Write((byte)_collation.Length);
                        body.Write(_collation);
                        body.Write((byte)0);
                    });
                    Token(output, 0xE3, body =>
                    {
                        body.Write((byte)4);
                        BVarChar(body, _packetSize.ToString());
                        BVarChar(body, _packetSize.ToString());
                    });
                    Done(output, 0, 0);
                    break;
                case _sqlBatch:
                    var headersLength = BitConverter.ToInt32(message);
                    Execute(output, database, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), new());
                    break;
                case _rpc:
                    var (statement, parameters) = ReadExecuteSql(message);
                    Execute(output, database, statement, parameters);
                    break;
                default:
                    Done(output, 0, 0);
                    break;
            }
        }
        catch (Exception e)
        {
            output = new BinaryWriter(new MemoryStream());
            Token(output, 0xAA, body =>
            {
                // Every failure, whether a SQLite error or an unsupported parameter, is reported
                // as error 50000 with severity 16 and the exception text. SQL Server gives each
                // error its own number and severity.
                body.Write(50000);
                body.Write((byte)1);
                body.Write((byte)16);
                body.Write((ushort)e.Message.Length);
                body.Write(Encoding.Unicode.GetBytes(e.Message));
                BVarChar(body, "stand-in");
                BVarChar(body, "");
                body.Write(1);
            });
            Done(output, _doneError, 0);
        }
        return ((MemoryStream)output.BaseStream).ToArray();
    }

    /// <summary>Reads an RPC call of sp_executesql: its statement (@stmt), and the statement's own parameters after @params.</summary>
    private static (string Statement, Dictionary<string, object?> Parameters) ReadExecuteSql(byte[] message)
    {
        var input = new BinaryReader(new MemoryStream(message));
        input.BaseStream.Position = input.ReadUInt32();
        var nameLength = input.ReadUInt16();
        input.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        input.ReadUInt16();

        var values = new List<(string Name, object? Value)>();
        while (input.BaseStream.Position < input.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(input.ReadBytes(input.ReadByte() * 2));
            input.ReadByte();
            values.Add((name, ReadValue(input)));
        }
        return ((string)values[0].Value!, values.Skip(2).ToDictionary(v => v.Name, v => v.Value));
    }

    private static object? ReadValue(BinaryReader input)
    {
        var type = input.ReadByte();
        if (type == 0x26)
        {
            input.ReadByte();
            return input.ReadByte() switch
            {
                0 => null,
                1 => input.ReadByte(),
                2 => input.ReadInt16(),
                4 => input.ReadInt32(),
                _ => input.ReadInt64()
            };
        }
        if (type != 0xE7)
        {
            // Only integer and nvarchar parameters can be read, and any other type fails the call;
            // SQL Server accepts parameters of every TDS type.
            throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }

        var maxLength = input.ReadUInt16();
        input.ReadBytes(_collation.Length);
        if (maxLength != 0xFFFF)
        {
            var length = input.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(input.ReadBytes(length));
        }
        if (input.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }
        var text = new MemoryStream();
        for (var chunk = input.ReadUInt32(); chunk > 0; chunk = input.ReadUInt32())
        {
            text.Write(input.ReadBytes((int)chunk));
        }
        return Encoding.Unicode.GetString(text.ToArray());
    }

    private static void Execute(BinaryWriter output, SqliteConnection database, string sql, Dictionary<string, object?> parameters)
    {
        using var command = database.CreateCommand();
        // Only the [dbo]. prefix and OFFSET…FETCH paging are translated. Any other T-SQL goes to
        // SQLite unchanged and fails unless SQLite happens to accept it, where SQL Server would
        // run it.
        command.CommandText = Regex.Replace(sql.Replace("[dbo].", ""), @"OFFSET (@\w+) ROWS FETCH NEXT (@\w+) ROWS ONLY", "LIMIT $2 OFFSET $1");
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        using var reader = command.ExecuteReader();
        long rows = 0;
        do
        {
            if (reader.FieldCount > 0)
            {
                rows += WriteResultSet(output, reader);
            }
        } while (reader.NextResult());
        // A batch of several statements ends with one DONE token, whose count is the larger of
        // rows returned and rows changed. SQL Server sends a DONE token per statement, each with
        // that statement's own count.
        Done(output, _doneCount, Math.Max(rows, reader.RecordsAffected));
    }

    /// <summary>COLMETADATA and ROW tokens: integers as bigint, reals as float, everything else as nvarchar(max).</summary>
    private static long WriteResultSet(BinaryWriter output, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        // Each column's type is taken from its first non-null value, so a column that is empty or
        // all null is described as nvarchar(max). SQL Server describes each column by its declared
        // type.
        var types = Enumerable.Range(0, reader.FieldCount)
            .Select(i => rows.Select(row => row[i]).FirstOrDefault(value => value is not DBNull)?.GetType())
            .ToArray();

        output.Write((byte)0x81);
        output.Write((ushort)types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            output.Write(0u);
            output.Write((ushort)0x0001);
            if (types[i] == typeof(long) || types[i] == typeof(double))
            {
                output.Write(new byte[] { (byte)(types[i] == typeof(long) ? 0x26 : 0x6D), 8 });
            }
            else
            {
                output.Write((byte)0xE7);
                output.Write((ushort)0xFFFF);
                output.Write(_collation);
            }
            BVarChar(output, reader.GetName(i));
        }

        foreach (var row in rows)
        {
            output.Write((byte)0xD1);
            for (var i = 0; i < types.Length; i++)
            {
                WriteValue(output, types[i], row[i]);
            }
        }
        return rows.Count;
    }

    private static void WriteValue(BinaryWriter output, Type? type, object value)
    {
        if (type == typeof(long) || type == typeof(double))
        {
            output.Write((byte)(value is DBNull ? 0 : 8));
            if (value is DBNull) return;
            if (type == typeof(long)) output.Write(Convert.ToInt64(value));
            else output.Write(Convert.ToDouble(value));
            return;
        }
        if (value is DBNull)
        {
            output.Write(ulong.MaxValue);
            return;
        }
        var text = Encoding.Unicode.GetBytes(Convert.ToString(value)!);
        output.Write((ulong)text.Length);
        if (text.Length > 0)
        {
            output.Write((uint)text.Length);
            output.Write(text);
        }
        output.Write(0u);
    }

    private static void Token(BinaryWriter output, byte type, Action<BinaryWriter> write)
    {
        var body = new BinaryWriter(new MemoryStream());
        write(body);
        var bytes = ((MemoryStream)body.BaseStream).ToArray();
        output.Write(type);
        output.Write((ushort)bytes.Length);
        output.Write(bytes);
    }

    private static void Done(BinaryWriter output, ushort status, long rowCount)
    {
        output.Write((byte)0xFD);
        output.Write(status);
        output.Write((ushort)0);
        output.Write(rowCount);
    }

    private static void BVarChar(BinaryWriter output, string value)
    {
        output.Write((byte)value.Length);
        output.Write(Encoding.Unicode.GetBytes(value));
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(client => client.Dispose());
    }
}
