namespace WelroFen.Targets
{
	/// <summary>
	/// This interface, although optional, lets one logging target tell the logger that it can auto create 
	/// stored procedures, which are automatically in a LogEntry table, called "LogEntryExec", unless
	/// some information is otherwise overriden.
	/// </summary>
	public interface IAutoSetupStoredProcedure
	{
		/// <summary>
		/// This property tells the logging target whether to automatically create a stored procedure if one
		/// does not exist.  If one cannot exist, it will simply keep going without logging the data.
		/// 
		/// Not supported in all builds.
		/// </summary>
		bool AutoCreateStoredProcedure { get; set; }

		/// <summary>
		/// If you are using a stored procedure, this function determines the stored procedure to use.  WelroFen will ALWAYS make sure that it is using a fully qualified stored procedure (if the user passes one without using the fully qualified stored procedure, 
		/// then WelroFen will determine what the full stored procedure field name is by retrieving it from INFORMATION_SCHEMA.TABLES).  If the stored procedure is not found, and AutoCreateStoredProcedure is false, then an error will be logged on exit from the .NET logger.
		/// 
		/// Not supported in all builds.
		/// </summary>
		string StoredProcedureName { get; set; }

		/// <summary>
		/// This function allows the logging target to ask the database to let you know if a given stored procedure exists.
		/// </summary>
		/// <param name="storedProcedureName">The procedure we want to see exists or does not exist.</param>
		/// <returns>True if the stored procedure exists and false otherwise.</returns>
		bool StoredProcedureExists(string storedProcedureName);

		/// <summary>
		/// This function lets the logging target tell the database to create a new store procedure,
		/// which might be necessary when you find out it does not based upon an call to StoredProcedureExists.
		/// </summary>
		/// <param name="storedProcedureName">The name of the new stored procedure function to create</param>
		/// <param name="tableName">The name of the table to create the stored procedure for</param>
		void CreateStoredProcedure(string storedProcedureName, string tableName);

	}
}
