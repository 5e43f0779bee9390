using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WelroFen.Targets
{
    /// <summary>
    /// A telnet-style server for TelnetTarget: it accepts clients on the port in the background and
    /// writes each message to all of them, with no negotiation or authentication.
    /// </summary>
    internal sealed class TelnetManager
    {
        private readonly Encoding _encoding = Encoding.UTF8;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Listens on the loopback address, so only clients on this machine connect.
        /// </summary>
        public TelnetManager(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true, Name = "TelnetManager" }.Start();
        }

        public bool HasConnections
        {
            get
            {
                lock (_clients)
                {
                    return _clients.Count > 0;
                }
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                }
            }
            catch (SocketException)
            {
                // Close stopped the listener.
            }
            catch (System.ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Writes to every client; a client that is gone is closed and dropped.
        /// </summary>
        public void Send(string message)
        {
            byte[] data = _encoding.GetBytes(message);
            lock (_clients)
            {
                foreach (TcpClient client in _clients.ToArray())
                {
                    try
                    {
                        client.GetStream().Write(data, 0, data.Length);
                    }
                    catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.InvalidOperationException)
                    {
                        client.Close();
                        _clients.Remove(client);
                    }
                }
            }
        }

        public void Close()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }
    }
}
