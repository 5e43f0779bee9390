using System;
using System.Net.Sockets;
using WelroFen.Common;

namespace WelroFen.Targets
{
    /// <summary>
    /// Specialized UDP Target for Log4View. Log4View is a GUI viewer for Log4J files, but it can receive log events
    /// as UDP events. The format also is a slightly different log4j format, as the Log4View elements are case-sensitive.
    /// Port is configured to 878 and you'll need to configure Log4View to listen for UDP events on 878.
    /// (http://www.log4view.com/)
    /// </summary>
    [Serializable]
    public class Log4ViewUdpTarget : UdpTarget
    {
        public Log4ViewUdpTarget()
        {
            Name = nameof(Log4ViewUdpTarget);
            CurrentIpAddress = "127.0.0.1";
            // The element names use the log4net prefix and keep the case the viewer expects. The
            // timestamp uses the ISO 8601 placeholder rather than milliseconds.
            MessageFormat = MessageFormatList.XmlLog4NetLayout;
            // The listening side must be set to the same port, 878.
            Port = 878;
        }
        /// <summary>
        /// Ensure any major XML reserved characters are escaped
        /// </summary>
        /// <param name="field">Value to escape</param>
        /// <returns>A clean string with XML characters escaped</returns>
        protected override string ProcessField(string field)
        {
            // Every substituted field is escaped, so message text cannot break the XML event
            // element.
            return Util.ReplaceXMLCharacters(field);
        }
    }
}
