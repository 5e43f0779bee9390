using System;

namespace WelroFen.Targets
{
	/// <summary>
	/// Discards every entry and always reports success.
	/// </summary>
	[Serializable]
	public class NullTarget : BaseTarget
	{
		public NullTarget()
		{
			Name = "NullTarget";
		}

		#region Overrides of BaseTarget

		/// <summary>
		/// Logs a message to the specified target
		/// </summary>
		/// <param name="entry">The entry to log</param>
		/// <returns>True if successful, false if not</returns>
		public override bool LogMessage(LogEntry entry)
		{
			return true;
		}

		#endregion
	}
}
