// A stand-in for SQL Server, for the tests and the example only: it speaks the part of TDS that
// System.Data.SqlClient uses on 127.0.0.1 and runs each statement on one in-memory SQLite
// database, after a few T-SQL-to-SQLite rewrites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Imitates a SQL Server instance on the loopback address. A background thread accepts clients
    /// and serves each on its own thread, reading TDS messages and answering prelogin, login, SQL
    /// batches and RPCs. Batches and procedure calls run on one shared in-memory SQLite connection
    /// after Translate's rewrites. CREATE PROCEDURE batches are stored in _procedures and run only
    /// when called. The constructor loads the .sql files before the listener starts.
    /// </summary>
    public class Server : IDisposable
    {
        private const string Name = "SqlServerStandIn";
        private const string IsoDate = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        // How .NET writes a DateTime as a string, in the invariant and the en-US culture.
        private static readonly string[] NetDateFormats = { "MM/dd/yyyy HH:mm:ss", "M/d/yyyy h:mm:ss tt" };

        private readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, Procedure> _procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener _listener;

        private sealed class Procedure
        {
            public List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
            public string Body;
        }

        /// <summary>
        /// Loads the .sql files, split at GO lines, and listens on the port (0: any free port).
        /// </summary>
        public Server(int port, params string[] sqlFiles)
        {
            _db.Open();
            foreach (string file in sqlFiles)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim() != "")
                        Run(batch, new List<KeyValuePair<string, object>>(), new BinaryWriter(new MemoryStream()));
                }
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
            _db.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Answers the client's messages until it closes the connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte type;
                        BinaryReader request = new BinaryReader(new MemoryStream(ReadMessage(stream, out type)));
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter output = new BinaryWriter(reply);

                        if (type == 0x12)
                        {
                            // PRELOGIN: encryption not supported.
                            output.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted without checking user or password, unlike SQL
                            // Server, which authenticates the login before acknowledging it.
                            WriteLoginAck(output);
                        }
                        else if (type == 0x01 || type == 0x03)
                        {
                            try
                            {
                                // The ALL_HEADERS block is skipped, so a transaction descriptor
                                // sent by the client is ignored here, unlike SQL Server.
                                request.ReadBytes(request.ReadInt32() - 4);
                                // All clients share one SQLite connection under this lock, so
                                // their requests run one at a time, unlike SQL Server.
                                lock (_db)
                                {
                                    if (type == 0x01)
                                        Run(Encoding.Unicode.GetString(request.ReadBytes((int)request.BaseStream.Length)), new List<KeyValuePair<string, object>>(), output);
                                    else
                                        RunRpc(request, output);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteError(output, ex.Message);
                            }
                        }
                        else
                        {
                            // Any other message, such as a transaction manager request to begin or
                            // commit a transaction, gets only a bare DONE token here, whereas SQL
                            // Server acts on it.
                            WriteDone(output, 0, 0, 0);
                        }

                        WritePackets(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads one client message, which may span packets, and returns its payload.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);

            type = header[0];
            return message.ToArray();
        }

        private static void WritePackets(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4088, payload.Length - offset);
                bool last = offset + size == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            }
            while (offset < payload.Length);
        }

        private static void WriteLoginAck(BinaryWriter output)
        {
            // ENVCHANGE: the SQL collation that the client copies into NVARCHAR parameters.
            output.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            output.Write((byte)0xAD);
            output.Write((ushort)(1 + 4 + 1 + Name.Length * 2 + 4));
            output.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(output, Name);
            output.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            WriteDone(output, 0, 0, 0);
        }

        /// <summary>
        /// An RPC to sp_executesql, or to a procedure that a CREATE PROCEDURE batch stored.
        /// </summary>
        private void RunRpc(BinaryReader request, BinaryWriter output)
        {
            int nameLength = request.ReadUInt16();
            string procedureName = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(nameLength * 2));
            if (procedureName == null && request.ReadUInt16() != 10)
                throw new NotSupportedException("only sp_executesql is served by ID");
            request.ReadUInt16();

            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (request.BaseStream.Position < request.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
                request.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(request)));
            }

            if (procedureName == null)
            {
                Run((string)values[0].Value, values.Skip(2).ToList(), output);
                return;
            }

            Procedure procedure;
            if (!_procedures.TryGetValue(Translate(procedureName).Trim('[', ']'), out procedure))
                throw new KeyNotFoundException("Could not find stored procedure '" + procedureName + "'.");

            // A parameter that the client left out takes its default.
            Dictionary<string, object> given = values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
            object value;
            Run(procedure.Body, procedure.Parameters.Select(p => new KeyValuePair<string, object>(p.Key, given.TryGetValue(p.Key, out value) ? value : p.Value)).ToList(), output);
        }

        /// <summary>
        /// Reads one RPC parameter's TYPE_INFO and value; NULL comes back as null.
        /// </summary>
        private static object ReadValue(BinaryReader request)
        {
            byte type = request.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    request.ReadByte();
                    switch (request.ReadByte())
                    {
                        case 0: return null;
                        case 1: return request.ReadByte();
                        case 2: return request.ReadInt16();
                        case 4: return request.ReadInt32();
                        default: return request.ReadInt64();
                    }
                case 0x6F: // DATETIMN
                    request.ReadByte();
                    if (request.ReadByte() == 0)
                        return null;
                    return BaseDate.AddDays(request.ReadInt32()).AddTicks(request.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
                case 0xE7: // NVARCHAR
                case 0xA5: // VARBINARY
                    int maxLength = request.ReadUInt16();
                    if (type == 0xE7)
                        request.ReadBytes(5);
                    byte[] data = maxLength == 0xFFFF ? ReadPlp(request) : ReadShortData(request);
                    return data == null || type == 0xA5 ? data : Encoding.Unicode.GetString(data);
                case 0x63: // NTEXT
                    request.ReadBytes(4 + 5);
                    int length = request.ReadInt32();
                    return length < 0 ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
                default:
                    throw new NotSupportedException("The stand-in takes no parameter of TDS type " + type.ToString("X2") + ".");
            }
        }

        private static byte[] ReadShortData(BinaryReader request)
        {
            int length = request.ReadUInt16();
            return length == 0xFFFF ? null : request.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader request)
        {
            if (request.ReadUInt64() == ulong.MaxValue)
                return null;

            MemoryStream data = new MemoryStream();
            for (int chunk = request.ReadInt32(); chunk != 0; chunk = request.ReadInt32())
                data.Write(request.ReadBytes(chunk));
            return data.ToArray();
        }

        /// <summary>
        /// Stores a CREATE PROCEDURE batch, or runs the batch on SQLite and writes its result sets.
        /// </summary>
        private void Run(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter output)
        {
            Match create = Regex.Match(sql, @"^(?:\s|--[^\n]*)*CREATE\s+PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (create.Success)
            {
                // The body is only stored and is not checked until the procedure is called,
                // whereas SQL Server checks the procedure's syntax at CREATE time.
                Procedure procedure = new Procedure { Body = create.Groups[3].Value };
                foreach (Match parameter in Regex.Matches(create.Groups[2].Value, @"(@\w+)\s+[\w()]+(?:\s*=\s*('[^']*'|[^,\s]+))?"))
                {
                    string defaultValue = parameter.Groups[2].Value;
                    procedure.Parameters.Add(new KeyValuePair<string, object>(parameter.Groups[1].Value,
                        defaultValue == "" || defaultValue.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : defaultValue.Trim('\'')));
                }
                _procedures[Translate(create.Groups[1].Value).Trim('[', ']')] = procedure;
                WriteDone(output, 0, 0, 0);
                return;
            }

            using (SqliteCommand command = _db.CreateCommand())
            {
                command.CommandText = Translate(sql);
                foreach (KeyValuePair<string, object> parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, ToSqlite(parameter.Value));

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    WriteResults(reader, output);
                    WriteDone(output, 0x10, 0, Math.Max(0, reader.RecordsAffected));
                }
            }
        }

        /// <summary>
        /// The rewrites that this project's T-SQL needs on SQLite: no "[db].dbo." or "dbo."
        /// prefixes, "||" for a "+" that joins a string, no "(MAX)" in type names.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"(\[[^\]]*\]\.)?\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\+(?=\s*')", "||");
            return Regex.Replace(sql, @"\(MAX\)", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// DATETIME values, and strings that .NET wrote as a date, become ISO text.
        /// </summary>
        private static object ToSqlite(object value)
        {
            DateTime date;
            if (value is string && DateTime.TryParseExact((string)value, NetDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                value = date;

            if (value is DateTime)
                return ((DateTime)value).ToString(IsoDate, CultureInfo.InvariantCulture);

            return value ?? DBNull.Value;
        }

        /// <summary>
        /// Writes each result set with its column types taken from the declared column types,
        /// read on the first row (else from the values).
        /// </summary>
        private static void WriteResults(SqliteDataReader reader, BinaryWriter output)
        {
            do
            {
                if (reader.FieldCount == 0)
                    continue;

                bool hasRow = reader.Read();
                char[] types = new char[reader.FieldCount];

                output.Write((byte)0x81);
                output.Write((ushort)reader.FieldCount);
                for (int i = 0; i < types.Length; i++)
                {
                    string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                    types[i] = declared.Contains("DATE") ? 'D' : declared.Contains("INT") ? 'I' : declared.Contains("BINARY") || declared == "BLOB" ? 'B' : 'S';

                    output.Write(0);
                    output.Write((ushort)0x0009);
                    if (types[i] == 'I')
                        output.Write(new byte[] { 0x26, 0x04 });
                    else if (types[i] == 'D')
                        output.Write(new byte[] { 0x6F, 0x08 });
                    else if (types[i] == 'B')
                        output.Write(new byte[] { 0xA5, 0x40, 0x1F });
                    else
                        output.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    WriteBVarChar(output, reader.GetName(i));
                }

                long rows = 0;
                for (; hasRow; hasRow = reader.Read(), rows++)
                {
                    output.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                        WriteValue(output, types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                }

                WriteDone(output, 0x11, 0xC1, rows);
            }
            while (reader.NextResult());
        }

        private static void WriteValue(BinaryWriter output, char type, object value)
        {
            if (type == 'I' || type == 'D')
            {
                output.Write((byte)(value == null ? 0 : type == 'I' ? 4 : 8));
                if (value != null && type == 'I')
                    output.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                if (value != null && type == 'D')
                {
                    DateTime date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    output.Write((date.Date - BaseDate).Days);
                    output.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
                return;
            }

            byte[] data = type == 'B' || value == null ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            output.Write((ushort)(data == null ? 0xFFFF : data.Length));
            if (data != null)
                output.Write(data);
        }

        private static void WriteError(BinaryWriter output, string message)
        {
            output.Write((byte)0xAA);
            output.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + Name.Length * 2 + 1 + 4));
            // Every error is reported as number 50000, state 1, severity 16, carrying the SQLite
            // message, unlike SQL Server, which sends each error's own number.
            output.Write(50000);
            output.Write((byte)1);
            output.Write((byte)16);
            output.Write((ushort)message.Length);
            output.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(output, Name);
            WriteBVarChar(output, "");
            output.Write(0);
            WriteDone(output, 0x02, 0, 0);
        }

        private static void WriteBVarChar(BinaryWriter output, string text)
        {
            output.Write((byte)text.Length);
            output.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter output, int status, int command, long rows)
        {
            output.Write((byte)0xFD);
            output.Write((ushort)status);
            output.Write((ushort)command);
            output.Write(rows);
        }
    }
}
