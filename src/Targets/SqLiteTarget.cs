using System;
using System.Data;
using System.Data.Odbc;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// SqLite Target
    /// </summary>
    [Serializable]
    public class SqLiteTarget : BaseDatabaseTarget, IDatabaseRolling, IAutoSetupTable
    {
        #region .ctor
        private OdbcConnection _conn;

		private bool _autoCreateTable;
        /// <summary>
        /// If true, Auto-Create the log table if itdoesn't already exist
        /// </summary>
        public bool AutoCreateTable
        {
            get { return _autoCreateTable; }
            set { _autoCreateTable = value; }
        }
		
		
        /// <summary>
        /// Set the connection of the target
        /// </summary>
        [XmlIgnore]
        public override IDbConnection Connection
        {
            get { return _conn; }
            set { _conn = (OdbcConnection)value; }
        }
        /// <summary>
        /// Default .ctor - Sets the name and turns on auto-creation of the table
        /// </summary>
        public SqLiteTarget()
        {
            Name = nameof(SqLiteTarget);
            AutoCreateTable = true;

        }
        #endregion

        /// <summary>
        /// Log the LogEntry
        /// </summary>
        /// <param name="entry">The entry to log to the database</param>
        public override void InsertLogRecord(LogEntry entry)
        {
            string sqlCmd = "insert into " + TableName + " (LogDate, Message, Additional, ElapsedMilliseconds, LogLevel,MachineName, UserName, ProcessName, CallingMethod, LineNumber)";
            // LogID is left out, so SQLite fills it through AUTOINCREMENT.
            sqlCmd += " values(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

            //Create the command
            var cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};

            //Add parameters to the sql command
            var p = cmd.Parameters.Add("?", OdbcType.DateTime);
            p.Value = entry.LogDate;

            p = cmd.Parameters.Add("?", OdbcType.Text);
            p.Value = entry.Message;

            p = cmd.Parameters.Add("?", OdbcType.Text);
            p.Value = entry.AdditionalData;

            p = cmd.Parameters.Add("?", OdbcType.Real);
            p.Value = entry.ElapsedMilliseconds;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 50);
            p.Value = entry.Level;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 100);
            p.Value = entry.MachineName;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 100);
            p.Value = entry.UserName;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 100);
            p.Value = entry.ProcessName;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 255);
            p.Value = entry.CallingMethod;

            p = cmd.Parameters.Add("?", OdbcType.VarChar, 100);
            p.Value = entry.LineNumber;

            using (cmd) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Roll entries in the database to keep table below max.
        /// </summary>
        public void RollMaxEntries()
        {
            if (MaxEntries > 0)
            {
                // Keeps the newest MaxEntries - 1 ids, so the insert that follows leaves
                // MaxEntries. Example: max 300 with MaxEntries 50 deletes ids up to 251. Gaps in
                // ids leave fewer rows.
                var cmd = new OdbcCommand("delete from " + TableName + " where LogId <= (select max(LogID) from " + TableName + ") - " + (MaxEntries - 1), _conn);
                cmd.CommandType = CommandType.Text;
                using (cmd) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Check to see if the table exists
        /// </summary>
        /// <param name="tableName">Name of the table to check</param>
        /// <returns>True if the table exists, false otherwise</returns>
        public bool TableExists(string tableName)
        {
            string[] restrictions = { null, null, tableName, null };
            // Looks at the column metadata for the named table. Any column row means the table
            // exists.
            var schema = _conn.GetSchema("Columns", restrictions);
            return (schema.Rows.Count > 0);

        }

        /// <summary>
        /// Create the Table
        /// </summary>
        /// <param name="tableName">Name of the table to create</param>
        public void CreateTable(string tableName)
        {
            //Create the table
            string sqlCmd = "CREATE TABLE " + tableName + " (LogID INTEGER PRIMARY KEY AUTOINCREMENT, ";
            // Every column except the id and the elapsed time is stored as TEXT, so LogDate holds
            // the text the driver sends.
            sqlCmd += "LogDate TEXT, Message TEXT, Additional TEXT, ElapsedMilliseconds REAL, LogLevel TEXT, MachineName TEXT, UserName TEXT,\tProcessName TEXT, CallingMethod TEXT, LineNumber TEXT)";

            var cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Open the Connection to the SQL database, or reopen it if it was closed
        /// </summary>
        /// <param name="connectionString">Connection string to use to open the SQL connection</param>
        public override void OpenConnection(string connectionString)
        {
            if (_conn == null)
            {
                _conn = new OdbcConnection(connectionString);
                // Created once. Later calls only reopen a Closed connection and ignore
                // connectionString.
                _conn.Open();
            }
            else if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
            }
        }

        /// <summary>
        /// Delete the contents of the table
        /// </summary>
        /// <param name="tableName">The table to delete the contents of</param>
        public override void ClearTable(string tableName)
        {
            // Clears TableName, not the tableName argument.
            var cmd = new OdbcCommand("delete from " + TableName, _conn) { CommandType = CommandType.Text };
            cmd.ExecuteNonQuery();
        }
    }
}
