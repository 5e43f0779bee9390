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
            MessageFormat = MessageFormatList.XmlLog4jLayout;
        }

        public XmlLog4jTarget(string path)
            : base(path)
        {
            Name = nameof(XmlLog4jTarget);
            MessageFormat = MessageFormatList.XmlLog4jLayout;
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
