using System;
using System.Data;
using System.Data.OleDb;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// OleDb Target - Use this if you want to write to an OLE database
    /// </summary>
    [Serializable]
    public class OleDbTarget : BaseDatabaseTarget, IDatabaseRolling
    {
        #region .ctor
        private OleDbConnection _conn;

        /// <summary>
        /// Set the connection of the target
        /// </summary>
        [XmlIgnore]
        public override IDbConnection Connection
        {
            get { return this._conn; }
            set { this._conn = (OleDbConnection)value; }
        }

        private string _paramChar;
        /// <summary>
        /// Default Parameter Character for named parameters
        /// </summary>
        public string ParameterCharacter
        {
            get { return this._paramChar; }
            set { this._paramChar = value; }
        }

        /// <summary>
        /// Defaults the ParameterCharacter to @
        /// </summary>
        public OleDbTarget()
        {
            Name = nameof(OleDbTarget);
            ParameterCharacter = "@";
        }
        #endregion

        /// <summary>
        /// Log the LogEntry
        /// </summary>
        /// <param name="entry">The entry to log to the database</param>
        public override void InsertLogRecord(LogEntry entry)
        {
            string sqlCmd = "insert into " + TableName + "(LogDate, Message, Additional, ElapsedMilliseconds, LogLevel, MachineName, UserName, ProcessName, CallingMethod, LineNumber)";
            sqlCmd += "values(@LogDate, @Message,@Additional, @ElapsedMilliseconds, @LogLevel, @MachineName, @UserName, @ProcessName, @CallingMethod, @LineNumber)";

            // Every '@' becomes ParameterCharacter, including any inside TableName.
            sqlCmd = sqlCmd.Replace("@", ParameterCharacter);

            //Create the command
            var cmd = new OleDbCommand(sqlCmd, _conn) {CommandType = CommandType.Text};

            //Add parameters to the sql command
            // OLE DB binds by position, so they follow the statement's column order.
            var p = cmd.Parameters.Add(ParameterCharacter + "LogDate", OleDbType.DBTimeStamp);
            p.Value = entry.LogDate;

            p = cmd.Parameters.Add(ParameterCharacter + "Message", OleDbType.VarChar);
            p.Value = entry.Message;

            p = cmd.Parameters.Add(ParameterCharacter + "Additional", OleDbType.VarChar);
            p.Value = entry.AdditionalData;

            // Decimal is used for the elapsed time, while the ODBC targets use Real.
            p = cmd.Parameters.Add(ParameterCharacter + "ElapsedMilliseconds", OleDbType.Decimal);
            p.Value = entry.ElapsedMilliseconds;

            p = cmd.Parameters.Add(ParameterCharacter + "LogLevel", OleDbType.VarChar, 50);
            p.Value = entry.Level;

            p = cmd.Parameters.Add(ParameterCharacter + "MachineName", OleDbType.VarChar, 100);
            p.Value = entry.MachineName;

            p = cmd.Parameters.Add(ParameterCharacter + "UserName", OleDbType.VarChar, 100);
            p.Value = entry.UserName;

            p = cmd.Parameters.Add(ParameterCharacter + "ProcessName", OleDbType.VarChar, 100);
            p.Value = entry.ProcessName;

            p = cmd.Parameters.Add(ParameterCharacter + "CallingMethod", OleDbType.VarChar, 255);
            p.Value = entry.CallingMethod;

            p = cmd.Parameters.Add(ParameterCharacter + "LineNumber", OleDbType.VarChar, 100);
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
                // Keeps the MaxEntries - 1 highest ids, so the insert that follows leaves
                // MaxEntries. Example: max 1000 with MaxEntries 100 deletes ids up to 901. This
                // assumes ids are consecutive.
                var cmd = new OleDbCommand("delete from " + TableName + " where LogId <= (select max(LogID) from " + TableName + ") - " + (MaxEntries - 1), _conn);
                cmd.CommandType = CommandType.Text;
                using (cmd) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Open the Connection to the OleDb Sql database, or reopen it if it was closed
        /// </summary>
        /// <param name="connectionString">Connection string to use to open the SQL connection</param>
        public override void OpenConnection(string connectionString)
        {
            if (_conn == null)
            {
                _conn = new OleDbConnection(connectionString);
                // Created once. Later calls only reopen a Closed connection and ignore the
                // connectionString argument.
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
            var cmd = new OleDbCommand("delete from " + TableName, _conn) {CommandType = CommandType.Text};
            cmd.ExecuteNonQuery();
        }
    }
}
