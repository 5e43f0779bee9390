/*
 * Writes log entries to a file as XML: Setup fills Header, Footer and MessageFormat with a
 * LogEntries root and a one-line LogEntry template whose attributes hold placeholders. ProcessLine
 * formats the current entry through that template, and ProcessField cleans a field value before it
 * is used.
 */
using System;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Log to any regular, external, formatted file
    /// and replaces all keyword parameters with
    /// the appropriate content. This Target is very
    /// flexible in outputting Xml-formatted items.
    /// </summary>
    [Serializable]
    public sealed class XmlTarget : BaseFileTarget
    {
        public XmlTarget() : base()
        {
            Name = "XmlTarget";
            Setup();
        }
        public XmlTarget(string path) : base(path)
        {
            Name = "XmlTarget";
            Setup();
        }

        /// <summary>
        /// Both constructors set Name and then call Setup, so either one gives the same header,
        /// footer and template.
        /// </summary>
        private void Setup()
        {
            Header = "<LogEntries>" + Environment.NewLine;
            Footer = "</LogEntries>";
            MessageFormat = "\t<LogEntry logTime=\"%LogTime%\" message=\"%Message%\" additional=\"%Additional%\" totalMiliseconds=\"%TotalMilliseconds%\" logLevel=\"%LogLevel%\" machineName=\"%MachineName%\" userName=\"%UserName%\" processName=\"%ProcessName%\" callingMethod=\"%CallingMethod%\" lineNumber=\"%LineNumber%\"></LogEntry>" +
                                  "%NewLine%";
        }

        protected override string Extension
        {
            get
            {
                return ".xml";
            }
        }

        protected override void ProcessLine()
        {
            CurrentLine = FormatMessage(CurrentEntry);
        }
        protected override string ProcessField(string field)
        {
            // A null field becomes empty, so Replace below cannot throw and the attribute is
            // simply empty.
            field = field ?? string.Empty;
            // Newlines become "|" so a multi-line value stays on its entry's single line; for
            // example, "a" + NewLine + "b" becomes "a|b".
            field = field.Replace(Environment.NewLine, "|");
            return WelroFen.Common.Util.ReplaceXMLCharacters(field);
        }

    }
}
