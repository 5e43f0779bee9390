using System;
using System.Data;
using System.Data.Odbc;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Firebird Target
    /// </summary>
    [Serializable]
    public class FirebirdTarget : BaseDatabaseTarget, IDatabaseRolling, IAutoSetupTable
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
        /// Default .ctor - Sets the name and turns on auto-creation of the table
        /// </summary>
        public FirebirdTarget()
        {
            Name = nameof(FirebirdTarget);
            AutoCreateTable = true;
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
        #endregion


        /// <summary>
        /// Log the LogEntry
        /// </summary>
        /// <param name="entry">The entry to log to the database</param>
        public override void InsertLogRecord(LogEntry entry)
        {
            string sqlCmd = "INSERT INTO " + TableName + " (LogID, LogDate, Message, Additional, ElapsedMilliseconds, LogLevel, MachineName, UserName, ProcessName, CallingMethod, LineNumber) ";
            // LogID comes from the sequence named TableName_SEQ, which CreateTable makes. If the
            // table was made elsewhere, that sequence must exist.
            sqlCmd += " VALUES ( NEXT VALUE FOR " + TableName + "_SEQ , ?, ?, ?, ?, ?,  ?, ?, ?, ?, ? ); ";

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
                // Keeps the top MaxEntries - 1 ids, so the insert that follows leaves MaxEntries.
                // Example: max 500 with MaxEntries 100 removes ids up to 401.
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
            // Looks only at user tables that are not views. The name is compared upper-cased,
            // because Firebird stores unquoted identifiers that way.
            string sqlCmd = "SELECT 1\r\nFROM RDB$RELATIONS\r\nWHERE RDB$SYSTEM_FLAG = 0\r\nAND RDB$VIEW_BLR IS NULL\r\nAND RDB$RELATION_NAME = ?";
            var cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};
            var p = cmd.Parameters.Add("?", OdbcType.VarChar, 255);
            p.Value = tableName.ToUpper();
            object found = cmd.ExecuteScalar();
            // No row means ExecuteScalar returned null, which means the table does not exist.
            return (found != null && found != DBNull.Value);
        }

        /// <summary>
        /// Create the Table
        /// </summary>
        /// <param name="tableName">Name of the table to create</param>
        public void CreateTable(string tableName)
        {
            //create the table
            string sqlCmd = "CREATE TABLE " + tableName + " (LogID BIGINT NOT NULL, PRIMARY KEY (LogID),";
            // LogDate is a TIMESTAMP column, since a DATE holds no time of day in Firebird dialect 3.
            sqlCmd += "LogDate TIMESTAMP, Message VARCHAR(8000), Additional VARCHAR(8000), ElapsedMilliseconds FLOAT, LogLevel VARCHAR(50), MachineName VARCHAR(100), UserName VARCHAR(100), ProcessName VARCHAR(100), CallingMethod VARCHAR(255), LineNumber VARCHAR(100))";

            var cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();

            //create the sequence object
            sqlCmd = String.Format("CREATE SEQUENCE {0}_SEQ", tableName);
            cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();

            //Set sequence to start at 1
            sqlCmd = String.Format("ALTER SEQUENCE {0}_SEQ RESTART WITH 1", tableName);
            cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Open the Connection to the ODBC database, or reopen it if it was closed
        /// </summary>
        /// <param name="connectionString">Connection string to use to open the ODBC connection</param>
        public override void OpenConnection(string connectionString)
        {
            if (_conn == null)
            {
                _conn = new OdbcConnection(connectionString);
                _conn.Open();
            }
            else if (_conn.State == ConnectionState.Closed)
            {
                // An existing connection is reused, so the connectionString argument is then
                // ignored.
                _conn.Open();
            }

        }

        /// <summary>
        /// Delete the contents of the table
        /// </summary>
        /// <param name="tableName">The table to delete the contents of</param>
        public override void ClearTable(string tableName)
        {
            // The tableName argument is ignored. The configured TableName is always cleared.
            var cmd = new OdbcCommand("delete from " + TableName, _conn) { CommandType = CommandType.Text };
            cmd.ExecuteNonQuery();
        }
    }
}
