using System;
using System.IO;
using System.Web;

namespace WelroFen.Targets
{
	/// <summary>
	/// Writes each formatted entry into the current HTTP response as HTML-encoded text with line
	/// breaks shown as &lt;br&gt;.
	/// </summary>
	[Serializable]
	public class ResponseWriteTarget : BaseTarget
	{
		/// <summary>
		/// Initializes a new instance of type ResponseWriteTarget
		/// </summary>
		public ResponseWriteTarget()
		{
			Name = "ResponseWriteTarget";
		}

		/// <summary>
		/// Logs a message to the specified target
		/// </summary>
		/// <param name="entry">The entry to log</param>
		/// <returns>True if successful, false if not</returns>
		public override bool LogMessage(LogEntry entry)
		{
			try
			{
				// Any failure, including having no HttpContext, is swallowed and reported as
				// false.
				if (HttpContext.Current == null) throw new InvalidDataException("HTTPResponse not supplied, but ResponseWrite logging is switched on");
				HttpContext.Current.Response.Write(HttpUtility.HtmlEncode(FormatMessage(entry)).Replace("\r\n", "<br>"));
				return true;
			}
			catch
			{
				return false;
			}
		}

		#region Overrides of BaseTarget

		/// <summary>
		/// Clears a log of all entries, if supported
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();
			// Unlike LogMessage, this throws when there is no current HttpContext.
			HttpContext.Current.Response.Clear();
		}

		#endregion
	}
}
