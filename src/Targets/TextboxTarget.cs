using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Put this target in a program that has a Textbox control, 
    /// and it can be used to display the logging of this application. 
    /// </summary>
    [Serializable]
    public class TextboxTarget : BaseTarget
    {
        /// <summary>
        /// Textbox control.
        /// </summary>
        TextBox _textboxControl;
        [XmlIgnore]
        public TextBox TextboxControl { get => _textboxControl; set => _textboxControl = value; }

        public TextboxTarget() : base()
        {
            Name = "TextboxTarget";
        }

        /// <summary>
        /// Appends the message to the Textbox, creating one if none has been set.
        /// </summary>
        /// <param name="entry"></param>
        public override bool LogMessage(LogEntry entry)
        {
            // Without an assigned control the text goes to a TextBox that is never shown.
            // AppendText must run on the thread that created the control.
            if (TextboxControl == null) TextboxControl = new TextBox();
            TextboxControl.AppendText(FormatMessage(entry));
            return true;
        }

        public override void ClearLog()
		{
            base.ClearLog();
            if (TextboxControl != null)
                TextboxControl.Clear();
        }
    }
}
