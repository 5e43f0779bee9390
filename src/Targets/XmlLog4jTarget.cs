using System;
using WelroFen.Common;

namespace WelroFen.Targets
{
    /// <summary>
    /// This Target will log to a file in the XML Log4j format.  See also the Log4ViewUDPTarget for sending
    /// log events via UDP Log4j Xml packets
    /// </summary>
    [Serializable]
    public sealed class XmlLog4jTarget : BaseFileTarget
    {
        public XmlLog4jTarget()
        {
            Name = nameof(XmlLog4jTarget);
            // The timestamp is milliseconds since 1970, which the log4j XML format uses. Both
            // constructors must keep this template the same.
            MessageFormat =
                "<log4j:event logger=\"%LoggerName%\" timestamp=\"%MillisecondsSince1970%\" level=\"%LogLevel%\" thread=\"%ProcessName%\"><log4j:message>%Message%</log4j:message><log4j:properties><log4j:data name=\"log4jmachinename\" value=\"%MachineName%\" /><log4j:data name=\"log4net:HostName\" value=\"%CurrentAppDomain%\" /><log4j:data name=\"log4net:UserName\" value=\"%UserName%\" /><log4j:data name=\"log4japp\" value=\"%AssemblyName%\" /></log4j:properties><log4j:locationInfo class=\"%Namespace%.%ClassName%\" method=\"%MethodName%\" file=\"%FileName%\" line=\"%LineNumber%\" /></log4j:event>%NewLine%";
        }

        public XmlLog4jTarget(string path)
            : base(path)
        {
            Name = nameof(XmlLog4jTarget);
            MessageFormat =
                "<log4j:event logger=\"%LoggerName%\" timestamp=\"%MillisecondsSince1970%\" level=\"%LogLevel%\" thread=\"%ProcessName%\"><log4j:message>%Message%</log4j:message><log4j:properties><log4j:data name=\"log4jmachinename\" value=\"%MachineName%\" /><log4j:data name=\"log4net:HostName\" value=\"%CurrentAppDomain%\" /><log4j:data name=\"log4net:UserName\" value=\"%UserName%\" /><log4j:data name=\"log4japp\" value=\"%AssemblyName%\" /></log4j:properties><log4j:locationInfo class=\"%Namespace%.%ClassName%\" method=\"%MethodName%\" file=\"%FileName%\" line=\"%LineNumber%\" /></log4j:event>%NewLine%";
        }

        protected override string Extension { get { return ".xml"; } }
        /// <summary>
        /// Each line is the formatted entry alone. Fields are XML-escaped through ProcessField.
        /// </summary>
        protected override void ProcessLine()
        {
            CurrentLine = FormatMessage(CurrentEntry);
        }

        protected override string ProcessField(string field)
        {
            return Util.ReplaceXMLCharacters(field);
        }
    }
}
