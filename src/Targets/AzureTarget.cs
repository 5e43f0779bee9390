using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Logging target to log messages to a SMSSE Azure DB
    /// </summary>
    [Serializable]
    public class AzureTarget : BaseDatabaseTarget, IDatabaseRolling, IAutoSetupTable
    {
        #region Properties

        private SqlConnection _conn; // Azure connection

        /// <summary>
        /// Determins whether or not the table should be automatically created.
        /// </summary>
        public bool AutoCreateTable { get; set; }

        /// <summary>
        /// Determines to use the SQL2008 DateTimeOffset datatype for the LogDate field
        /// </summary>
        public bool UseDateTimeOffset { get; set; }

        #endregion Properties

        /// <summary>
        /// Constructor
        /// </summary>
        public AzureTarget()
        {
            Name = "AzureTarget";
            AutoCreateTable = true;
        }

        /// <summary>
        /// Changes the database used in this logger. (Overrides method in parent.)
        /// </summary>
        [XmlIgnore]
        public override IDbConnection Connection
        {
            get
            {
                return _conn;
            }

            set
            {
                // Only a SqlConnection may be assigned; any other IDbConnection throws
                // InvalidCastException.
                _conn = (SqlConnection)value;
            }
        }

        /// <summary>
        /// Inserts a LogEntry Record into the database.
        /// </summary>
        /// <param name="entry">LogEntry to insert</param>
        public override void InsertLogRecord(LogEntry entry)
        {
            string sql = "insert into " + QuoteTableName(TableName) + "(LogDate, Message, Additional, ElapsedMilliseconds, LogLevel, MachineName, UserName, ProcessName, CallingMethod, LineNumber )";
            sql += "values(@LogDate,@Message,@Additional,@ElapsedMilliseconds,@LogLevel,@MachineName,@UserName,@ProcessName,@CallingMethod,@LineNumber)";
            var command = new SqlCommand(sql, _conn);
            command.CommandType = CommandType.Text;
            // A null value is not sent by SqlCommand, so missing additional data goes as DBNull into
            // its NULL column; NOT NULL columns need non-null values.
            command.Parameters.Add("@Message", SqlDbType.Text).Value = entry.Message;
            command.Parameters.Add("@Additional", SqlDbType.Text).Value = (object)entry.AdditionalData ?? DBNull.Value;

            if (UseDateTimeOffset)
                command.Parameters.Add("@LogDate", SqlDbType.DateTimeOffset).Value = entry.LogDate;
            else
                command.Parameters.Add("@LogDate", SqlDbType.DateTime).Value = entry.LogDate;

            command.Parameters.Add("@ElapsedMilliseconds", SqlDbType.Float).Value = entry.ElapsedMilliseconds;
            command.Parameters.Add("@LogLevel", SqlDbType.VarChar, 50).Value = entry.Level;
            command.Parameters.Add("@UserName", SqlDbType.VarChar, 100).Value = entry.UserName;
            // @MaxEntries is added but not used by the insert statement.
            command.Parameters.Add("@MaxEntries", SqlDbType.Int).Value = MaxEntries;
            command.Parameters.Add("@ProcessName", SqlDbType.VarChar, 100).Value = entry.ProcessName;
            command.Parameters.Add("@CallingMethod", SqlDbType.VarChar, 255).Value = entry.CallingMethod;
            command.Parameters.Add("@MachineName", SqlDbType.VarChar, 100).Value = entry.MachineName;
            command.Parameters.Add("@LineNumber", SqlDbType.VarChar, 100).Value = entry.LineNumber;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Rolls the log table, by only keeping the MaxEntries specified in the properties file or settings.
        /// </summary>
        public void RollMaxEntries()
        {
            if (MaxEntries > 0)
            {
                string quotedTableName = QuoteTableName(TableName);
                // Keeps the rows whose LogID is above max(LogID) - MaxEntries + 1, so the insert
                // that follows leaves MaxEntries rows. Example: max 100 and MaxEntries 10 delete
                // ids up to 91, keeping 9 rows if ids have no gaps.
                SqlCommand sqlCommand = new SqlCommand("delete from " + quotedTableName + " where LogId <= (select max(LogID) from " + quotedTableName + ") - " + (MaxEntries - 1), _conn);
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks the existence of a the table.
        /// </summary>
        /// <param name="tableName">The name of the table to check for.</param>
        /// <returns>True if the table exists, otherwise false.</returns>
        public bool TableExists(string tableName)
        {
            var command = new SqlCommand("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME=@TableName", _conn);
            command.CommandType = CommandType.Text;
            // TABLE_NAME holds the name without its schema, so "log.AppLog" is looked up as "AppLog".
            command.Parameters.AddWithValue("@TableName", (object)tableName?.Substring(tableName.IndexOf('.') + 1).Trim('[', ']') ?? DBNull.Value);
            var adapter = new SqlDataAdapter(command);
            var dataSet = new DataSet();
            adapter.Fill(dataSet);
            return dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// Creates the table in the database. (Overrides method in parent.)
        /// </summary>
        /// <param name="tableName">The name of the table to create.</param>
        public void CreateTable(string tableName)
        {
            string fullTableName;
            string shortTableName;
            // Only the first two dot-separated parts are used; names without a schema go into dbo.
            // Brackets are stripped before quoting, as QuoteTableName does for the inserts.
            if (tableName.Contains("."))
            {
                string[] parts = tableName.Split('.');
                fullTableName = String.Format("{0}.{1}", QuoteIdentifier(parts[0].Trim('[', ']')), QuoteIdentifier(parts[1].Trim('[', ']')));
                shortTableName = parts[1].Trim('[', ']');
            }
            else
            {
                fullTableName = "[dbo]." + QuoteIdentifier(tableName.Trim('[', ']'));
                shortTableName = tableName.Trim('[', ']');
            }

            string createTable = "CREATE TABLE " + fullTableName + " ([LogID] [int] IDENTITY (1, 1) NOT NULL ," +
                                "\t[LogDate] [datetime] NOT NULL , [Message] [text] NOT NULL," +
                                "\t[Additional] [text] NULL, " +
                                "\t[ElapsedMilliSeconds] [float] NOT NULL ," +
                                "\t[LogLevel] [varchar] (50) NOT NULL , [MachineName] [varchar] (100) NOT NULL," +
                                "\t[UserName] [varchar] (100) NOT NULL ," +
                                "\t[ProcessName] [varchar] (100) NOT NULL ,[CallingMethod] [varchar] (255) NULL ,[LineNumber] [varchar] (100) NOT NULL )";
            // Switches only the LogDate column, the only [datetime] in the script, to
            // datetimeoffset.
            if (UseDateTimeOffset)
                createTable = createTable.Replace("[datetime]", "[datetimeoffset]");

            SqlCommand command = new SqlCommand(createTable, _conn);
            command.CommandType = CommandType.Text;
            command.ExecuteNonQuery();

            command = new SqlCommand("ALTER TABLE " + fullTableName + " ADD CONSTRAINT " + QuoteIdentifier("PK_" + shortTableName) + " PRIMARY KEY CLUSTERED (LogID) ON [PRIMARY]", _conn);
            command.CommandType = CommandType.Text;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens the database connection connection. (Overrides method in parent.)
        /// </summary>
        public override void OpenConnection(string connectionString)
        {
            // An existing connection is reused and reopened only when closed; a new connection
            // string is ignored in that case.
            if (_conn == null)
            {
                _conn = new SqlConnection(connectionString);
                _conn.Open();
            }
            else
            {
                if (_conn.State == ConnectionState.Closed)
                    _conn.Open();
            }
        }

        public override void ClearTable(string tableName)
        {
            // TRUNCATE also resets the LogID identity, so new rows start at 1 again.
            var command = new SqlCommand("Truncate Table " + QuoteTableName(tableName), _conn);
            command.CommandType = CommandType.Text;
            command.ExecuteNonQuery();
        }

        private static string QuoteTableName(string tableName)
        {
            if (String.IsNullOrEmpty(tableName))
                return tableName;

            // Each dot-separated part is stripped of brackets and quoted again, so both
            // schema.table and [schema].[table] give [schema].[table].
            string[] parts = tableName.Split('.');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = QuoteIdentifier(parts[i].Trim('[', ']'));
            return String.Join(".", parts);
        }

        private static string QuoteIdentifier(string name)
        {
            // A closing bracket is doubled so the name cannot end the quoted identifier early;
            // null becomes [].
            return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
        }
    }
}
