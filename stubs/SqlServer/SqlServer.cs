// Stand-in for SQL Server, which can't be had here: speaks as much of SQL Server's wire protocol
// (TDS 7.4) as Mono's SqlClient uses for the program's calls, and hands every statement on to
// SQLite through Mono.Data.Sqlite. It is no SQL engine: the statements must be SQLite's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>Usage: SqlServer.exe port sqlite-file</summary>
        public static void Main(string[] args)
        {
            new TdsServer(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 at the port; each client connection gets its own SQLite connection to
    /// the file. Logins are accepted without checking.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const string ServerName = "SqlServerStandIn";
        private static long lastDescriptor;
        private readonly TcpListener listener;
        private readonly string databaseFile;

        public TdsServer(int port, string databaseFile)
        {
            this.databaseFile = databaseFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client, databaseFile).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private class Session
        {
            private readonly TcpClient client;
            private readonly Stream stream;
            private readonly SqliteConnection sqlite;
            private SqliteTransaction transaction;
            private byte[] descriptor;
            private BinaryWriter writer;

            public Session(TcpClient client, string databaseFile)
            {
                this.client = client;
                stream = client.GetStream();
                sqlite = new SqliteConnection("Data Source=" + databaseFile);
            }

            public void Run()
            {
                using (client)
                using (sqlite)
                {
                    try
                    {
                        sqlite.Open();
                        byte type;
                        byte[] message;
                        while ((message = ReadMessage(out type)) != null)
                        {
                            MemoryStream reply = new MemoryStream();
                            writer = new BinaryWriter(reply);
                            BinaryReader reader = new BinaryReader(new MemoryStream(message));
                            if (type == 0x12)
                                // PRELOGIN: VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17): not supported
                                writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                            else if (type == 0x10)
                                Login();
                            else
                            {
                                // ALL_HEADERS, skipped
                                reader.ReadBytes(reader.ReadInt32() - 4);
                                if (type == 0x01)
                                    Batch(Encoding.Unicode.GetString(reader.ReadBytes(message.Length)));
                                else if (type == 0x03)
                                    Rpc(reader);
                                else if (type == 0x0E)
                                    TransactionRequest(reader.ReadUInt16());
                                else
                                    throw new NotSupportedException("TDS packet type " + type);
                            }
                            Send(reply.ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        // IOException: the client went away
                        if (!(e is IOException))
                            Console.Error.WriteLine(e);
                    }
                }
            }

            private byte[] ReadMessage(out byte type)
            {
                MemoryStream message = new MemoryStream();
                byte[] header;
                do
                {
                    header = ReadExactly(8);
                    byte[] payload = header == null ? null : ReadExactly((header[2] << 8 | header[3]) - 8);
                    if (payload == null)
                    {
                        type = 0;
                        return null;
                    }
                    message.Write(payload, 0, payload.Length);
                }
                while ((header[1] & 0x01) == 0);

                type = header[0];
                return message.ToArray();
            }

            private byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                for (int read = 0, n; read < count; read += n)
                    if ((n = stream.Read(buffer, read, count - read)) == 0)
                        return null;
                return buffer;
            }

            /// <summary>Sends a reply in packets of at most 4096 bytes, the client's first packet size.</summary>
            private void Send(byte[] data)
            {
                int offset = 0;
                byte packetId = 1;
                do
                {
                    // The packet size requested at login is never read. Replies always use
                    // 4096-byte packets, where SQL Server uses the size the login negotiated.
                    int length = Math.Min(4096 - 8, data.Length - offset);
                    byte status = (byte)(offset + length == data.Length ? 1 : 0);
                    stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                    stream.Write(data, offset, length);
                    offset += length;
                }
                while (offset < data.Length);
            }

            /// <summary>
            /// The LOGIN7 message is not read at all, so no user, password or database is checked
            /// or chosen. Only the collation ENVCHANGE is sent, without the database, language and
            /// packet-size ones that SQL Server sends.
            /// </summary>
            private void Login()
            {
                // ENVCHANGE 7: the collation, which the client needs for nvarchar parameters
                writer.Write((byte)0xE3);
                writer.Write((ushort)8);
                writer.Write(new byte[] { 7, 5 });
                writer.Write(Collation);
                writer.Write((byte)0);
                // LOGINACK: interface 1, TDS 7.4, program name and version
                writer.Write((byte)0xAD);
                writer.Write((ushort)(10 + ServerName.Length * 2));
                writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteBVarChar(ServerName);
                writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                WriteDone(0xFD, 0, 0);
            }

            private void Batch(string sql)
            {
                try
                {
                    long count = Execute(sql, new SqliteParameter[0]);
                    WriteDone(0xFD, (ushort)(count >= 0 ? 0x10 : 0), count);
                }
                catch (Exception e)
                {
                    WriteError(e.Message);
                    WriteDone(0xFD, 0x02, 0);
                }
            }

            /// <summary>
            /// sp_executesql calls (procedure id 10), several in one message separated by 0xFF:
            /// the statement, the parameter declarations, then the parameters by name.
            /// </summary>
            private void Rpc(BinaryReader reader)
            {
                Stream input = reader.BaseStream;
                while (input.Position < input.Length)
                {
                    ushort nameLength = reader.ReadUInt16();
                    ushort procedure = reader.ReadUInt16();
                    // Only sp_executesql by id is served; SQL Server also runs procedures by name
                    // and by other ids.
                    if (nameLength != 0xFFFF || procedure != 10)
                        throw new NotSupportedException("RPC other than sp_executesql");
                    reader.ReadUInt16();

                    List<SqliteParameter> parameters = new List<SqliteParameter>();
                    int next;
                    while ((next = input.ReadByte()) >= 0 && next != 0xFF && next != 0xFE)
                    {
                        string name = Encoding.Unicode.GetString(reader.ReadBytes(next * 2));
                        reader.ReadByte();
                        parameters.Add(new SqliteParameter(name, ReadValue(reader)));
                    }

                    ushort more = (ushort)(input.Position < input.Length ? 1 : 0);
                    try
                    {
                        // Parameter 0 is the statement and parameter 1 the declarations, which are
                        // dropped. The others reach SQLite with their @names and the types
                        // ReadValue gave them, not the declared ones.
                        long count = Execute((string)parameters[0].Value, parameters.Skip(2));
                        WriteDone(0xFF, (ushort)(count >= 0 ? 0x10 : 0), count);
                        writer.Write((byte)0x79);
                        writer.Write(0);
                        WriteDone(0xFE, more, 0);
                    }
                    catch (Exception e)
                    {
                        WriteError(e.Message);
                        WriteDone(0xFE, (ushort)(0x02 | more), 0);
                    }
                }
            }

            private static object ReadValue(BinaryReader reader)
            {
                byte type = reader.ReadByte();
                // Only these five parameter types are read; any other throws, where SQL Server
                // accepts every TDS type.
                if (type == 0x26 || type == 0x68 || type == 0x6D)
                {
                    // INTN, BITN, FLTN: maximum length, then length and value
                    reader.ReadByte();
                    byte[] data = reader.ReadBytes(reader.ReadByte());
                    if (data.Length == 0)
                        return DBNull.Value;
                    if (type == 0x6D)
                        return data.Length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                    return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                }

                int length;
                if (type == 0xE7)
                {
                    // NVARCHAR: maximum length, collation, length (0xFFFF: null) and UCS-2 text
                    reader.ReadBytes(7);
                    length = reader.ReadUInt16();
                    length = length == 0xFFFF ? -1 : length;
                }
                else if (type == 0x63)
                {
                    // NTEXT: maximum length, collation, length (-1: null) and UCS-2 text
                    reader.ReadBytes(9);
                    length = reader.ReadInt32();
                }
                else
                    throw new NotSupportedException("TDS parameter type " + type);

                return length < 0 ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }

            /// <summary>Runs the statements, writes their result sets and returns the rows they changed.</summary>
            private long Execute(string sql, IEnumerable<SqliteParameter> parameters)
            {
                using (SqliteCommand command = new SqliteCommand(sql, sqlite, transaction))
                {
                    foreach (SqliteParameter parameter in parameters)
                        command.Parameters.Add(parameter);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                            if (reader.FieldCount > 0)
                                WriteResult(reader);
                        while (reader.NextResult());
                        return reader.RecordsAffected;
                    }
                }
            }

            /// <summary>
            /// COLMETADATA and ROWs: integer columns as INTN(8), real ones as FLTN(8), the others
            /// as NVARCHAR(4000); then DONEINPROC with the row count.
            /// </summary>
            private void WriteResult(SqliteDataReader reader)
            {
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }

                writer.Write((byte)0x81);
                writer.Write((ushort)reader.FieldCount);
                byte[] types = new byte[reader.FieldCount];
                for (int i = 0; i < types.Length; i++)
                {
                    // Column types come from the returned values, not from a schema as in SQL
                    // Server. If every non-null value maps to one type, that type is used; mixed
                    // or all-null columns are NVARCHAR, so 1 and 2.5 in one column are both sent
                    // as text.
                    List<byte> found = rows.Where(row => !(row[i] is DBNull)).Select(row => TypeOf(row[i])).Distinct().ToList();
                    types[i] = found.Count == 1 ? found[0] : (byte)0xE7;
                    writer.Write(0);
                    writer.Write((ushort)1);
                    writer.Write(types[i]);
                    if (types[i] == 0xE7)
                    {
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                    }
                    else
                        writer.Write((byte)8);
                    WriteBVarChar(reader.GetName(i));
                }

                foreach (object[] row in rows)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                    {
                        if (types[i] == 0xE7)
                        {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                            writer.Write((ushort)(row[i] is DBNull ? 0xFFFF : text.Length));
                            writer.Write(text);
                        }
                        else if (row[i] is DBNull)
                            writer.Write((byte)0);
                        else
                        {
                            writer.Write((byte)8);
                            if (types[i] == 0x26)
                                writer.Write(Convert.ToInt64(row[i]));
                            else
                                writer.Write(Convert.ToDouble(row[i]));
                        }
                    }
                }

                WriteDone(0xFF, 0x11, rows.Count);
            }

            private static byte TypeOf(object value)
            {
                if (value is long || value is int || value is short || value is byte || value is bool)
                    return 0x26;
                return (byte)(value is double || value is float || value is decimal ? 0x6D : 0xE7);
            }

            /// <summary>Begin (5), commit (7) and rollback (8) on this connection's SQLite.</summary>
            private void TransactionRequest(ushort request)
            {
                // Only begin, commit and rollback are handled. Other transaction manager requests,
                // such as save points, throw here and come back as an error.
                try
                {
                    if (request == 5)
                    {
                        transaction = sqlite.BeginTransaction();
                        descriptor = BitConverter.GetBytes(Interlocked.Increment(ref lastDescriptor));
                    }
                    else if (request == 7)
                        transaction.Commit();
                    else if (request == 8)
                        transaction.Rollback();
                    else
                        throw new NotSupportedException("transaction manager request " + request);
                }
                catch (Exception e)
                {
                    WriteError(e.Message);
                    WriteDone(0xFD, 0x02, 0);
                    return;
                }

                // ENVCHANGE 8 with the new descriptor, or 9 (commit) or 10 (rollback) with the old
                writer.Write((byte)0xE3);
                writer.Write((ushort)11);
                if (request == 5)
                    writer.Write(new byte[] { 8, 8 }.Concat(descriptor).Concat(new byte[] { 0 }).ToArray());
                else
                {
                    writer.Write(new byte[] { (byte)(request + 2), 0, 8 }.Concat(descriptor).ToArray());
                    transaction = null;
                }
                WriteDone(0xFD, 0, 0);
            }

            private void WriteError(string message)
            {
                writer.Write((byte)0xAA);
                writer.Write((ushort)(14 + message.Length * 2 + ServerName.Length * 2));
                writer.Write(50000);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)message.Length);
                writer.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(ServerName);
                writer.Write((byte)0);
                writer.Write(1);
            }

            private void WriteDone(byte token, ushort status, long count)
            {
                writer.Write(token);
                writer.Write(status);
                writer.Write((ushort)0);
                writer.Write(Math.Max(count, 0));
            }

            private void WriteBVarChar(string text)
            {
                writer.Write((byte)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
        }
    }
}
