// Stand-in for SQL Server: one client connection speaking TDS 7.4 without encryption. It answers
// PRELOGIN and LOGIN7 (any login is accepted), runs SQL batches and sp_executesql RPCs on the
// shared database, and sends the results back as COLMETADATA, ROW, DONE and ERROR tokens.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    sealed class TdsSession
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Database database;

        public TdsSession(TcpClient client, Database database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte[] body))
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginReply()); break;
                        case 0x10: Send(LoginReply()); break;
                        case 0x01: Send(RunBatch(Encoding.Unicode.GetString(body, AllHeadersLength(body), body.Length - AllHeadersLength(body)), null)); break;
                        case 0x03: Send(RunRpc(body)); break;
                        case 0x06: Send(Done(0x20, 0, 0)); break;
                        default: Send(Error("Unsupported TDS message type " + type)); break;
                    }
                }
            }
            catch (Exception e) when (!(e is IOException || e is SocketException))
            {
                Console.Error.WriteLine("Connection dropped: " + e.Message);
            }
            catch (Exception) { }
            finally { client.Close(); }
        }

        private bool ReadMessage(out byte type, out byte[] body)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                {
                    body = null;
                    return false;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(length - 8));
                if ((header[1] & 0x01) != 0)
                    break;
            }
            body = message.ToArray();
            return true;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk == payload.Length;
                var packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
        }

        private static int AllHeadersLength(byte[] body) => BitConverter.ToInt32(body, 0);

        private static byte[] PreLoginReply()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: 2, not supported).
            return new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                0x0F, 0x00, 0x08, 0x34, 0x00, 0x00, 0x02 };
        }

        private static byte[] LoginReply()
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            w.Write(Collation);
            w.Write((byte)0x00);
            byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 0x0F, 0x00, 0x08, 0x34 });
            w.Write(Done(0x00, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>An RPC call of sp_executesql: the statement, its declarations, then the parameters.</summary>
        private byte[] RunRpc(byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            r.BaseStream.Position = AllHeadersLength(body);
            // The procedure name or ID is read and discarded, so every RPC is run as
            // sp_executesql, while SQL Server would run the procedure it names.
            ushort nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF)
                r.ReadUInt16();
            else
                r.ReadBytes(nameLength * 2);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < body.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                // Parameter status flags are skipped, so output parameters are never sent back,
                // unlike SQL Server.
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            var parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value);
            return RunBatch((string)values[0].Value, parameters);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    byte[] bytes = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                    if (bytes == null)
                        return null;
                    // Non-Unicode strings are decoded as Latin-1 whatever their skipped collation
                    // bytes say, where SQL Server uses the code page of the collation.
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0x26: case 0x6D: case 0x68: case 0x6F:
                {
                    r.ReadByte();
                    int length = r.ReadByte();
                    if (length == 0)
                        return null;
                    byte[] v = r.ReadBytes(length);
                    if (type == 0x6D)
                        return length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                    if (type == 0x6F)
                        return DateTimeText(v);
                    long value = 0;
                    for (int i = length - 1; i >= 0; i--)
                        value = (value << 8) | v[i];
                    return length == 4 ? (long)(int)value : length == 2 ? (long)(short)value : value;
                }
                default:
                    // Any other parameter type throws, and Run treats that as a dropped connection
                    // and closes the socket, where SQL Server would answer the request with an
                    // error.
                    throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>DATETIME: days since 1900-01-01, then ticks of 1/300 s, as text that SQLite compares in order.</summary>
        private static string DateTimeText(byte[] v)
        {
            DateTime value = new DateTime(1900, 1, 1).AddDays(v.Length == 8 ? BitConverter.ToInt32(v, 0) : BitConverter.ToUInt16(v, 0));
            value = value.AddMilliseconds(v.Length == 8 ? Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0) : BitConverter.ToUInt16(v, 2) * 60000.0);
            return value.ToString(value.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff");
        }

        private static byte[] ReadShortBytes(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                bytes.Write(r.ReadBytes((int)chunk));
            return bytes.ToArray();
        }

        private byte[] RunBatch(string sql, Dictionary<string, object> parameters)
        {
            BatchResult result;
            try
            {
                result = database.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Statement failed: " + e.Message + "\n" + sql);
                // Every failure is reported as error 50000, state 1, severity 16 with SQLite's
                // message, not the specific error number SQL Server would send.
                return Error(e.Message);
            }
            var w = new BinaryWriter(new MemoryStream());
            if (result.ResultSets.Count == 0)
                w.Write(Done(0x10, 0xC3, result.RecordsAffected));
            for (int i = 0; i < result.ResultSets.Count; i++)
            {
                WriteResultSet(w, result.ResultSets[i]);
                w.Write(Done((ushort)(i == result.ResultSets.Count - 1 ? 0x10 : 0x11), 0xC1, result.ResultSets[i].Rows.Count));
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private enum ColumnKind { Int, BigInt, Float, Text, LongText }

        /// <summary>Each column gets one TDS type from its values: whole numbers as int, other numbers as float, the rest as nvarchar.</summary>
        private static ColumnKind KindOf(ResultSet set, int column)
        {
            // Types come from the values in this one result set, not from declared column types as
            // in SQL Server: an empty or all-null column is sent as nvarchar, and a column of
            // whole numbers becomes bigint once any value leaves the int range.
            var values = set.Rows.Select(row => row[column]).Where(v => v != null).ToList();
            if (values.Count > 0 && values.All(v => v is long))
                return values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ColumnKind.Int : ColumnKind.BigInt;
            if (values.Count > 0 && values.All(v => v is long || v is double))
                return ColumnKind.Float;
            return values.Any(v => Text(v).Length > 4000) ? ColumnKind.LongText : ColumnKind.Text;
        }

        /// <summary>
        /// Binary values go out as hex text in an nvarchar column rather than as varbinary.
        /// </summary>
        private static string Text(object value) => value is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private static void WriteResultSet(BinaryWriter w, ResultSet set)
        {
            var kinds = Enumerable.Range(0, set.Columns.Count).Select(i => KindOf(set, i)).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)set.Columns.Count);
            for (int i = 0; i < kinds.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case ColumnKind.Int: w.Write(new byte[] { 0x26, 4 }); break;
                    case ColumnKind.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                    case ColumnKind.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)(kinds[i] == ColumnKind.LongText ? 0xFFFF : 8000));
                        w.Write(Collation);
                        break;
                }
                string name = set.Columns[i];
                w.Write((byte)name.Length);
                w.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (object[] row in set.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(w, kinds[i], row[i]);
            }
        }

        private static void WriteValue(BinaryWriter w, ColumnKind kind, object value)
        {
            switch (kind)
            {
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                case ColumnKind.Float:
                    if (value == null) { w.Write((byte)0); break; }
                    if (kind == ColumnKind.Int) { w.Write((byte)4); w.Write((int)(long)value); }
                    else if (kind == ColumnKind.BigInt) { w.Write((byte)8); w.Write((long)value); }
                    else { w.Write((byte)8); w.Write(Convert.ToDouble(value)); }
                    break;
                case ColumnKind.Text:
                    if (value == null) { w.Write((ushort)0xFFFF); break; }
                    byte[] text = Encoding.Unicode.GetBytes(Text(value));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    break;
                default:
                    if (value == null) { w.Write(ulong.MaxValue); break; }
                    byte[] plp = Encoding.Unicode.GetBytes(Text(value));
                    w.Write((ulong)plp.Length);
                    if (plp.Length > 0) { w.Write((uint)plp.Length); w.Write(plp); }
                    w.Write(0u);
                    break;
            }
        }

        private static byte[] Done(ushort status, ushort command, long rows)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static byte[] Error(string message)
        {
            var w = new BinaryWriter(new MemoryStream());
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServerStandIn");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            w.Write(Done(0x02, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }
    }
}
