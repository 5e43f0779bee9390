using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Target that will popup a MessageBox with the current entry
    /// </summary>
    [Serializable]
    public class MessageBoxTarget : BaseTarget
    {
        private string _caption;

        /// <summary>
        /// Title of the message box
        /// </summary>
        [XmlIgnore]
        public string Caption { get { return _caption; } set { _caption = value; } }

        /// <summary>
        /// Default .ctor - Just sets the name and default title
        /// </summary>
        public MessageBoxTarget() 
        {
            Name = nameof(MessageBoxTarget);
            Caption = "Logging";
        }

        public override bool LogMessage(LogEntry entry)
        {
            string message = FormatMessage(entry);
            // Any level outside these five falls through, and the box is never shown. The method
            // still returns true.
            switch (entry.Level)
            {
                case LoggingLevel.DEBUG:
                case LoggingLevel.INFO:
                    MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case LoggingLevel.WARN:
                    MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case LoggingLevel.ERROR:
                case LoggingLevel.FATAL:
                    MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
            return true;
        }
    }
}
