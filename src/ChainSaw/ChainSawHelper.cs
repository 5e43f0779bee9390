using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelroFen.ChainSaw
{
    /// <summary>
    /// Sends log4j event strings to a Chainsaw receiver: a UDP datagram or a TCP stream to the
    /// "host:port" address, or an HTTP POST to the address as a URL.
    /// </summary>
    internal sealed class ChainSawHelper
    {
        private readonly Encoding _encoding = Encoding.UTF8;
        private readonly string _address;
        private readonly NetworkType _networkType;
        private UdpClient _udpClient;
        private TcpClient _tcpClient;

        private ChainSawHelper(string address, NetworkType networkType)
        {
            if (string.IsNullOrEmpty(address)) throw new ArgumentNullException("address", "Address cannot be null or empty");

            _address = address;
            _networkType = networkType;
        }

        /// <summary>
        /// Gives a helper that is connected to the receiver, for UDP and TCP.
        /// </summary>
        public static ChainSawHelper PrepareInstance(string address, NetworkType networkType)
        {
            var helper = new ChainSawHelper(address, networkType);
            if (networkType == NetworkType.HTTP) return helper;

            // The port follows the last colon, so "host:4445" gives host and 4445.
            int colon = address.LastIndexOf(':');
            if (colon < 1) throw new ArgumentException("Address must be host:port", "address");
            string host = address.Substring(0, colon);
            int port = int.Parse(address.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture);

            if (networkType == NetworkType.UDP)
                helper._udpClient = new UdpClient(host, port);
            else
                helper._tcpClient = new TcpClient(host, port);
            return helper;
        }

        public void Send(string message)
        {
            byte[] data = _encoding.GetBytes(message);
            switch (_networkType)
            {
                case NetworkType.UDP:
                    _udpClient.Send(data, data.Length);
                    break;
                case NetworkType.TCP:
                    _tcpClient.GetStream().Write(data, 0, data.Length);
                    break;
                default:
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                        client.UploadData(_address, "POST", data);
                    }
                    break;
            }
        }

        public void Close()
        {
            if (_udpClient != null) _udpClient.Close();
            if (_tcpClient != null) _tcpClient.Close();
        }
    }
}
