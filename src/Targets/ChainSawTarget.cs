using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Web;
using WelroFen.ChainSaw;
namespace WelroFen.Targets
{
    /// <summary>
    /// A log4j/Chainsaw Logger
    /// </summary>
    [Serializable]
    public sealed class ChainSawTarget : BaseTarget, ICloseConnection
    {
        /// <summary>
        /// This classes private member. Accessible as a public member
        /// through the ChainSawHelper property.
        /// </summary>
        private ChainSawHelper _chainsaw;

        /// <summary>
        /// The remote host IP or name to send the message to.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// The network type to use for the connection
        /// </summary>
        public NetworkType NetworkType { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ChainSawTarget()
        {
            Name = "ChainSawTarget";
            MessageFormat = "<log4j:event logger=%Logger% level=%Level% timestamp=%Timestamp% thread=%thread%><log4j:message> %Message% </log4j:message><log4j:properties><log4j:data name=\"log4japp\" value=%AppName% /><log4j:data name=\"log4jmachinename\" value=%MachineName% /></log4j:properties></log4j:event>";
        }

        /// <summary>
        /// Sends a message to ChainSaw, based on UDP/TCP
        /// </summary>
        /// <param name="entry">The LogEntry to send to the logging target.</param>
        /// <returns>
        /// true if the flush succeeds, otherwise false.
        /// </returns>
        public override bool LogMessage(LogEntry entry)
        {
            // Locking keeps the lazy helper creation and the send together for concurrent callers.
            lock (this)
            {
                if (_chainsaw == null)
                    _chainsaw = ChainSawHelper.PrepareInstance(Address, NetworkType);
                _chainsaw.Send(FormatMessageForChainsaw(entry));
            }
            return true;
        }

        /// <summary>
        /// Closes the logging target connection.
        /// </summary>
        public void CloseConnection()
        {
            // Takes the lock of LogMessage, so a send never meets a helper being cleared.
            lock (this)
            {
                if (_chainsaw != null)
                {
                    _chainsaw.Close();
                    // Clearing the helper lets the next message create a fresh one.
                    _chainsaw = null;
                }
            }
        }

        private string FormatMessageForChainsaw(LogEntry entry)
        {
            StringBuilder chainsawEntries = new StringBuilder(MessageFormat.Length * 2);
            chainsawEntries.Append(MessageFormat);

            chainsawEntries.Replace("%Logger%", "\"" + Name + "\"");
            chainsawEntries.Replace("%Level%", "\"" + entry.Level + "\"");
                // Milliseconds since 1970-01-01 UTC. Example: 1970-01-01 00:00:01 UTC gives
                // "1000".
                chainsawEntries.Replace("%Timestamp%",
                                       "\"" + Convert.ToString((long)((entry.LogDate.ToUniversalTime() -
                                                                     new DateTime(1970, 1, 1)).TotalMilliseconds), CultureInfo.InvariantCulture) +
                                       "\"");
                chainsawEntries.Replace("%thread%",
                                        "\"" + entry.ProcessName + "\"");

            // Message and additional data are XML-escaped, so they cannot break the event.
            chainsawEntries.Replace("%Message%",
                                    Common.Util.ReplaceXMLCharacters(entry.Message + System.Environment.NewLine + entry.AdditionalData));

            chainsawEntries.Replace("%AppName%",
                                    "\"" + entry.CurrentAppDomain + "\"");
            chainsawEntries.Replace("%MachineName%",
                                    "\"" + entry.MachineName + "\"");

            return chainsawEntries.ToString();
        }
    }
}
