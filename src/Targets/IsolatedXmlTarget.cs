using System;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Isolated storage target any xml format files. 
    /// No access to physical file system required (e.g. security policy).
    /// </summary>
    /// <remarks>
    /// <para>
    /// If security permissions have been restricted, this is an alternative to the FileTarget.
    /// Sadly the size of the isolated storage is limited using default policy settings.
    /// To raise the limits consider editing the policy files or using Mage to create a Trusted app.
    /// See <a href="http://msdn2.microsoft.com/library/ms172087.aspx">here</a>.
    /// </para>
    /// <para>
    /// Each isolated storage assembly maps to a single log file.
    /// </para>
    /// </remarks>
    [Serializable]
    public sealed class IsolatedXmlTarget : BaseIsolatedFileTarget
    {
        public IsolatedXmlTarget() : base()
        {
            Name = "IsolatedXmlTarget";
            Setup();
        }
        public IsolatedXmlTarget(string path) : base(path)
        {
            Name = "IsolatedXmlTarget";
            Setup();
        }

        /// <summary>
        /// Header and Footer wrap all entries in one LogEntries root. Each entry is a single
        /// LogEntry element on its own line, with fields as attribute values.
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

        /// <summary>
        /// Null fields become empty attributes. Line breaks turn into "|" before escaping so an
        /// entry stays on one line. Only Environment.NewLine is matched, so a lone "\n" passes
        /// through.
        /// </summary>
        protected override string ProcessField(string field)
        {
            field = field ?? string.Empty;
            field = field.Replace(Environment.NewLine, "|");
            field = Common.Util.ReplaceXMLCharacters(field);
            return field;
        }
    }
}
