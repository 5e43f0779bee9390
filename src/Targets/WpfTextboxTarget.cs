/*
 * Appends each formatted entry to a WPF TextBox, creating one on first use if none was assigned,
 * and empties that box along with the base log.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Windows;

namespace WelroFen.Targets
{
    [Serializable]
    public class WpfTextboxTarget : BaseTarget
    {
        public WpfTextboxTarget()
        {
            Name = "WpfTextboxTarget";
        }

        private TextBox _textboxControl;

        [XmlIgnore]
        public TextBox WpfTextBox { get { return _textboxControl; } set { _textboxControl = value; } }

        public override bool LogMessage(LogEntry entry)
        {
            // Without an assigned box, entries collect in the one created here, which callers can
            // reach through WpfTextBox.
            if (WpfTextBox == null) WpfTextBox = new TextBox();
            WpfTextBox.AppendText(FormatMessage(entry));
            return true;
        }

        public override void ClearLog()
        {
            base.ClearLog();
            // Nothing to clear while no box has been assigned or created.
            WpfTextBox?.Clear();
        }
    }
}
