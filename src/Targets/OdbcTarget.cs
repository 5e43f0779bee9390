using System;
using System.Data;
using System.Data.Odbc;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Generic ODBC Target - Use this if the provider you are using is ODBC compliant
    /// </summary>
    [Serializable]
    public class OdbcTarget : BaseDatabaseTarget, IDatabaseRolling
    {
        #region .ctor
        private OdbcConnection _conn;

        /// <summary>
        /// Set the connection of the target
        /// </summary>
        [XmlIgnore]
        public override IDbConnection Connection
        {
            get { return _conn; }
            set { _conn = (OdbcConnection)value; }
        }

        private string _paramChar;
        /// <summary>
        /// The parameter marker that each value of the insert takes
        /// </summary>
        public string ParameterCharacter
        {
            get { return _paramChar; }
            set { _paramChar = value; }
        }

        /// <summary>
        /// Defaults the ParameterCharacter to ?, the marker ODBC drivers take
        /// </summary>
        public OdbcTarget()
        {
            Name = nameof(OdbcTarget);
            ParameterCharacter = "?";
        }
        #endregion

        /// <summary>
        /// Log the LogEntry
        /// </summary>
        /// <param name="entry">The entry to log to the database</param>
        public override void InsertLogRecord(LogEntry entry)
        {
            // ODBC binds by position: the columns and the bare markers follow the order in which
            // the parameters are added below.
            string sqlCmd = "insert into " + TableName + "(Message, Additional, LogDate, ElapsedMilliseconds, LogLevel, UserName, ProcessName, CallingMethod, MachineName, LineNumber)";
            sqlCmd += "values(@, @, @, @, @, @, @, @, @, @)";

            // Every '@' in the statement becomes ParameterCharacter. Any literal '@' in TableName
            // changes too.
            sqlCmd = sqlCmd.Replace("@", ParameterCharacter);

            //Create the command
            var cmd = new OdbcCommand(sqlCmd, _conn) {CommandType = CommandType.Text};

            //Add parameters to the sql command
            var p = cmd.Parameters.Add(ParameterCharacter + "Message", OdbcType.Text);
            p.Value = entry.Message;

            p = cmd.Parameters.Add(ParameterCharacter + "Additional", OdbcType.Text);
            p.Value = entry.AdditionalData;

            p = cmd.Parameters.Add(ParameterCharacter + "LogDate", OdbcType.DateTime);
            p.Value = entry.LogDate;

            p = cmd.Parameters.Add(ParameterCharacter + "ElapsedMilliseconds", OdbcType.Real);
            p.Value = entry.ElapsedMilliseconds;

            p = cmd.Parameters.Add(ParameterCharacter + "LogLevel", OdbcType.VarChar, 50);
            // Binds the level value as a VarChar of up to 50 characters.
            p.Value = entry.Level;

            p = cmd.Parameters.Add(ParameterCharacter + "UserName", OdbcType.VarChar, 100);
            p.Value = entry.UserName;

            p = cmd.Parameters.Add(ParameterCharacter + "ProcessName", OdbcType.VarChar, 100);
            p.Value = entry.ProcessName;

            p = cmd.Parameters.Add(ParameterCharacter + "CallingMethod", OdbcType.VarChar, 255);
            p.Value = entry.CallingMethod;

            p = cmd.Parameters.Add(ParameterCharacter + "MachineName", OdbcType.VarChar, 100);
            p.Value = entry.MachineName;

            p = cmd.Parameters.Add(ParameterCharacter + "LineNumber", OdbcType.VarChar, 100);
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
                // Deletes every row whose LogId is at most max - MaxEntries + 1. Example: max 1000
                // with MaxEntries 100 deletes ids up to 901 and keeps 902..1000, 99 rows, so the
                // insert that follows leaves 100. The method assumes ids are consecutive.
                var cmd = new OdbcCommand("delete from " + TableName + " where LogId <= (select max(LogID) from " + TableName + ") - " + (MaxEntries - 1), _conn);
                cmd.CommandType = CommandType.Text;
                using (cmd) cmd.ExecuteNonQuery();
            }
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
                // The connection is created only once. Later calls reuse it and reopen it only
                // when it is Closed, so the connectionString argument is then ignored.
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
            // The tableName argument is ignored. The configured TableName is always cleared.
            var cmd = new OdbcCommand("delete from " + TableName, _conn) { CommandType = CommandType.Text };
            cmd.ExecuteNonQuery();
        }
    }
}
