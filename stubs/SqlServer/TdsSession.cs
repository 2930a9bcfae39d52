// Part of the SQL Server stand-in: just enough TDS 7.4 (MS-TDS) for System.Data.SqlClient.
// PRELOGIN is answered with encryption not supported, LOGIN7 with LOGINACK or a login-failed
// ERROR, an SQL batch with its result sets (COLMETADATA, ROW, DONE) or an ERROR token.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// One client connection.
    /// </summary>
    public class TdsSession
    {
        private const byte PacketSqlBatch = 0x01;
        private const byte PacketRpc = 0x03;
        private const byte PacketReply = 0x04;
        private const byte PacketAttention = 0x06;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketPrelogin = 0x12;
        private const int MaxPacketSize = 4096;

        private const ushort DoneMore = 0x0001;
        private const ushort DoneError = 0x0002;
        private const ushort DoneCount = 0x0010;
        private const ushort DoneAttention = 0x0020;

        /// <summary>
        /// Column kinds, from the column's declared type.
        /// </summary>
        private enum ColumnKind { Int, Guid, Bit, NVarChar }

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqliteConnection _db;
        private readonly string _user;
        private readonly string _password;
        private byte _packetId;

        public TdsSession(TcpClient client, SqliteConnection db, string user, string password)
        {
            _client = client;
            _stream = client.GetStream();
            _db = db;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Serves the client's messages until it closes the connection or fails to log in.
        /// </summary>
        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                bool loggedIn = false;
                while (ReadMessage(out type, out message))
                {
                    if (type == PacketPrelogin)
                        Send(Prelogin());
                    else if (type == PacketLogin7)
                    {
                        loggedIn = Login(message);
                        if (!loggedIn)
                            break;
                    }
                    else if (!loggedIn)
                        break;
                    else if (type == PacketSqlBatch)
                        Send(Batch(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0))));
                    else if (type == PacketAttention)
                        Send(Done(DoneAttention, 0, 0));
                    else
                    {
                        var reply = new MemoryStream();
                        // Requests that are neither batches nor attention get this error. This
                        // includes RPC requests, which SqlClient uses for commands with
                        // parameters, whereas SQL Server runs them.
                        Error(reply, 50000, "the SQL Server stand-in serves SQL batches only");
                        Done(reply, DoneError, 0, 0);
                        Send(reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Reads one message, the payloads of its packets up to the one marked end of message.
        /// </summary>
        private bool ReadMessage(out byte type, out byte[] message)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadFully(header, 8))
                    return false;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(data, data.Length))
                    return false;
                payload.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            message = payload.ToArray();
            return true;
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = _stream.Read(buffer, done, count - done);
                if (read == 0)
                    return false;
                done += read;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply, cut into packets of at most MaxPacketSize bytes.
        /// </summary>
        private void Send(byte[] reply)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(MaxPacketSize - 8, reply.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(offset + size == reply.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = ++_packetId;
                Array.Copy(reply, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// PRELOGIN reply: version, encryption not supported, instance ok, no thread id, no MARS.
        /// </summary>
        private static byte[] Prelogin()
        {
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            var reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int token = 0; token < options.Length; token++)
            {
                reply.WriteByte((byte)token);
                reply.WriteByte((byte)(offset >> 8));
                reply.WriteByte((byte)offset);
                reply.WriteByte(0);
                reply.WriteByte((byte)options[token].Length);
                offset += options[token].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options)
                reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// Checks LOGIN7's user and password and answers LOGINACK, or a login-failed ERROR.
        /// </summary>
        private bool Login(byte[] login)
        {
            string user = LoginField(login, 40, false);
            string password = LoginField(login, 44, true);
            var reply = new MemoryStream();
            if (user != _user || password != _password)
            {
                // Only the user and password are checked; the database named in LOGIN7 is ignored,
                // whereas SQL Server opens that database and refuses the login when it cannot.
                Error(reply, 18456, "Login failed for user '" + user + "'.", 14);
                Done(reply, DoneError, 0, 0);
                Send(reply.ToArray());
                Console.WriteLine("SQL: login failed for " + user);
                return false;
            }
            var ack = new MemoryStream();
            ack.WriteByte(0x01);                                // SQL_TSQL
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4); // TDS 7.4
            BVarChar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            reply.WriteByte(0xAD);
            UShort(reply, (int)ack.Length);
            ack.WriteTo(reply);
            Done(reply, 0, 0, 0);
            Send(reply.ToArray());
            return true;
        }

        /// <summary>
        /// A text field of LOGIN7 by the place of its offset and length; the password is decoded
        /// as the protocol encodes it (XOR 0xA5, then nibbles swapped).
        /// </summary>
        private static string LoginField(byte[] login, int place, bool isPassword)
        {
            int offset = BitConverter.ToUInt16(login, place);
            int length = BitConverter.ToUInt16(login, place + 2) * 2;
            byte[] text = new byte[length];
            Array.Copy(login, offset, text, 0, length);
            if (isPassword)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// Runs a batch on SQLite: each result set as COLMETADATA, ROWs and DONE.
        /// </summary>
        private byte[] Batch(string sql)
        {
            var reply = new MemoryStream();
            try
            {
                lock (_db)
                {
                    using (SqliteCommand command = _db.CreateCommand())
                    {
                        command.CommandText = sql;
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            var results = new MemoryStream();
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    if (results.Length > 0)
                                        PatchLastDoneMore(results);
                                    ResultSet(results, reader);
                                }
                            }
                            while (reader.NextResult());
                            if (results.Length == 0)
                                Done(results, DoneCount, 0, Math.Max(reader.RecordsAffected, 0));
                            results.WriteTo(reply);
                        }
                    }
                }
            }
            catch (SqliteException ex)
            {
                reply.SetLength(0);
                Error(reply, 50000, ex.Message);
                // Result sets built before the failing statement are dropped, so the client sees
                // only the error, whereas SQL Server streams the earlier statements' rows before
                // the error.
                Done(reply, DoneError, 0, 0);
            }
            return reply.ToArray();
        }

        private static void ResultSet(MemoryStream reply, SqliteDataReader reader)
        {
            var kinds = new ColumnKind[reader.FieldCount];
            reply.WriteByte(0x81);
            UShort(reply, kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = KindOf(reader.GetDataTypeName(i));
                // Every column is marked nullable, whereas SQL Server marks each column as it is
                // defined.
                reply.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 }, 0, 6); // user type, nullable
                switch (kinds[i])
                {
                    case ColumnKind.Int: reply.Write(new byte[] { 0x26, 4 }, 0, 2); break;
                    case ColumnKind.Guid: reply.Write(new byte[] { 0x24, 16 }, 0, 2); break;
                    case ColumnKind.Bit: reply.Write(new byte[] { 0x68, 1 }, 0, 2); break;
                    default: reply.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }, 0, 8); break;
                }
                BVarChar(reply, reader.GetName(i));
            }

            long rows = 0;
            while (reader.Read())
            {
                rows++;
                reply.WriteByte(0xD1);
                for (int i = 0; i < kinds.Length; i++)
                    Value(reply, kinds[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
            }
            Done(reply, DoneCount, 0xC1, rows);
        }

        private static ColumnKind KindOf(string declaredType)
        {
            string type = declaredType.ToLowerInvariant();
            // Any other declared type is sent as nvarchar, so a datetime or decimal column reads
            // back in SqlClient as a string, whereas SQL Server sends each column's own type.
            if (type == "int" || type == "integer")
                return ColumnKind.Int;
            if (type == "uniqueidentifier")
                return ColumnKind.Guid;
            if (type == "bit")
                return ColumnKind.Bit;
            return ColumnKind.NVarChar;
        }

        private static void Value(MemoryStream reply, ColumnKind kind, object value)
        {
            if (value == null)
            {
                if (kind == ColumnKind.NVarChar)
                    UShort(reply, 0xFFFF);
                else
                    reply.WriteByte(0);
                return;
            }
            byte[] bytes;
            switch (kind)
            {
                case ColumnKind.Int: bytes = BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case ColumnKind.Guid: bytes = Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)).ToByteArray(); break;
                case ColumnKind.Bit: bytes = new[] { (byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0) }; break;
                default:
                    bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    UShort(reply, bytes.Length);
                    reply.Write(bytes, 0, bytes.Length);
                    return;
            }
            reply.WriteByte((byte)bytes.Length);
            reply.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Marks the DONE token that ends the stream as followed by more results.
        /// </summary>
        private static void PatchLastDoneMore(MemoryStream reply)
        {
            byte[] buffer = reply.GetBuffer();
            int status = (int)reply.Length - 12;
            buffer[status] |= (byte)DoneMore;
        }

        private static void Error(MemoryStream reply, int number, string message, byte severity = 16)
        {
            var error = new MemoryStream();
            error.Write(BitConverter.GetBytes(number), 0, 4);
            error.WriteByte(1);                                 // state
            error.WriteByte(severity);
            UShort(error, message.Length);
            byte[] text = Encoding.Unicode.GetBytes(message);
            error.Write(text, 0, text.Length);
            BVarChar(error, "SQL Server stand-in");
            BVarChar(error, string.Empty);
            // The line number is always 1, whereas SQL Server reports the line of the batch that
            // failed.
            error.Write(BitConverter.GetBytes(1), 0, 4);        // line number
            reply.WriteByte(0xAA);
            UShort(reply, (int)error.Length);
            error.WriteTo(reply);
        }

        private static byte[] Done(ushort status, ushort command, long rows)
        {
            var reply = new MemoryStream();
            Done(reply, status, command, rows);
            return reply.ToArray();
        }

        private static void Done(MemoryStream reply, ushort status, ushort command, long rows)
        {
            reply.WriteByte(0xFD);
            UShort(reply, status);
            UShort(reply, command);
            reply.Write(BitConverter.GetBytes(rows), 0, 8);
        }

        private static void UShort(MemoryStream stream, int value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }

        private static void BVarChar(MemoryStream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
