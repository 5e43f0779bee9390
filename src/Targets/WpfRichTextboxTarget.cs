using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    [Serializable]
    public class WpfRichTextboxTarget : BaseTarget
    {
        private System.Windows.Controls.RichTextBox _richTextboxControl;

        /// <summary>
        /// Maps a level to a text colour: DEBUG black, INFO green, WARN blue, and ERROR and FATAL
        /// both red.
        /// </summary>
        private Color GetLogColor(LogEntry entry)
        {
			Color c;
            switch (entry.Level)
            {
                case LoggingLevel.DEBUG:
                    c = Color.FromRgb(0, 0, 0);
                    break;
                case LoggingLevel.ERROR:
                    c = Color.FromRgb(255, 0, 0);
                    break;
                case LoggingLevel.INFO:
                    c = Color.FromRgb(0, 255, 0);
                    break;
                case LoggingLevel.WARN:
                    c = Color.FromRgb(0, 0, 255);
                    break;
                case LoggingLevel.FATAL:
                    c = Color.FromRgb(255, 0, 0);
                    break;
                default:
                    // An unmapped level throws here. A new LoggingLevel needs a case before it
                    // reaches this target.
                    throw new Exception(string.Format("Need to add a new color for the ANSI Logger, New LogLevel: {0}", entry.Level));

            }
            return c;
        }
        /// <summary>
        /// Default .ctor - Just sets the name
        /// </summary>
        public WpfRichTextboxTarget()
        {
            Name = nameof(WpfRichTextboxTarget);
        }



        /// <summary>
        /// WPF RichtextBox control that we will log to
        /// This will set the font colors and log the messages
        /// </summary>
        [XmlIgnore]
        public System.Windows.Controls.RichTextBox RichTextboxControl { get { return _richTextboxControl; } set { _richTextboxControl = value; } }

        /// <summary>
        /// Return the Text in the RichTextbox control
        /// </summary>
        [XmlIgnore]
        public string RichTextboxControlText
        {
            get
            {
                var textRange = new TextRange(
                 // TextPointer to the start of content in the RichTextBox.
                 RichTextboxControl.Document.ContentStart,
                 // TextPointer to the end of content in the RichTextBox.
                 RichTextboxControl.Document.ContentEnd
                );                
                // The Text property on a TextRange object returns a string
                // representing the plain text content of the TextRange.
                return textRange.Text;
            }
        }

        public override bool LogMessage(LogEntry entry)
        {
            // With no control assigned, a detached control is created, so text is kept but never
            // shown.
            if (RichTextboxControl == null) RichTextboxControl = new System.Windows.Controls.RichTextBox();
            string msg = FormatMessage(entry);
            // The end of the text before the append, with backward gravity, so it stays where the
            // new message begins whatever paragraphs the document holds.
            var messageStart = RichTextboxControl.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward).GetPositionAtOffset(0, LogicalDirection.Backward);
            RichTextboxControl.AppendText(msg);

            //modify selection
            var contentEnd = RichTextboxControl.Document.ContentEnd;
            // Selects from the new message to the end, then colours only that range by level.
            RichTextboxControl.Selection.Select(messageStart, contentEnd);
            RichTextboxControl.Selection.ApplyPropertyValue(System.Windows.Controls.Control.ForegroundProperty, new System.Windows.Media.SolidColorBrush(GetLogColor(entry)));
			return true;
        }

        /// <summary>
        /// Empty the RichTextBox
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            // Nothing to clear while no control has been assigned or created.
            RichTextboxControl?.Document.Blocks.Clear();
        }
    }
}
