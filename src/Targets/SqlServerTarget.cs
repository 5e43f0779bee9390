using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Sql Server Logging Target
    /// </summary>
    [Serializable]
    public class SqlServerTarget : BaseDatabaseTarget, IAutoSetupTable, IAutoSetupStoredProcedure
    {
        /// <summary>
        /// Holds the one connection used by every command of this target. It must be open before
        /// any insert, lookup or create call.
        /// </summary>
        SqlConnection _conn = null;

        #region Fields
        /// <summary>
        /// Name of the Stored Procedure used to insert log data into the logging table.
        /// </summary>
        string _storedProcedureName;
        public string StoredProcedureName { get => _storedProcedureName; set => _storedProcedureName = value; }
        /// <summary>
        /// Determines whether a Store Procedure will be created that can be used to insert log data into the 
        /// logging table.
        /// </summary>
        bool _autoCreateStoredProcedure;
        public bool AutoCreateStoredProcedure { get => _autoCreateStoredProcedure; set => _autoCreateStoredProcedure = value; }

        /// <summary>
        /// Determines whether Table will be auto created on demand if it doesn't exist 
        /// </summary>
        bool _autoCreateTable;
        public bool AutoCreateTable { get => _autoCreateTable; set => _autoCreateTable = value; }

        /// <summary>
        /// Determines whether LogDate field will be stored as DateTimeOffset instead of DateTime or equivalent.
        /// </summary>
        bool _useDateTimeOffset;
        public bool UseDateTimeOffset { get => _useDateTimeOffset; set => _useDateTimeOffset = value; }

        #endregion

        #region Properties

        /// <summary>
        /// Auto-creation of table and procedure is on by default. StoredProcedureName is derived
        /// here from the base TableName.
        /// </summary>
        public SqlServerTarget() : base()
        {
            Name = "SqlServerTarget";
            AutoCreateStoredProcedure = true;
            AutoCreateTable = true;

            StoredProcedureName = "spinsert_" + TableName;
        }

        /// <summary>
        /// Kept out of XML serialization, and _conn is private, so a deserialized target starts with
        /// no connection.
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
                // Any value that is not a SqlConnection throws InvalidCastException here. Null is
                // accepted and clears the connection.
                _conn = (SqlConnection)value;
            }
        }

        public override string TableName
        {
            get
            {
                return base.TableName;
            }
            set
            {
                base.TableName = value;
                // Setting TableName overwrites StoredProcedureName, so a custom procedure name
                // must be set after the table name. Example: TableName "AppLog" gives
                // "spinsert_AppLog".
                StoredProcedureName = "spinsert_" + TableName;
            }
        }
        #endregion

        /// <summary>
        /// The connection string is used only when no connection exists yet. Later calls only
        /// reopen a closed connection and ignore the argument.
        /// </summary>
        public override void OpenConnection(string connectionString)
        {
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


        /// <summary>
        /// Saves the current log string to the Sql Server database.
        /// </summary>
        /// <param name="entry"></param>
        public override void InsertLogRecord(LogEntry entry)
        {
            // Parameters bind to the procedure by name, so their order does not matter. Each name
            // and type must still match the procedure built by CreateStoredProcedure.
            SqlCommand cmd = new SqlCommand(StoredProcedureName, _conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Message", SqlDbType.Text).Value = entry.Message;

            cmd.Parameters.Add("@Additional", SqlDbType.Text).Value = (object)entry.AdditionalData ?? DBNull.Value;
            // The LogDate type must agree with the column type CreateTable chose for the same
            // UseDateTimeOffset setting.
            if (UseDateTimeOffset)
                cmd.Parameters.Add("@LogDate", SqlDbType.DateTimeOffset).Value = entry.LogDate;
            else
                cmd.Parameters.Add("@LogDate", SqlDbType.DateTime).Value = entry.LogDate;
            cmd.Parameters.Add("@ElapsedMilliseconds", SqlDbType.Float).Value = entry.ElapsedMilliseconds;
            cmd.Parameters.Add("@LogLevel", SqlDbType.VarChar, 50).Value = entry.Level;
            cmd.Parameters.Add("@UserName", SqlDbType.VarChar, 100).Value = entry.UserName;
            // MaxEntries is passed on so the procedure can trim old rows before inserting. A value
            // of 0 leaves the table untrimmed.
            cmd.Parameters.Add("@MaxEntries", SqlDbType.Int).Value = MaxEntries;
            cmd.Parameters.Add("@ProcessName", SqlDbType.VarChar, 100).Value = entry.ProcessName;
            cmd.Parameters.Add("@CallingMethod", SqlDbType.VarChar, 255).Value = entry.CallingMethod;
            cmd.Parameters.Add("@MachineName", SqlDbType.VarChar, 100).Value = entry.MachineName;
            cmd.Parameters.Add("@LineNumber", SqlDbType.VarChar, 100).Value = entry.LineNumber;

            cmd.ExecuteNonQuery();

        }
        /// <summary>
        /// Returns true if a given table exists
        /// </summary>
        /// <returns></returns>
        public bool TableExists(string tableName)
        {
            // TABLE_NAME holds the name without its schema, so "log.AppLog" is looked up as
            // "AppLog" in every schema. A null name is sent as DBNull and matches no row.
            SqlCommand cmd = new SqlCommand("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME=@tableName", _conn);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@tableName", SqlDbType.NVarChar, 128).Value = (object)tableName?.Substring(tableName.IndexOf('.') + 1).Trim('[', ']') ?? DBNull.Value;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            adapter.Fill(ds);

            return (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0);
        }
        /// <summary>
        /// Create logging table
        /// </summary>
        /// <param name="tableName"></param>
        public void CreateTable(string tableName)
        {
            string fixedTableName = null;
            string uniqueConstraintName = null;

            // "log.AppLog" becomes [log].[AppLog] with constraint PK_AppLog, and a bare "AppLog"
            // goes under [dbo]. Only the first two dot-separated parts are used.
            if (tableName.Contains("."))
            {
                string[] parts = tableName.Split('.');
                fixedTableName = "[" + parts[0] + "].[" + parts[1] + "]";
                uniqueConstraintName = parts[1];
            }
            else
            {
                fixedTableName = "[dbo].[" + tableName + "]";
                uniqueConstraintName = tableName;
            }

            string sql = @"CREATE TABLE " + fixedTableName + @" (
	[LogID] [int] IDENTITY (1, 1) NOT NULL ,
	[LogDate] [datetime] NOT NULL , 
    [Message] [text] NOT NULL,
	[Additional] [text] NULL, 
	[ElapsedMilliSeconds] [float] NOT NULL ,
	[LogLevel] [varchar] (50) NOT NULL , 
    [MachineName] [varchar] (100) NOT NULL,
	[UserName] [varchar] (100) NOT NULL ,
	[ProcessName] [varchar] (100) NOT NULL ,
    [CallingMethod] [varchar] (255) NULL ,
    [LineNumber] [varchar] (100) NOT NULL 
    ) ";

            // Only the LogDate column is written as [datetime], so this swaps just that column's
            // type.
            if (UseDateTimeOffset)
                sql = sql.Replace("[datetime]", "[datetimeoffset]");
            SqlCommand cmd = new SqlCommand(sql, _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();

            // The key can only be added once the table exists. The constraint name repeats the
            // table name so each log table gets its own PK_ name.
            cmd = new SqlCommand("ALTER TABLE " + fixedTableName + " ADD CONSTRAINT PK_" + uniqueConstraintName + " PRIMARY KEY CLUSTERED (LogID) ON [PRIMARY]", _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Check to see if the stored procedure exists for this logging object
        /// </summary>
        /// <returns></returns>
        public bool StoredProcedureExists(string storedProcedureName)
        {
            SqlCommand cmd = new SqlCommand("SELECT name FROM sysobjects WHERE xtype = 'P' AND name = @name", _conn);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = (object)storedProcedureName ?? DBNull.Value;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            adapter.Fill(ds);

            return (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0);
        }
        /// <summary>
        /// Create the stored procedure that can be used to insert data into the logging table.
        /// All parameters will be based on the internal set of parameters, 
        /// so they should match any passed in values and the the default log table values.
        /// </summary>
        /// <param name="tableName"></param>
        public void CreateStoredProcedure(string storedProcedureName, string tableName)
        {
            // Dropping first lets the procedure be rebuilt to match the current UseDateTimeOffset
            // setting.
            string sqlDrop = @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'" + storedProcedureName + @"') AND type in (N'P', N'PC')) 
";
            sqlDrop += "	DROP PROCEDURE " + storedProcedureName;
            string sql = "CREATE PROCEDURE " + storedProcedureName + "\r\n";
            if (UseDateTimeOffset)
                sql += "	@LogDate datetimeoffset,\r\n";
            else
                sql += "	@LogDate datetime,\r\n";
            sql += "	@Message text,\r\n";
            sql += "	@Additional text,\r\n";
            sql += "	@ElapsedMilliseconds float,\r\n";
            sql += "	@LogLevel varchar(50),\r\n";
            sql += "	@MachineName varchar(100),\r\n";
            sql += "	@UserName varchar(100),\r\n";
            sql += "	@ProcessName varchar(100),\r\n";
            sql += "	@CallingMethod varchar(255),\r\n";
            sql += "	@LineNumber varchar(100),\r\n";
            sql += "	@MaxEntries int=0" + "\r\n";
            sql += "AS\r\n";
            // Keeps the newest rows so the table holds MaxEntries after the insert when LogIDs are
            // contiguous. Example: with max LogID 100 and MaxEntries 10, rows up to 91 go, 92 to
            // 100 stay, and the insert makes 10. With @MaxEntries 0 nothing is deleted.
            sql += "	delete from " + tableName + " where LogID <= (select max(LogID) from " + tableName + ") - @MaxEntries + 1 and @MaxEntries > 0\r\n";
            sql += "	insert into " + tableName + "(LogDate,Message,Additional,ElapsedMilliseconds,LogLevel,MachineName,UserName,ProcessName,CallingMethod,LineNumber)\r\n";
            sql += "	values(@LogDate,@Message,@Additional,@ElapsedMilliseconds,@LogLevel,@MachineName,@UserName,@ProcessName,@CallingMethod,@LineNumber)";


            // Drop and create run as separate batches because CREATE PROCEDURE must be the first
            // statement in its batch.
            SqlCommand cmd = new SqlCommand(sqlDrop, _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();

            cmd = new SqlCommand(sql, _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the log store.
        /// </summary>
        public override void ClearTable(string tableName)
        {
            // TRUNCATE also resets the IDENTITY seed, so LogID restarts at 1 and the trimming
            // arithmetic starts over.
            SqlCommand cmd = new SqlCommand("Truncate Table " + tableName, _conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }
    }
}
