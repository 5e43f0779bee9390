using System;
using System.Net.Sockets;
using System.Text;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes log messages as bytes to a socket. 
    /// This is a fast implementation and useful for 
    /// real-time applications.
    /// </summary>
    [Serializable]
    public class TcpIpTarget : BaseTarget, ICloseConnection
    {
        #region Fields
        readonly Encoding _encoding;
        Socket _server;

        #endregion
        /// <summary>
        /// IP address of the remote host to connect to.
        /// </summary>
        string _currentIpAddress;
        public string CurrentIpAddress { get => _currentIpAddress; set => _currentIpAddress = value; }
        /// <summary>
        /// Port the service should bind to.
        /// </summary>
        int _port;
        public int Port { get => _port; set => _port = value; }
        #region Properties
        public TcpIpTarget() : base()
        {
            Name = "TcpIpTarget";
            _encoding = Encoding.UTF8;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Retrieves all of the bytes from any reader connection, 
        /// converts it to text and returns it to the user
        /// </summary>
        public string ReceiveMessage()
        {
            // Blocks until data arrives and returns at most 1024 bytes per call. A count of 0,
            // when the peer has closed, yields an empty string.
            if (_server != null && _server.Connected)
            {
                byte[] buf = new byte[1024];
                int count = _server.Receive(buf);

                string output = _encoding.GetString(buf, 0, count);
                return output;
            }
            else
            {
                return String.Empty;
            }
        }
        /// <summary>
        /// Writes the log message to the socket.
        /// </summary>
        /// <param name="entry"></param>
        public override bool LogMessage(LogEntry entry)
        {
            // Connects on first use and again whenever the socket reports disconnected. Connected
            // reflects only the last operation, so a dropped peer first shows up as a failed Send.
            OpenConnection();
            _server.Send(_encoding.GetBytes(FormatMessage(entry)));
	   		return true;
	   	}        

        public void CloseConnection()
        {
            if (_server != null)
            {
                _server.Close();
            }
            // Closed and cleared even when already disconnected, so the next message opens a fresh socket.
            _server = null;
        }

        private void OpenConnection()
        {
            if (_server == null || !_server.Connected)
            {
                if (string.IsNullOrEmpty(CurrentIpAddress))
                    throw new Exception("CurrentIpAddress cannot be null or empty");

                // CurrentIpAddress must be a literal address, not a host name, and the socket
                // below is IPv4 only.
                System.Net.IPEndPoint ipep = 
                    new System.Net.IPEndPoint(System.Net.IPAddress.Parse(CurrentIpAddress), Port);

                // A socket that dropped or failed to connect is closed before it is replaced.
                if (_server != null) _server.Close();

                _server = new Socket(AddressFamily.InterNetwork, 
                    SocketType.Stream, ProtocolType.Tcp);

                _server.Connect(ipep);
            }

        }
        #endregion
    }
}
