using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Target that will log to a UDP end point
    /// </summary>
    [Serializable]
    public class UdpTarget : BaseTarget, ICloseConnection
    {
        private UdpClient _sender;
        private IPEndPoint _currentEndPoint;

		#region Properties

        /// <summary>
        /// Current UDP end point
        /// </summary>
        [XmlIgnore]
        public IPEndPoint CurrentEndPoint
        {
            get
            {
                return _currentEndPoint;
            }
            set
            {
                _currentEndPoint = value;
                // Setting this property also copies its address and port into CurrentIpAddress and
                // Port, so those two serialized fields describe the same end point; a null value
                // throws here.
                CurrentIpAddress = _currentEndPoint.Address.ToString();
                Port = _currentEndPoint.Port;
            }
        }
        private string _currentIpAddress;
        /// <summary>
        /// Curent IP Endpoint to receive UDP packets
        /// </summary>
        public string CurrentIpAddress { get { return _currentIpAddress; } set { _currentIpAddress = value; } }

        private int _port;
        /// <summary>
        /// Port on the IP endpoint to receive UPD packets
        /// </summary>
        public int Port { get { return _port; } set { _port = value; } }
		#endregion Properties



        /// <summary>
        /// Default .ctor - Just sets the name
        /// </summary>
        public UdpTarget()
        { 
            Name = nameof(UdpTarget); 
        }

        /// <summary>
        /// Formats and sends one datagram per entry. The connection opens lazily on the first call
        /// and stays open until CloseConnection.
        /// </summary>
        public override bool LogMessage(LogEntry entry)
        {
            OpenConnection();
            string msg = FormatMessage(entry);
            // Characters outside ASCII become '?' in the datagram.
            var bytes = Encoding.ASCII.GetBytes(msg);
            _sender.Send(bytes, bytes.Length);
            return true;
        }


        /// <summary>
        /// Closes the Udp Connection if open
        /// </summary>
        public void CloseConnection()
        {
            if (_sender != null)
            {
                _sender.Close();
                _sender = null;
            }
        }

        private void OpenConnection()
        {
            if (_sender == null)
            {
                // CurrentIpAddress and Port are read only when no end point was assigned, and only
                // on the first open. Changing them later has no effect until CloseConnection runs
                // and no end point is stored. The client is made once the end point is, so a
                // missing or invalid address leaves no unconnected client behind.
                if (_currentEndPoint == null)
                {
                    _currentEndPoint = new IPEndPoint(IPAddress.Parse(CurrentIpAddress), Port);
                }
                _sender = new UdpClient();

                // Connect fixes the default destination, so Send can be called without an address.
                _sender.Connect(_currentEndPoint);
            }
        }
    }
}
