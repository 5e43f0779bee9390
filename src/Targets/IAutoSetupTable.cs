namespace WelroFen.Targets
{
    /// <summary>
    /// This interface, although optional, lets one logging target tell the logger that it can auto create 
    /// tables, which are automatically called "LogEntry", unless
    /// some information is otherwise overriden.
    /// </summary>
    public interface IAutoSetupTable
    {
        /// <summary>
        /// This property tells the logging target whether to automatically create a table if one
        /// does not exist.  If one cannot exist, it will simply keep going without logging the data.
        /// </summary>
        bool AutoCreateTable { get; set; }

        /// <summary>
        /// This function allows the logging target to ask the database to let you know if a given table exists.
        /// </summary>
        /// <param name="tableName">The table we want to see exists or does not exist.</param>
        /// <returns>True if the stored procedure exists and false otherwise.</returns>
        bool TableExists(string tableName);

        /// <summary>
        /// This function lets the logging target tell the database to create a table, which might be necessary when you find out it does not based upon an call to StoredProcedureExists.
        /// </summary>
        /// <param name="tableName">The name of the table we want to create.</param>
        void CreateTable(string tableName);  
    }
}
