// Stand-in for Microsoft SQL Server, which cannot be had on these machines. It speaks just the TDS
// 7.4 that Mono's managed SqlClient sends for WelroFen's SqlServerTarget and AzureTarget, without
// TLS (the connection string says Encrypt=false): PRELOGIN, LOGIN7, SQL batches, RPC calls of a
// procedure by name and sp_executesql. What it is sent runs against the in-memory Database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class SqlServer : IDisposable
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private const int PacketSize = 4096;

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Database Database { get; } = new Database();

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Listens on 127.0.0.1 and the port (0 takes a free one), serving each client on its own
        /// thread.
        /// </summary>
        public SqlServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(client => client.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
                // Dispose stopped the listener between two accepts.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        byte[] reply;
                        switch (type)
                        {
                            case PreLogin: reply = PreLoginReply(); break;
                            // Any login is accepted without looking at the user name, password or
                            // database it carries; SQL Server authenticates the login.
                            case Login7: reply = LoginReply(); break;
                            case SqlBatch: reply = Run(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new Dictionary<string, object>(), false); break;
                            case Rpc: reply = RunRpc(new Reader(message, AllHeadersLength(message))); break;
                            case Attention: reply = Done(0x0020, 0, 0, 0xFD); break;
                            default: reply = Done(0, 0, 0, 0xFD); break;
                        }
                        WriteMessage(stream, reply);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null when the
        /// client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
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

        private static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // The SPID bytes of the header stay 0, where SQL Server puts the session id.
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>
        /// SQL batches and RPC requests start with ALL_HEADERS, whose first four bytes give its
        /// length.
        /// </summary>
        private static int AllHeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>
        /// Version 15.0.2000, encryption not supported, no instance, no MARS.
        /// </summary>
        private static byte[] PreLoginReply()
        {
            var options = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var reply = new Writer();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)i).UInt16BigEndian(offset).UInt16BigEndian(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options) reply.Bytes(option);
            return reply.ToArray();
        }

        private static byte[] LoginReply()
        {
            var reply = new Writer();
            // The database is always reported as master, whatever the login asked for; SQL Server
            // switches to the requested database.
            EnvChange(reply, 1, "master", "master");
            // Collation SQL_Latin1_General_CP1_CI_AS: LCID 1033, sort id 52 (code page 1252).
            var collation = new Writer().Byte(7).Byte(5).Bytes(Collation).Byte(0).ToArray();
            reply.Byte(0xE3).UInt16(collation.Length).Bytes(collation);
            EnvChange(reply, 2, "us_english", "us_english");
            EnvChange(reply, 4, PacketSize.ToString(), PacketSize.ToString());
            var loginAck = new Writer().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarChar("Microsoft SQL Server").Bytes(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
            reply.Byte(0xAD).UInt16(loginAck.Length).Bytes(loginAck);
            reply.Bytes(Done(0, 0, 0, 0xFD));
            return reply.ToArray();
        }

        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static void EnvChange(Writer reply, byte type, string newValue, string oldValue)
        {
            byte[] change = new Writer().Byte(type).BVarChar(newValue).BVarChar(oldValue).ToArray();
            reply.Byte(0xE3).UInt16(change.Length).Bytes(change);
        }

        internal static byte[] Done(int status, int command, long rows, byte token)
        {
            return new Writer().Byte(token).UInt16(status).UInt16(command).Int64(rows).ToArray();
        }

        /// <summary>
        /// Runs a procedure by name, or sp_executesql with its statement, declarations and values.
        /// </summary>
        private byte[] RunRpc(Reader request)
        {
            int nameLength = request.UInt16();
            // Only sp_executesql is known by procedure id. Any other id becomes "?" and then fails
            // as an unknown procedure, while SQL Server also serves its other well-known ids, such
            // as sp_prepexec.
            string procedure = nameLength == 0xFFFF ? (request.UInt16() == 10 ? "sp_executesql" : "?") : request.Unicode(nameLength);
            request.UInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (!request.AtEnd)
            {
                string name = request.Unicode(request.Byte());
                // A parameter whose status asks for its default value (a null Value in SqlClient)
                // is not supplied.
                bool useDefault = (request.Byte() & 0x02) != 0;
                object value = request.Value();
                if (!useDefault) values.Add(new KeyValuePair<string, object>(name, value));
            }

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bool executeSql = procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            // The declarations string, the second value, is skipped, so the parameter types it
            // states are not applied as SQL Server applies them.
            for (int i = executeSql ? 2 : 0; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
            byte[] result = executeSql ? Run((string)values[0].Value, parameters, true) : Database.Call(procedure, parameters);
            // The return status is always 0, whatever the procedure did; SQL Server sends the
            // procedure's own status.
            return new Writer().Bytes(result).Byte(0x79).Int32(0).Bytes(Done(0, 0, 0, 0xFE)).ToArray();
        }

        private byte[] Run(string sql, Dictionary<string, object> parameters, bool inProcedure)
        {
            return Database.Run(sql, parameters, inProcedure ? (byte)0xFF : (byte)0xFD);
        }
    }
}
