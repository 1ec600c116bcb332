// Stand-in for SQL Server, not Microsoft's server: one client connection, speaking just enough TDS 7.4
// (prelogin, login, SQL batch, results, errors) for System.Data.SqlClient, each batch run on the shared SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class TdsConnection
    {
        private const int PacketSize = 4096;
        private const byte BigInt = 0x26, Float = 0x6D, VarBinaryMax = 0xA5, NVarCharMax = 0xE7;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 52 };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqliteConnection database;
        private byte packetId;

        public TdsConnection(TcpClient client, SqliteConnection database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Serve()
        {
            using (client)
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(out type);
                        // Packet types other than prelogin, login and SQL batch, such as RPC
                        // requests, get no reply here, whereas SQL Server answers them.
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION 16.0, ENCRYPTION not supported
                            Send(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted without checking user or password, unlike SQL
                            // Server.
                            Send(LoginAck());
                        }
                        else if (type == 0x01)
                        {
                            int headersLength = BitConverter.ToInt32(message, 0);
                            // The batch is run by SQLite as written, so T-SQL that SQLite does not
                            // parse fails here although SQL Server would run it.
                            Send(RunBatch(Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength)));
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private void Send(byte[] message)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
        }

        private static byte[] LoginAck()
        {
            var tokens = new MemoryStream();
            var writer = new BinaryWriter(tokens);
            string program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(writer, program);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(writer, 0, 0);
            return tokens.ToArray();
        }

        private byte[] RunBatch(string sql)
        {
            var tokens = new MemoryStream();
            var writer = new BinaryWriter(tokens);
            var rows = new List<object[]>();
            string[] names;
            try
            {
                lock (database)
                {
                    using (SqliteCommand command = database.CreateCommand())
                    {
                        command.CommandText = sql;
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            while (reader.Read())
                            {
                                var row = new object[names.Length];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SqliteException e)
            {
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + "localhost".Length * 2 + 1 + 4));
                // Every SQLite failure is sent as error 50000, state 1, class 16, with SQLite's
                // message, not the number SQL Server would give.
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)e.Message.Length);
                writer.Write(Encoding.Unicode.GetBytes(e.Message));
                WriteBVarChar(writer, "localhost");
                WriteBVarChar(writer, "");
                writer.Write(1);
                WriteDone(writer, 0x02, 0);
                return tokens.ToArray();
            }

            if (names.Length > 0)
            {
                var types = new byte[names.Length];
                writer.Write((byte)0x81);
                writer.Write((ushort)names.Length);
                for (int c = 0; c < names.Length; c++)
                {
                    var values = rows.Select(row => row[c]).Where(value => value != DBNull.Value).ToList();
                    // Column types follow the returned values, where SQL Server sends each
                    // column's declared type: any blob gives VARBINARY(MAX), only integers BIGINT,
                    // integers and reals FLOAT, anything else NVARCHAR(MAX); a column that is
                    // empty or all NULL counts as all integers and is sent as BIGINT.
                    types[c] = values.Any(value => value is byte[]) ? VarBinaryMax
                        : values.All(value => value is long) ? BigInt
                        : values.All(value => value is long || value is double) ? Float
                        : NVarCharMax;
                    writer.Write(0u);
                    writer.Write((ushort)0x0001);
                    writer.Write(types[c]);
                    if (types[c] == BigInt || types[c] == Float)
                    {
                        writer.Write((byte)8);
                    }
                    else
                    {
                        writer.Write((ushort)0xFFFF);
                    }
                    if (types[c] == NVarCharMax)
                    {
                        writer.Write(Collation);
                    }
                    WriteBVarChar(writer, names[c]);
                }

                foreach (object[] row in rows)
                {
                    writer.Write((byte)0xD1);
                    for (int c = 0; c < names.Length; c++)
                    {
                        WriteValue(writer, types[c], row[c]);
                    }
                }
            }
            WriteDone(writer, 0x10, rows.Count);
            return tokens.ToArray();
        }

        private static void WriteValue(BinaryWriter writer, byte type, object value)
        {
            if (type == BigInt || type == Float)
            {
                writer.Write((byte)(value == DBNull.Value ? 0 : 8));
                if (value != DBNull.Value && type == BigInt)
                {
                    writer.Write((long)value);
                }
                else if (value != DBNull.Value)
                {
                    writer.Write(Convert.ToDouble(value));
                }
                return;
            }

            // (max) types travel as PLP: total length, one chunk, a zero-length terminator; NULL is all ones
            if (value == DBNull.Value)
            {
                writer.Write(ulong.MaxValue);
                return;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            byte[] data = type == NVarCharMax ? Encoding.Unicode.GetBytes(text) : value as byte[] ?? Encoding.UTF8.GetBytes(text);
            writer.Write((ulong)data.Length);
            if (data.Length > 0)
            {
                writer.Write(data.Length);
                writer.Write(data);
            }
            writer.Write(0);
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }
    }
}
