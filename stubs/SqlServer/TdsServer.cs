// A stand-in for SQL Server, not SQL Server: the TDS side of it. It answers PRELOGIN (no encryption),
// LOGIN7 (any login), SQL batches and the RPC sp_executesql, and runs their SQL as SQLite SQL.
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

namespace SqlServer
{
    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // A leading "Declare @name as type" or "set @name = value", as GenerateParam writes them.
        private static readonly Regex Variable = new Regex(
            @"^\s*(?:declare\s+@(\w+)\s+(?:as\s+)?[^\r\n]*|set\s+@(\w+)\s*=\s*('(?:[^']|'')*'|[-+]?[\d.]+|null))",
            RegexOptions.IgnoreCase);

        private readonly SqliteConnection _database = new SqliteConnection("Data Source=:memory:");
        private readonly TcpListener _listener;

        /// <summary>
        /// Listen on 127.0.0.1 at the port (0: a free one) and serve every connection on a thread of its own.
        /// </summary>
        public TdsServer(int port)
        {
            _database.Open();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                        {
                            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each at its offset.
                            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
                            w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            // After login only the collation ENVCHANGE is sent, where SQL Server
                            // also reports the database, the language and the packet size.
                            WriteToken(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                            WriteToken(w, 0xAD, t =>
                            {
                                t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                WriteBVarChar(t, "SQL Server stand-in");
                                t.Write(new byte[] { 16, 0, 0, 0 });
                            });
                            WriteDone(w, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Run(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>());
                        }
                        else if (type == 0x03)
                        {
                            Call(w, message);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] reply)
        {
            // Replies are always cut into 4096-byte packets, whatever packet size the client asked
            // for at login, unlike SQL Server, which uses the negotiated size.
            const int size = 4096 - 8;
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(size, reply.Length - offset);
                byte last = (byte)(offset + length == reply.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// sp_executesql: @stmt, @params (the declarations, not needed here), then the values.
        /// </summary>
        private void Call(BinaryWriter w, byte[] message)
        {
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            string sql = null;
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                // Every RPC is read as sp_executesql: the procedure name or id is skipped unread,
                // where SQL Server would run the procedure it names.
                r.BaseStream.Position = r.ReadInt32();
                ushort nameLength = r.ReadUInt16();
                r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
                r.ReadUInt16();
                for (int index = 0; r.BaseStream.Position < message.Length; index++)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();
                    object value = ReadValue(r);
                    if (index == 0)
                    {
                        sql = (string)value;
                    }
                    else if (index > 1)
                    {
                        parameters.Add(new SqliteParameter(name, value));
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                WriteError(w, 0, ex.Message);
                return;
            }
            Run(w, sql, parameters);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                bool plp = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(5);
                if (!plp)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                MemoryStream text = new MemoryStream();
                for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                {
                    text.Write(r.ReadBytes(chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            if (type != 0x26 && type != 0x68 && type != 0x6D)
            {
                throw new NotSupportedException("The SQL Server stand-in takes parameters of type int, bit, float and nvarchar only, not TDS type 0x" + type.ToString("X2") + ".");
            }
            r.ReadByte();
            byte[] bytes = r.ReadBytes(r.ReadByte());
            if (bytes.Length == 0)
            {
                return DBNull.Value;
            }
            if (type == 0x68)
            {
                return bytes[0] != 0;
            }
            if (type == 0x6D)
            {
                return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
            }
            return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes) : bytes.Length == 4 ? BitConverter.ToInt32(bytes) : BitConverter.ToInt64(bytes);
        }

        /// <summary>
        /// Run a batch on the database: its leading variables become parameters of the rest, and
        /// each result set goes back as COLMETADATA, ROWs and DONE.
        /// </summary>
        private void Run(BinaryWriter w, string sql, List<SqliteParameter> parameters)
        {
            lock (_database)
            {
                try
                {
                    // Only declare and set statements at the very start of the batch are handled,
                    // each set taking just a quoted string, a number or null, and they become
                    // SQLite parameters; SQL Server runs such T-SQL anywhere in a batch.
                    for (Match m = Variable.Match(sql); m.Success; m = Variable.Match(sql))
                    {
                        if (m.Groups[1].Success)
                        {
                            parameters.Add(new SqliteParameter("@" + m.Groups[1].Value, DBNull.Value));
                        }
                        else
                        {
                            SqliteParameter parameter = parameters.Find(p => p.ParameterName.Equals("@" + m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidOperationException("Must declare the scalar variable \"@" + m.Groups[2].Value + "\".");
                            parameter.Value = Literal(m.Groups[3].Value);
                        }
                        sql = sql.Substring(m.Length);
                    }
                    using (SqliteCommand command = _database.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResult(w, reader);
                                }
                            }
                            while (reader.NextResult());
                        }
                    }
                    // This final DONE carries no row count, so inserts and updates report no
                    // affected rows, whereas SQL Server counts them.
                    WriteDone(w, 0, 0);
                }
                catch (Exception ex)
                {
                    WriteError(w, (ex as SqliteException)?.SqliteErrorCode ?? 0, ex.Message);
                }
            }
        }

        private static object Literal(string text)
        {
            if (text.StartsWith("'"))
            {
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            }
            if (text.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return DBNull.Value;
            }
            return text.Contains('.') ? double.Parse(text, CultureInfo.InvariantCulture) : (object)long.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A column whose values are all whole numbers goes back as bigint, all numbers as float,
        /// anything else as nvarchar(max); a null as null.
        /// </summary>
        private static void WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            byte[] types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                // Types come from the values and not from the declared columns, so a result with
                // no rows has every column sent as bigint.
                types[i] = rows.All(row => row[i] is DBNull || row[i] is long) ? (byte)0x26
                    : rows.All(row => row[i] is DBNull || row[i] is long || row[i] is double) ? (byte)0x6D : (byte)0xE7;
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (row[i] is DBNull)
                    {
                        w.Write(types[i] == 0xE7 ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF } : new byte[] { 0 });
                    }
                    else if (types[i] == 0xE7)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        w.Write(types[i] == 0x26 ? BitConverter.GetBytes((long)row[i]) : BitConverter.GetBytes(Convert.ToDouble(row[i])));
                    }
                }
            }
            WriteDone(w, 0x11, rows.Count);
        }

        private static void WriteError(BinaryWriter w, int number, string message)
        {
            WriteToken(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)message.Length);
                t.Write(message.ToCharArray());
                WriteBVarChar(t, "SQL Server stand-in");
                WriteBVarChar(t, "");
                t.Write(1);
            });
            WriteDone(w, 0x02, 0);
        }

        private static void WriteDone(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(text.ToCharArray());
        }
    }
}
