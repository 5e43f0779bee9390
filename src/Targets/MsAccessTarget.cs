using System;
using System.Data;
using System.Data.OleDb;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to an Microsoft Access Database stored on the system
    /// </summary>
    [Serializable]
    public class MsAccessTarget : BaseDatabaseTarget, IDatabaseRolling, IAutoSetupTable
    {
        private OleDbConnection _conn;
        private bool _autoCreateTable;

        public bool AutoCreateTable
        {
            get { return _autoCreateTable; }
            set { _autoCreateTable = value; }
        }

        public MsAccessTarget()
        {
            Name = "MsAccessTarget";

            // On by default, so a missing table is created.
            AutoCreateTable = true;
        }

        /// <summary>
        /// Setter for a standard <b>IDBConnection</b> object
        /// </summary>
        [XmlIgnore]
        public override IDbConnection Connection
        {
            get { return _conn; }
            // The cast throws InvalidCastException for any connection that is not an
            // OleDbConnection.
            set { _conn = (OleDbConnection) value; }
        }

        /// <summary>
        /// Inserts a log entry into the database
        /// </summary>
        /// <param name="entry">
        /// <i>LogEntry</i> object defining all the information about this occurrance
        /// </param>
        public override void InsertLogRecord(LogEntry entry)
        {
            string command = "insert into " + TableName + "(LogDate, Message, Additional, ElapsedMilliseconds, LogLevel, MachineName, UserName, ProcessName, CallingMethod, LineNumber )";
            // OleDb matches "?" placeholders by position, not by name, so the parameters below
            // must be added in exactly the column order above.
            command += "values(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

            var cmd = new OleDbCommand(command, _conn) {CommandType = CommandType.Text};
            // The date is given an explicit Date type; AddWithValue would infer a type that Access
            // can reject.
            cmd.Parameters.Add("@LogDate", OleDbType.Date).Value = entry.LogDate;
            cmd.Parameters.AddWithValue("@Message", entry.Message);
            cmd.Parameters.AddWithValue("@Additional", entry.AdditionalData);
            cmd.Parameters.AddWithValue("@ElapsedMilliseconds", entry.ElapsedMilliseconds);
            cmd.Parameters.AddWithValue("@LogLevel", entry.Level.ToString());
            cmd.Parameters.AddWithValue("@MachineName", entry.MachineName);
            cmd.Parameters.AddWithValue("@UserName", entry.UserName);
            cmd.Parameters.AddWithValue("@ProcessName", entry.ProcessName);
            cmd.Parameters.AddWithValue("@CallingMethod", entry.CallingMethod);
            cmd.Parameters.AddWithValue("@LineNumber", entry.LineNumber);
            using (cmd) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Cleans up the log entries removing old entires
        /// </summary>
        public void RollMaxEntries()
        {
            // Zero or less means unlimited, so nothing is deleted.
            if (MaxEntries > 0)
            {
                //delete command
                var cmd = new OleDbCommand("delete from " + TableName + " where LogId <= (select max(LogID) from " + TableName + ") - " + (MaxEntries - 1), _conn);
                cmd.CommandType = CommandType.Text;
                using (cmd) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks for the <i>TableName</i> specified in a database
        /// </summary>
        /// <param name="tableName"><b>Required.</b> Name of the table to check for</param>
        /// <returns>Whether or not the specified table was found</returns>
        public bool TableExists(string tableName)
        {
            // The restriction array is catalog, schema, table, column; any column found means the
            // table exists.
            string[] restrictions = {null, null, tableName, null};
            DataTable tblSchema = _conn.GetSchema("Columns", restrictions);
            return (tblSchema.Rows.Count > 0);
        }

        /// <summary>
        /// Creates a new table to store log messages
        /// </summary>
        /// <param name="tableName"><b>Required.</b> Name of the table to create</param>
        public void CreateTable(string tableName)
        {
            // COUNTER gives LogID its auto-number, which RollMaxEntries depends on to find the
            // oldest rows.
            string command = "CREATE TABLE " + tableName + " (LogID COUNTER CONSTRAINT PrimaryKey PRIMARY KEY NOT NULL ," +
                "\tLogDate datetime NOT NULL , Message Memo NOT NULL, Additional Memo NOT NULL, ElapsedMilliseconds Double  NOT NULL , " +
                "LogLevel Text(50) NOT NULL , MachineName Text(100) NOT NULL, UserName Text(100) NOT NULL ," +
                "\tProcessName Text(100) NOT NULL , CallingMethod Text(255) NULL, " +
                "LineNumber Text(100) NOT NULL )";

            var cmd = new OleDbCommand(command, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Responsible for opening database connection and making sure
        /// the connection is properly enabled
        /// </summary>
        /// <param name="connectionString"><b>Required.</b> String value containing connection string to database/table</param>
        public override void OpenConnection(string connectionString)
        {
            // A connection is reused across calls and reopened only when closed, so one connection
            // serves every insert.
            if (_conn == null)
            {
                _conn = new OleDbConnection(connectionString);
                _conn.Open();
            }
            else if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
            }
        }

        /// <summary>
        /// Clears all the messages in the table
        /// </summary>
        /// <param name="tableName"><b>Required.</b> Name of the table to clear</param>
        public override void ClearTable(string tableName)
        {
            // Deletes from the table it is given.
            var cmd = new OleDbCommand("delete from " + tableName, _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }
    }
}
