using System;
using System.Security.Permissions;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// This target uses a simple Telnet TCP/IP protocol (no authentication)
    /// for sending messages to a Telnet client.
    /// </summary>
    [Serializable]
    public class TelnetTarget : BaseTarget, ICloseConnection
    {
        #region Fields
        TelnetManager _telnetManager;
        /// <summary>
        /// Determines which port the telnet service should bind to.
        /// </summary>
        int _port;
        public int Port { get => _port; set => _port = value; }
        #endregion
        #region Properties
        public TelnetTarget() : base()
        {
            Name = "TelnetTarget";
        }

        #endregion
        /// <summary>
        /// Writes the message to any connected telnet client instances
        /// obtained by TelnetManager
        /// </summary>
        /// <param name="entry"></param>
        public override bool LogMessage(LogEntry entry)
        {
            // Waits up to 30 seconds (30 × 1000 ms) per message for a client to connect, blocking
            // the caller. With no client the message is dropped and false is returned.
            int count = 0;
            if (_telnetManager == null)
            {
                // Created on the first message with the Port at that time. A later Port change
                // takes effect only after CloseConnection.
                _telnetManager = new TelnetManager(Port);
            }

            while (!_telnetManager.HasConnections && count<30)
            {                
                System.Threading.Thread.Sleep(1000);
                count++;
            }
            
            if (_telnetManager != null && _telnetManager.HasConnections)
            {
                _telnetManager.Send(FormatMessage(entry));
                return true;
            }
            return false;
        }

        public void CloseConnection()
        {
            if (_telnetManager != null)
            {
                _telnetManager.Close();
                _telnetManager = null;
            }
        }

        /// <summary>
        /// Output sent to telnet clients cannot be cleared, so nothing is done here.
        /// </summary>
		public override void ClearLog()
		{
        }
    }
}
