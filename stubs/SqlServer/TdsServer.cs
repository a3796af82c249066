/*
 * Stand-in for SQL Server, which can't be had here. A plain TDS listener on 127.0.0.1 that
 * System.Data.SqlClient connects to with Encrypt=false: PRELOGIN is answered with encryption not
 * supported, LOGIN7 is accepted, and each SQL batch or sp_executesql call is handed to SQLite
 * (Microsoft.Data.Sqlite), whose rows come back as COLMETADATA, ROW and DONE tokens and whose errors
 * come back as ERROR tokens. Only what DataManager's calls need.
 * Start: SqlServer [port] [sqlite file], port 1433 and data.db when none are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private const byte INTN = 0x26, FLTN = 0x6D, NVARCHAR = 0xE7, BIGVARBINARY = 0xA5;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, CI_AS
        private readonly TcpListener m_listener;
        private readonly string m_connectionString;

        public TdsServer(int port, string databaseFile)
        {
            m_connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public static void Main(string[] args)
        {
            using (var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "data.db"))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection(m_connectionString))
            {
                db.Open();
                Stream stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var answer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if (type == 0x12) PreLogin(answer);
                        else if (type == 0x10) Login(answer);
                        else if (type == 0x01) Execute(db, Encoding.Unicode.GetString(message).Substring(SkipHeaders(message) / 2), new List<SqliteParameter>(), answer);
                        else if (type == 0x03) Rpc(db, message, answer);
                        else Done(answer, 0x20, 0); // attention: acknowledged
                        SendMessage(stream, ((MemoryStream)answer.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // Packets: type, status (0x01 = last of the message), length (big-endian, header included),
        // SPID, packet ID and window; the payloads of one message are joined.
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header)) { type = 0; return null; }
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, payload)) { type = 0; return null; }
                message.Write(payload, 0, payload.Length);
                type = header[0];
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        private static void SendMessage(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += size)
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        // Options VERSION and ENCRYPTION (2 = not supported), each as token, offset and length.
        private static void PreLogin(BinaryWriter w)
        {
            // Encryption is always declared not supported, so a client that requires encryption
            // fails at this step, whereas SQL Server can negotiate TLS.
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
        }

        /// <summary>
        /// Every LOGIN7 is answered with success and its user name, password and database are never
        /// read, whereas SQL Server checks them and fails a bad login with error 18456.
        /// </summary>
        private static void Login(BinaryWriter w)
        {
            w.Write((byte)0xE3); // ENVCHANGE: SQL collation
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            const string name = "SQLite";
            w.Write((byte)0xAD); // LOGINACK: T-SQL, TDS 7.4, program name and version
            w.Write((ushort)(1 + 4 + 1 + 2 * name.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, name);
            w.Write(new byte[] { 15, 0, 0, 0 });
            Done(w, 0, 0);
        }

        // ALL_HEADERS start batches and RPC calls: their total length comes first.
        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private void Rpc(SqliteConnection db, byte[] message, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = SkipHeaders(message);
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            // Only sp_executesql is served, by name or by procedure number 10; any other procedure
            // gets error 2812, even one that SQL Server would run.
            if (procedure != "#10" && procedure != "sp_executesql")
            {
                Error(w, 2812, "Could not find stored procedure '" + procedure + "'.");
                return;
            }
            r.ReadUInt16(); // option flags
            var values = new List<SqliteParameter>();
            try
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                    r.ReadByte(); // status flags
                    values.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
                }
            }
            catch (NotSupportedException ex)
            {
                Error(w, 50000, ex.Message);
                return;
            }
            // sp_executesql: the statement, the parameters' declarations, then the parameters.
            Execute(db, (string)values[0].Value, values.Skip(2).ToList(), w);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == INTN)
            {
                r.ReadByte();
                byte length = r.ReadByte();
                return length == 0 ? null : (object)(length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : r.ReadByte());
            }
            // Only integer and nvarchar parameters are read; any other type ends the call with
            // error 50000, where SQL Server accepts every TDS parameter type.
            if (type != NVARCHAR) throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(5); // collation
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            // nvarchar(max): total length, then chunks until one of length 0.
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new StringBuilder();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                text.Append(Encoding.Unicode.GetString(r.ReadBytes((int)chunk)));
            return text.ToString();
        }

        private static void Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            try
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    // The text runs as SQLite SQL, so T-SQL that SQLite lacks comes back as an
                    // ERROR token instead of running as it would on SQL Server.
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    int affected;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResult(reader, w);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                    Done(w, (ushort)(affected < 0 ? 0 : DONE_COUNT), Math.Max(affected, 0));
                }
            }
            catch (SqliteException ex)
            {
                Error(w, 50000, ex.Message);
            }
        }

        // A column's type is taken from its first value that isn't null: integers as bigint, reals
        // as float, blobs as varbinary(max), everything else as nvarchar(max).
        private static void WriteResult(SqliteDataReader reader, BinaryWriter w)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new byte[reader.FieldCount];
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                object first = rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value);
                // SQL Server sends each column's declared type. Here the type is guessed from the
                // data, so a column holding only nulls, or a result with no rows, is reported as
                // nvarchar(max).
                types[i] = first is long ? INTN : first is double ? FLTN : first is byte[] ? BIGVARBINARY : NVARCHAR;
                w.Write(0u); // user type
                w.Write((ushort)0x0001); // nullable
                w.Write(types[i]);
                if (types[i] == INTN || types[i] == FLTN) w.Write((byte)8);
                else w.Write((ushort)0xFFFF);
                if (types[i] == NVARCHAR) w.Write(Collation);
                BVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    if (types[i] == INTN || types[i] == FLTN)
                    {
                        w.Write((byte)(value == DBNull.Value ? 0 : 8));
                        if (value != DBNull.Value && types[i] == INTN) w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                        if (value != DBNull.Value && types[i] == FLTN) w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                    else if (value == DBNull.Value)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ulong)data.Length);
                        if (data.Length > 0)
                        {
                            w.Write((uint)data.Length);
                            w.Write(data);
                        }
                        w.Write(0u);
                    }
                }
            }
            Done(w, DONE_MORE | DONE_COUNT, rows.Count, 0xC1);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            const string server = "SQLite";
            // Every error has state 1 and class 16, and those from Execute and Rpc carry number
            // 50000 whatever SQLite's code was, unlike SQL Server's own error numbers.
            w.Write((byte)0xAA); // ERROR: number, state, class 16, message, server, procedure, line
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, server);
            BVarChar(w, "");
            w.Write(1);
            Done(w, DONE_ERROR, 0);
        }

        private static void Done(BinaryWriter w, ushort status, long count, ushort command = 0)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
