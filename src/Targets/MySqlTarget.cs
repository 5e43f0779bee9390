/*
 * Writes log entries to a MySQL database over ODBC by calling a stored procedure that trims old
 * rows and then inserts the new one. A single OdbcConnection, created or reopened by
 * OpenConnection, is used by every command, so it has to be open before the setup or insert
 * methods run. TableExists and StoredProcedureExists query INFORMATION_SCHEMA within the database
 * named in the connection string, and CreateTable and CreateStoredProcedure build the objects the
 * insert relies on. The procedure name is derived from the table name and is recomputed whenever
 * TableName is set.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace WelroFen.Targets
{
	public class MySqlTarget : BaseDatabaseTarget, IAutoSetupTable, IAutoSetupStoredProcedure
	{

		#region private members


		/// <summary>
		/// The one connection every command in this class runs on; it is set by OpenConnection or
		/// through the Connection property.
		/// </summary>
		private OdbcConnection _conn = null;

		#endregion

		#region interface members

		/// <summary>
		/// Used to set and get the stored procedure name
		/// </summary>
		public string StoredProcedureName { get; set; }

		/// <summary>
		/// Defines if the stored procedure should be created automatically
		/// </summary>
		public bool AutoCreateStoredProcedure { get; set; }

		/// <summary>
		/// Defines if the table should be created automatically
		/// </summary>
		public bool AutoCreateTable { get; set; }

		#endregion

		/// <summary>
		/// Initializes a new instance of type MySqlTarget
		/// </summary>
		public MySqlTarget()
		{
			Name = "MySqlTarget";
			AutoCreateStoredProcedure = true;
			AutoCreateTable = true;
			// The procedure name is "SPINSERT" plus the upper-cased table name, so a table named
			// Logs gives SPINSERTLOGS.
			StoredProcedureName = "SPINSERT" + TableName.ToUpper();
		}

		/// <summary>
		/// Gets and sets a IDbconnection
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public override IDbConnection Connection
		{
			get
			{
				return _conn;
			}
			set
			{
				// The cast means only an OdbcConnection can be assigned; any other IDbConnection
				// throws InvalidCastException.
				_conn = (OdbcConnection)value;
			}
		}

		/// <summary>
		/// get and sets a tables name
		/// </summary>
		public override string TableName
		{
			get
			{
				return base.TableName;
			}
			set
			{
				base.TableName = value;
				// Recomputing the name here keeps StoredProcedureName in step with the table, but
				// it also overwrites any name that was set explicitly before TableName.
				StoredProcedureName = "SPINSERT" + TableName.ToUpper();
			}
		}

		/// <summary>
		/// Opens a connection using a specified connection string
		/// </summary>
		/// <param name="connectionString">The connection string to use</param>
		public override void OpenConnection(string connectionString)
		{
			// The connection string is used only when no connection exists yet. An existing
			// connection is reopened only when Closed, and in any other state it is left
			// untouched.
			if (_conn == null)
			{
				_conn = new OdbcConnection(connectionString);
				_conn.Open();
			}
			else if (_conn.State == ConnectionState.Closed)
			{
				_conn.Open();
			}
		}

		/// <summary>
		/// Inserts a new log record into the table by calling the stored procedure
		/// </summary>
		/// <param name="entry">The log entry to insert</param>
		public override void InsertLogRecord(LogEntry entry)
		{
			// ODBC binds the "?" markers by position, not by parameter name, so the eleven
			// parameters below must be added in the same order as the procedure's IN list.
			var cmd = new OdbcCommand("call " + StoredProcedureName + "(?,?,?,?,?,?,?,?,?,?,?)", _conn);
			cmd.CommandType = CommandType.StoredProcedure;
			// The date is sent as text in the form year-month-day hours:minutes:seconds on a
			// 24-hour clock, which drops any fraction of a second.
			cmd.Parameters.Add("pLogDate", OdbcType.DateTime).Value = entry.LogDate.ToString("yyyy-MM-dd HH:mm:ss");
			cmd.Parameters.Add("pMessage", OdbcType.Text).Value = entry.Message.Replace("'", "'");
			cmd.Parameters.Add("pAdditional", OdbcType.Text).Value = entry.AdditionalData.Replace("'", "'");
			cmd.Parameters.Add("pElapsedMilliseconds", OdbcType.Double).Value = entry.ElapsedMilliseconds;
			cmd.Parameters.Add("pLogLevel", OdbcType.VarChar, 50).Value = entry.Level;
			cmd.Parameters.Add("pMachineName", OdbcType.VarChar, 100).Value = entry.MachineName;
			cmd.Parameters.Add("pUserName", OdbcType.VarChar, 100).Value = entry.UserName;
			cmd.Parameters.Add("pProcessName", OdbcType.VarChar, 100).Value = entry.ProcessName;
			cmd.Parameters.Add("pCallingMethod", OdbcType.VarChar, 255).Value = entry.CallingMethod;
			cmd.Parameters.Add("pLineNumber", OdbcType.VarChar, 100).Value = entry.LineNumber;
			// MaxEntries is passed on each call, and the procedure trims old rows only when it is
			// greater than zero.
			cmd.Parameters.Add("pMaxEntries", OdbcType.Int).Value = MaxEntries;
			using (cmd) cmd.ExecuteNonQuery();
		}

		public bool StoredProcedureExists(string storedProcedureName)
		{
			// LIKE is used for matching, so any "_" or "%" in the name acts as a wildcard. The
			// method returns true when at least one routine row comes back.
			var cmd = new OdbcCommand("SELECT routine_name FROM INFORMATION_SCHEMA.ROUTINES WHERE routine_schema = ? AND routine_name LIKE ?", _conn);
			cmd.CommandType = CommandType.Text;
			// The schema comes from the Database key of the connection string; when that key is
			// absent it is an empty string and no routine can match.
			cmd.Parameters.Add("routine_schema", OdbcType.VarChar).Value = ExtractDatabaseName(ConnectionString);
			cmd.Parameters.Add("routine_name", OdbcType.VarChar).Value = storedProcedureName;
			var da = new OdbcDataAdapter(cmd);
			var ds = new DataSet();
			da.Fill(ds);
			return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
		}

		public void CreateStoredProcedure(string storedProcedureName, string tableName)
		{
			string sql = "CREATE PROCEDURE " + StoredProcedureName + " (IN pLogDate DateTime,IN pMessage LONGTEXT, IN pAdditional LONGTEXT, IN pElapsedMilliseconds FLOAT,IN pLogLevel varchar(50),IN pMachineName varchar(100),IN pUserName varchar(100),IN pProcessName varchar(100),IN pCallingMethod varchar(255), IN pLineNumber varchar(100), IN pMaxEntries INT)";
			sql += "BEGIN";
			sql += " IF (pMaxEntries > 0)";
			sql += " THEN";
			sql += " BEGIN";
			// PREPARE/EXECUTE is used because LIMIT takes its count from the placeholder here, so
			// the value is first copied into the user variable @val.
			sql += " SET @val = pMaxEntries;";
			// TempTable is a temporary table, kept apart for each connection, and one that a
			// failure before DROP left behind is dropped first.
			sql += " DROP TEMPORARY TABLE IF EXISTS TempTable;";
			sql += " CREATE TEMPORARY TABLE TempTable(ID INT);";
			sql += " PREPARE STMT FROM 'Insert Into TempTable Select LogID From " + tableName + " order by LogID Desc LIMIT ?';";
			sql += " EXECUTE STMT USING @val;";
			sql += " SET @maxVal = (SELECT MAX(LogID) FROM " + tableName + ");";
			// Rows are deleted by id arithmetic rather than by count. For example, with a maximum
			// LogID of 100 and pMaxEntries 10, rows with LogID <= 91 go, leaving 92 to 100. The
			// insert then brings the total back to 10, provided the ids have no gaps.
			sql += " DELETE FROM " + tableName + " where LogID <= @maxVal - pMaxEntries + 1 and pMaxEntries > 0;";
			sql += " DROP TEMPORARY TABLE TempTable;";
			sql += " END;";
			sql += " END IF;";
			// LogID is left out so that AUTO_INCREMENT from CreateTable assigns it.
			sql += " INSERT INTO " + tableName + " (LogDate,Message,Additional,ElapsedMilliseconds,LogLevel,MachineName,UserName,ProcessName,CallingMethod,LineNumber) ";
			sql += "\tValues (pLogDate,pMessage,pAdditional,pElapsedMilliseconds,pLogLevel,pMachineName,pUserName,pProcessName,pCallingMethod,pLineNumber);";
			sql += " END;";
			ExecuteNonQuery(sql);
		}

		public bool TableExists(string tableName)
		{
			var cmd = new OdbcCommand("SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = ? AND table_name LIKE ?", _conn);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add("table_schema", OdbcType.VarChar).Value = ExtractDatabaseName(_conn.ConnectionString);
			cmd.Parameters.Add("table_name", OdbcType.VarChar).Value = tableName;
			
			var da = new OdbcDataAdapter(cmd);
			var ds = new DataSet();
			da.Fill(ds);
			return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
		}

		public void CreateTable(string tableName)
		{
			
			// LogID is an INT, so ids go on past MEDIUMINT's 8388607.
			var cmdTable = new OdbcCommand("CREATE TABLE " + tableName + " (LogID INT NOT NULL AUTO_INCREMENT," +
			                                "LogDate datetime NOT NULL ,Message LONGTEXT NOT NULL,Additional LONGTEXT NULL," +
			                                "ElapsedMilliseconds FLOAT NOT NULL ,LogLevel varchar(50) NOT NULL ,MachineName varchar(100) NOT NULL," +
			                                "UserName varchar(100) NOT NULL,ProcessName varchar(100) NOT NULL ,CallingMethod varchar(255) NULL," +
			                                "LineNumber varchar(100) NOT NULL ," +
			                                "PRIMARY KEY (LogID));", _conn);
			cmdTable.CommandType = CommandType.Text;
			cmdTable.ExecuteNonQuery();
		}

		private void ExecuteNonQuery(string sql)
		{
			var cmdTable = new OdbcCommand(sql, _conn);
			cmdTable.CommandType = CommandType.Text;
			cmdTable.ExecuteNonQuery();
		}

		/// <summary>
		/// Finds the first "DATABASE", matched in any case, and cuts at the next ";" or at the end
		/// of the string, then keeps what follows "=". For example, "Driver=x;Database=logs;Uid=u"
		/// gives "logs".
		/// </summary>
		private string ExtractDatabaseName(string connectionString)
		{
			string result = "";
			if (connectionString.ToUpper().Contains("DATABASE"))
			{
				result = connectionString.Substring(connectionString.ToUpper().IndexOf("DATABASE"));
				if (result.IndexOf(";") >= 0)
				{
					result = result.Substring(0, result.IndexOf(";"));
				}
				result = result.Substring(result.IndexOf("=") + 1);
			}
			return result;
		}

		public override void ClearTable(string tableName)
		{
			// TRUNCATE removes every row at once rather than deleting row by row, and in MySQL it
			// also resets the AUTO_INCREMENT counter, so new LogIDs start again from 1.
			var cmd = new OdbcCommand("Truncate Table " + tableName, _conn);
			cmd.CommandType = CommandType.Text;
			cmd.ExecuteNonQuery();
		}

	
	}
}
