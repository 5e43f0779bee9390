using System;

namespace WelroFen.Targets
{
    /// <summary>
    /// A logging class to test logging to the console in color
    /// </summary>
    [Serializable]
    public class ColoredConsoleTarget : BaseTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ColoredConsoleTarget()
        {
            Name = "ColoredConsoleTarget";
        }

		/// <summary>
		/// Sets the console color for text for each log level.
		/// </summary>
		/// <param name="entry">a LogEntry we use to determine the appropriate color</param>
		private void SetLogColor(LogEntry entry)
		{
			// Only the foreground colour changes and it is not reset afterwards, so later console
			// output keeps the last level's colour.
			switch (entry.Level)
			{
				case LoggingLevel.DEBUG:
					Console.ForegroundColor = ConsoleColor.Green;
					break;
				case LoggingLevel.ERROR:
					Console.ForegroundColor = ConsoleColor.Red;
					break;
				case LoggingLevel.INFO:
					Console.ForegroundColor = ConsoleColor.Cyan;
					break;
				case LoggingLevel.WARN:
					Console.ForegroundColor = ConsoleColor.Yellow;
					break;
				case LoggingLevel.FATAL:
					Console.ForegroundColor = ConsoleColor.Magenta;
					break;
				default:
					// A level without a colour throws rather than writing uncoloured text.
					throw new Exception(String.Format("Need to add a new color for the ANSI Logger, New LogLevel: {0}", entry.Level));
			}
		}

		/// <summary>
		/// Send message to Console 
		/// </summary>
		/// <param name="entry">The LogEntry to send to the logging target.</param>
		/// <returns>
		/// true if the flush succeeds, otherwise false.
		/// </returns>
		public override bool LogMessage(LogEntry entry)
		{
			SetLogColor(entry);
			Console.Write(FormatMessage(entry));
			return true;
		}

		/// <summary>
		/// Clear's the console
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();
			try
			{
				// Console.Clear throws IOException when output is redirected; that is ignored
				// here.
				Console.Clear();
			}
			catch (Exception)
			{
			}
		}
    }
}
