using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelroFen.Targets
{
	/// <summary>
	/// Sends each formatted entry as one UTF-8 UDP datagram to the host and port in Url.
	/// </summary>
	[Serializable]
	public class NLogViewerTarget : BaseTarget, ICloseConnection
	{
		private Socket _socket;
		private Encoding _encoding;
		private EndPoint _endpoint;



		/// <summary>
		/// Initializes a new instance of type NLogViewerTarget
		/// </summary>
		public NLogViewerTarget()
		{
			Name = "NLogViewerTarget";
		}

		/// <summary>
		/// Gets and sets the url that the NLogViewer is listening on
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// Gets the end point from a supplied url and addressfamily
		/// </summary>
		/// <param name="uri">The url at which to connect to</param>
		/// <param name="addressFamily">The address family to use</param>
		/// <returns>An endpoint</returns>
		private EndPoint GetEndpoint(Uri uri, AddressFamily addressFamily)
		{
			if (uri == null || string.IsNullOrEmpty(uri.Host)) throw new ArgumentNullException("uri",
			                                                                                   "URL Host cannot be null or blank");
			IPEndPoint endpoint = null;
			if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
			{
				endpoint = new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port);
			}
			else
			{
				// With several matching addresses the last one in the list wins; with none, null
				// is returned.
				var addressList = Dns.GetHostEntry(uri.Host).AddressList;
				foreach (var address in addressList)
				{
					if (address.AddressFamily == addressFamily || addressFamily == AddressFamily.Unspecified)
					{
						endpoint = new IPEndPoint(address, uri.Port);
					}
				}
			}
			return endpoint;
		}

		#region Overrides of BaseTarget

		/// <summary>
		/// Logs a message to the specified target
		/// </summary>
		/// <param name="entry">The entry to log</param>
		/// <returns>True if successful, false if not</returns>
		public override bool LogMessage(LogEntry entry)
		{
			lock (this)
			{
				// The lock serialises opening and sending on the shared socket, and CloseConnection
				// takes it too.
				OpenConnection();
				_socket.SendTo(_encoding.GetBytes(FormatMessage(entry)), _endpoint);
			}
			return true;
		}

		#endregion

		#region ICloseConnection members

		/// <summary>
		/// Closes the Socket  object
		/// </summary>
		public void CloseConnection()
		{
			lock (this)
			{
				if (_socket != null)
				{
					_socket.Close();
					_socket = null;
				}
			}
		}

		#endregion
		#region private methods
		private void OpenConnection()
		{
			if (_endpoint == null)
			{
				_endpoint = GetEndpoint(new Uri(Url), AddressFamily.Unspecified);
			}
			if (_socket == null)
			{
				// The socket and endpoint are built lazily on first use and kept; changing Url
				// afterwards has no effect until the endpoint is cleared. The socket takes the
				// endpoint's address family.
				_socket = new Socket(_endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			}
			_encoding = Encoding.UTF8;
		}

		#endregion
	}
}
