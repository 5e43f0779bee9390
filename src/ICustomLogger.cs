using System;

namespace WelroFen
{
	/// <summary>
	/// This interface represents a "Custom Logger", which could be custom logging code that a developer
	/// adds into the application that gets executed when a log entry occurs (aka. an "event handler").
	/// </summary>
	public interface ICustomLogger
	{
		/// <summary>
		/// This function can overridden so that a developer can add additional logging mechanisms, such
		/// as custom database code or logging to a customer server/procedure.
		/// </summary>
		/// <param name="entry">The entry to be logged</param>
		/// <param name="maxEntries">The maximum number of entries that should exist in the log</param>
		/// <returns>True when the log message was successfully logged and false otherwise</returns>
		bool LogCustom(LogEntry entry, int maxEntries);
		
		/// <summary>
		/// This function closes the connection information, closing database connections or files,
		/// which is useful to ensure that connection to the target is only open when actually running.
		/// </summary>
		/// <returns>True when the database connection is successfully closed</returns>
		bool CloseConnection();

		/// <summary>
		/// This function can be overridden to add custom logic that clears the log.  For a database
		/// target, it would delete all entries in the table.  For a file target, it would delete all entries
		/// in the log file.
		/// </summary>
		/// <returns>True when the log file is empty or the database table is clear</returns>
		bool ClearLog();

		/// <summary>
		/// This allows this class to internally log exceptions that are thrown 
		/// so that a user can understand what is going on inside a target.
		/// </summary>
		Exception LogException { get; set; }
	}
}
