// Stand-in for SQL Server, for running eNICQ here: no SQL Server can be had on this machine.
// It speaks the part of TDS 7.4 (Microsoft's MS-TDS specification) that Mono's SqlClient uses: PRELOGIN without
// encryption, LOGIN7 (any user is taken), RPC calls of stored procedures with their parameters and table-valued
// parameters, and answers with result sets, counts and errors. The procedures run over in-memory tables
// (Database.cs); it holds no data at start. It is not a SQL engine: SQL batches are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(new Database());
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 1433);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class TdsServer
    {
        private const int PacketSize = 4096;
        private TcpListener _listener;

        public TdsServer(Database database)
        {
            Database = database;
        }

        public Database Database { get; set; }
        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1 at port; 0 takes a free port.</summary>
        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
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
                        int type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null) return;
                        switch (type)
                        {
                            case 0x12: Send(stream, PreLoginResponse()); break;
                            case 0x10: Send(stream, LoginResponse(new TdsReader(message).Login7Database())); break;
                            case 0x03: Send(stream, Rpc(message)); break;
                            case 0x06: Send(stream, Done(0xFD, 0x0020, 0, 0)); break; // attention acknowledged
                            default:
                                var response = new MemoryStream();
                                WriteError(response, 40000, "The SQL Server stand-in runs stored procedures only (message type " + type + ").");
                                response.Write(Done(0xFD, 0x0002, 0, 0), 0, 13);
                                Send(stream, response.ToArray());
                                break;
                        }
                    }
                }
                catch (IOException) { } // client gone
            }
        }

        private static byte[] ReadMessage(Stream stream, out int type)
        {
            var message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, payload, payload.Length)) return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            }
            return true;
        }

        // Sends a tabular result (type 4), split into packets.
        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // SPID bytes 4 and 5 stay zero here, whereas SQL Server puts the session's process
                // id in the header of each packet it sends.
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        private static byte[] PreLoginResponse()
        {
            // options VERSION (15.0.2000), ENCRYPTION (2: not supported), INSTOPT, MARS; then the terminator and their data
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
            };
        }

        // The stand-in holds one database, eNICQ: a login to another is refused as SQL Server does (4060).
        private static byte[] LoginResponse(string database)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.Unicode);
            if (database != "" && !database.Equals("eNICQ", StringComparison.OrdinalIgnoreCase))
            {
                WriteError(ms, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                w.Write(Done(0xFD, 0x0002, 0, 0));
                return ms.ToArray();
            }
            byte[] progName = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + progName.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(progName.Length / 2));
            w.Write(progName);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            // The database is reported as eNICQ even when the login named none; SQL Server would
            // instead switch to the login's default database.
            WriteEnvChange(w, 1, "eNICQ", "master");
            WriteEnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            // collation Latin1_General_CI_AS
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            w.Write(Done(0xFD, 0, 0, 0));
            return ms.ToArray();
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(Encoding.Unicode.GetBytes(newValue));
            w.Write((byte)oldValue.Length);
            w.Write(Encoding.Unicode.GetBytes(oldValue));
        }

        private static byte[] Done(byte token, ushort status, ushort curCmd, long count)
        {
            var bytes = new byte[13];
            bytes[0] = token;
            BitConverter.GetBytes(status).CopyTo(bytes, 1);
            BitConverter.GetBytes(curCmd).CopyTo(bytes, 3);
            BitConverter.GetBytes(count).CopyTo(bytes, 5);
            return bytes;
        }

        private static void WriteError(Stream stream, int number, string message)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(number);
            w.Write((byte)1);   // state
            w.Write((byte)16);  // class: an error the client raises
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0);   // server name
            w.Write((byte)0);   // procedure name
            w.Write(0);         // line
            stream.WriteByte(0xAA);
            stream.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
            body.WriteTo(stream);
        }

        private byte[] Rpc(byte[] message)
        {
            var r = new TdsReader(message);
            r.Skip(r.Int32() - 4); // ALL_HEADERS
            string name = r.UsVarChar();
            r.Skip(2); // option flags
            // Only a leading "dbo." is removed; any other schema prefix stays part of the name
            // that is looked up, where SQL Server would look the procedure up in that schema.
            var call = new Call(name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name);
            while (!r.End)
            {
                string paramName = r.BVarChar().TrimStart('@');
                // The status flags are skipped, so a parameter marked for output is read like an
                // input one and no RETURNVALUE token is ever sent back, unlike SQL Server, which
                // returns output parameters after the call.
                r.Skip(1); // status flags
                call.Parameters[paramName] = r.Value(r.TypeInfo());
            }

            var response = new MemoryStream();
            Result result;
            try
            {
                result = Database.Execute(call);
            }
            catch (Exception e)
            {
                Console.WriteLine(call + " -> error: " + e.Message);
                // Any failure other than an unknown procedure comes back as error 50000 carrying
                // the exception's message, not the number SQL Server would raise for that failure.
                WriteError(response, e is KeyNotFoundException ? 2812 : 50000, e.Message);
                response.Write(Done(0xFE, 0x0002, 0xE0, 0), 0, 13);
                return response.ToArray();
            }
            Console.WriteLine(call + " -> " + result);
            foreach (ResultSet set in result.Sets)
            {
                WriteResultSet(response, set);
                response.Write(Done(0xFF, 0x0011, 0xC1, set.Rows.Count), 0, 13);
            }
            if (result.Count.HasValue)
            {
                response.Write(Done(0xFF, 0x0011, 0xC5, result.Count.Value), 0, 13);
            }
            // The return status is always 0 here, whereas SQL Server sends the value the procedure
            // returned.
            response.WriteByte(0x79); // RETURNSTATUS 0
            response.Write(new byte[4], 0, 4);
            response.Write(Done(0xFE, 0, 0xE0, 0), 0, 13);
            return response.ToArray();
        }

        // Every column is nullable: the client reads a non-nullable INTN as a fixed INT.
        private static void WriteResultSet(Stream stream, ResultSet set)
        {
            var w = new BinaryWriter(stream);
            w.Write((byte)0x81);
            w.Write((ushort)set.Columns.Length);
            foreach (Column column in set.Columns)
            {
                w.Write(0);              // user type
                w.Write((ushort)0x0001); // nullable
                switch (column.Type)
                {
                    case "int": w.Write(new byte[] { 0x26, 4 }); break;
                    case "tinyint": w.Write(new byte[] { 0x26, 1 }); break;
                    case "bit": w.Write(new byte[] { 0x68, 1 }); break;
                    // A datetime column is described as DATETIME2 with scale 7 (type 0x2A), where
                    // SQL Server sends DATETIMN for a datetime column, so the client sees
                    // datetime2 metadata.
                    case "datetime": w.Write(new byte[] { 0x2A, 7 }); break;
                    // Every other Type string is sent as NVARCHAR(MAX) with the
                    // Latin1_General_CI_AS collation bytes; SQL Server sends each column's own
                    // declared type.
                    default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                }
                w.Write((byte)column.Name.Length);
                w.Write(Encoding.Unicode.GetBytes(column.Name));
            }
            foreach (object[] row in set.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    switch (set.Columns[i].Type)
                    {
                        case "int": WriteFixed(w, value == null ? null : BitConverter.GetBytes((int)value)); break;
                        case "tinyint": WriteFixed(w, value == null ? null : new[] { (byte)value }); break;
                        case "bit": WriteFixed(w, value == null ? null : new[] { (byte)((bool)value ? 1 : 0) }); break;
                        case "datetime":
                            if (value == null)
                            {
                                w.Write((byte)0);
                                break;
                            }
                            var date = (DateTime)value;
                            w.Write((byte)8);
                            w.Write(BitConverter.GetBytes(date.TimeOfDay.Ticks), 0, 5);
                            w.Write(BitConverter.GetBytes((date.Date - DateTime.MinValue).Days), 0, 3);
                            break;
                        default:
                            if (value == null)
                            {
                                w.Write(ulong.MaxValue);
                                break;
                            }
                            byte[] text = Encoding.Unicode.GetBytes((string)value);
                            w.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                w.Write(text.Length);
                                w.Write(text);
                            }
                            w.Write(0);
                            break;
                    }
                }
            }
            w.Flush();
        }

        private static void WriteFixed(BinaryWriter w, byte[] bytes)
        {
            w.Write((byte)(bytes?.Length ?? 0));
            if (bytes != null) w.Write(bytes);
        }
    }

    /// <summary>Reads the parameters of an RPC request.</summary>
    internal class TdsReader
    {
        private readonly byte[] _data;
        private int _pos;

        public TdsReader(byte[] data)
        {
            _data = data;
        }

        public bool End => _pos >= _data.Length;

        // LOGIN7: the database name's offset and length stand at 68 and 70
        public string Login7Database()
        {
            _pos = BitConverter.ToUInt16(_data, 68);
            return Unicode(BitConverter.ToUInt16(_data, 70));
        }

        public void Skip(int count) => _pos += count;
        public byte Byte() => _data[_pos++];
        public ushort UInt16() { _pos += 2; return BitConverter.ToUInt16(_data, _pos - 2); }
        public int Int32() { _pos += 4; return BitConverter.ToInt32(_data, _pos - 4); }
        public byte[] Bytes(int count) { _pos += count; return _data.Skip(_pos - count).Take(count).ToArray(); }
        public string Unicode(int chars) { _pos += 2 * chars; return Encoding.Unicode.GetString(_data, _pos - 2 * chars, 2 * chars); }
        public string BVarChar() => Unicode(Byte());
        public string UsVarChar() => Unicode(UInt16());

        /// <summary>TYPE_INFO of the types the client sends: INTN, BITN, DATETIMN, NVARCHAR/NCHAR and table-valued parameters.</summary>
        public TypeInfo TypeInfo()
        {
            var info = new TypeInfo { Type = Byte() };
            switch (info.Type)
            {
                case 0x26: case 0x68: case 0x6F:
                    info.Length = Byte();
                    break;
                case 0xE7: case 0xEF:
                    info.Length = UInt16();
                    Skip(5); // collation
                    break;
                case 0xF3:
                    BVarChar(); BVarChar(); BVarChar(); // database, schema and type names
                    int count = UInt16();
                    info.Columns = new List<TypeInfo>();
                    for (int i = 0; count != 0xFFFF && i < count; i++)
                    {
                        Skip(6); // user type, flags
                        info.Columns.Add(TypeInfo());
                        BVarChar();
                    }
                    Skip(1); // end of the metadata
                    break;
                default:
                    throw new NotSupportedException("TDS type 0x" + info.Type.ToString("X2"));
            }
            return info;
        }

        public object Value(TypeInfo info)
        {
            if (info.Type == 0xF3)
            {
                var rows = new List<object[]>();
                while (Byte() == 0x01) // a row, else the end
                {
                    rows.Add(info.Columns.Select(Value).ToArray());
                }
                return rows;
            }
            if (info.Type == 0xE7 || info.Type == 0xEF)
            {
                int length = info.Length == 0xFFFF ? 0 : UInt16();
                byte[] text = info.Length == 0xFFFF ? Plp() : length == 0xFFFF ? null : Bytes(length);
                return text == null ? null : Encoding.Unicode.GetString(text);
            }
            byte[] bytes = Bytes(Byte());
            switch (bytes.Length == 0 ? 0 : info.Type)
            {
                case 0: return null;
                case 0x68: return bytes[0] != 0;
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
                default: return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
            }
        }

        private byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(_data, _pos);
            _pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int chunk = Int32(); chunk != 0; chunk = Int32())
            {
                ms.Write(_data, _pos, chunk);
                _pos += chunk;
            }
            return ms.ToArray();
        }
    }

    internal class TypeInfo
    {
        public byte Type;
        public int Length;
        public List<TypeInfo> Columns;
    }
}
