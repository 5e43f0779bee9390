using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelroFen.Targets
{
	/// <summary>
	/// Appends each formatted entry to a RichTextBox and colours it by log level.
	/// </summary>
	[Serializable]
	public class RichTextboxTarget : BaseTarget
	{
		private RichTextBox _rtbControl;

		/// <summary>
		/// Initializes a new instance of type RichTextboxTarget
		/// </summary>
		public RichTextboxTarget()
		{
			Name = "RichTextboxTarget";
		}

		/// <summary>
		/// gets and sets a RichTextboxControl
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public RichTextBox RichTextboxControl
		{
			get { return _rtbControl; }
			set { _rtbControl = value; }
		}

		/// <summary>
		/// Logs a message to the specified target
		/// </summary>
		/// <param name="entry">The entry to log</param>
		/// <returns>True if successful, false if not</returns>
		public override bool LogMessage(LogEntry entry)
		{
			// Without an assigned control a private one is created, and its output is never shown.
			if (RichTextboxControl == null) RichTextboxControl = new RichTextBox();
			int start = RichTextboxControl.TextLength;
			string text = FormatMessage(entry);
			RichTextboxControl.AppendText(text);
			// Selecting the appended span and setting SelectionColor colours only the new text;
			// the start must be read before AppendText.
			RichTextboxControl.SelectionStart = start;
			RichTextboxControl.SelectionLength = text.Length;
			RichTextboxControl.SelectionColor = GetLogColor(entry);
			return true;
		}

		#region Overrides of BaseTarget

		/// <summary>
		///clears a log
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();
			// Throws when no control was assigned and no entry was ever logged.
			RichTextboxControl.Clear();
		}

		#endregion

		/// <summary>
		/// Returns a colour from a loglevel
		/// </summary>
		/// <param name="entry">The Entry to use to get the level</param>
		/// <returns>The Colour at which to format the text</returns>
		private Color GetLogColor(LogEntry entry)
		{
			Color color;
			switch (entry.Level)
			{
				case LoggingLevel.DEBUG:
					color = Color.Black;
					break;
				case LoggingLevel.ERROR:
					color = Color.DarkRed;
					break;
				case LoggingLevel.INFO:
					color = Color.DarkGreen;
					break;
				case LoggingLevel.WARN:
					color = Color.DarkBlue;
					break;
				case LoggingLevel.FATAL:
					color = Color.DarkRed;
					break;
				default:
					// Any level not listed throws, so adding a LoggingLevel means adding a colour
					// here.
					throw new Exception(string.Format("Need to add a new color for the ANSI Logger, New LogLevel: {0}", entry.Level));
			}
			return color;
		}
	}
}
