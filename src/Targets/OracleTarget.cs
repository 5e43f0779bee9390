/*
 * Writes log entries to an Oracle database over OLE DB by calling a stored procedure once per
 * entry. A single OleDbConnection, created or reopened by OpenConnection, is shared by every
 * command. CreateTable builds the table under its upper-cased name and then makes sure a sequence
 * named AUTONUM_ plus that name exists; the procedure written by CreateStoredProcedure draws each
 * new LogID from that sequence. The existence checks read the current user's dictionary views
 * user_tables and user_objects, and the procedure name is recomputed whenever TableName is set.
 */
using System;
using System.Data;
using System.Data.OleDb;
namespace WelroFen.Targets
{
	[Serializable]
	public class OracleTarget : BaseDatabaseTarget, IAutoSetupTable, IAutoSetupStoredProcedure
	{
		#region private members

		/// <summary>
		/// The connection shared by all commands here; it is set by OpenConnection or through the
		/// Connection property.
		/// </summary>
		private OleDbConnection _conn = null;

		#endregion

		#region IAutoSetupTable members

		/// <summary>
		/// Gets and sets the SP name
		/// </summary>
		public string StoredProcedureName { get; set; }

		/// <summary>
		/// Gets and sets if the stored procedure should be automatically created
		/// </summary>
		public bool AutoCreateStoredProcedure { get; set; }

		/// <summary>
		/// Gets and sets if the table should be created automatically
		/// </summary>
		public bool AutoCreateTable { get; set; }

		#endregion

		#region Overrides
		/// <summary>
		/// Gets and sets the table name and updates the stored procedure name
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
				// The name is built entirely in upper case, such as SPINSERTLOGS, which lets
				// StoredProcedureExists compare it against user_objects without upper-casing it
				// again.
				StoredProcedureName = "SPINSERT" + TableName.ToUpper();
			}
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of type OracleTarget
		/// </summary>
		public OracleTarget()
		{
			Name = "OracleTarget";
			AutoCreateStoredProcedure = true;
			AutoCreateTable = true;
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
				// Only an OleDbConnection can be assigned; any other connection type fails the
				// cast.
				_conn = (OleDbConnection)value;
			}
		}



		/// <summary>
		/// Opens a connection using a specified connection string
		/// </summary>
		/// <param name="connectionString">The connection string to use</param>
		public override void OpenConnection(string connectionString)
		{
			// The connection string matters only when no connection exists yet. An existing
			// connection is reopened only from the Closed state.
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
		/// Inserts a new log record into the table by calling the stored procedure
		/// </summary>
		/// <param name="entry">The log entry to insert</param>
		public override void InsertLogRecord(LogEntry entry)
		{
			// OLE DB binds parameters by position, so the order below must match the procedure's
			// parameter list from CreateStoredProcedure.
			OleDbCommand cmd = new OleDbCommand(StoredProcedureName, _conn);
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add("pLogDate", OleDbType.Date).Value = entry.LogDate;
			cmd.Parameters.Add("pMessage", OleDbType.VarChar).Value = entry.Message;
			cmd.Parameters.Add("pAdditional", OleDbType.VarChar).Value = entry.AdditionalData;
			cmd.Parameters.Add("pElapsedMilliseconds", OleDbType.Numeric).Value = entry.ElapsedMilliseconds;
			cmd.Parameters.Add("pLogLevel", OleDbType.VarChar).Value = entry.Level;
			cmd.Parameters.Add("pMachineName", OleDbType.VarChar).Value = entry.MachineName;
			cmd.Parameters.Add("pUserName", OleDbType.VarChar).Value = entry.UserName;
			cmd.Parameters.Add("pProcessName", OleDbType.VarChar).Value = entry.ProcessName;
			cmd.Parameters.Add("pCallingMethod", OleDbType.VarChar).Value = entry.CallingMethod;
			cmd.Parameters.Add("pLineNumber", OleDbType.VarChar).Value = entry.LineNumber;
			// pMaxEntries drives the trim inside the procedure, which deletes old rows only when
			// this value is greater than zero.
			cmd.Parameters.Add("pMaxEntries", OleDbType.Numeric).Value = MaxEntries;
			using (cmd) cmd.ExecuteNonQuery();
		}

		public bool TableExists(string tableName)
		{
			OleDbCommand cmd = new OleDbCommand("select table_name from user_tables where table_name like ?", _conn);
			cmd.CommandType = CommandType.Text;
			// Oracle stores unquoted names in upper case, so the name is upper-cased to match the
			// entries in user_tables.
			cmd.Parameters.Add("table_name", OleDbType.VarChar).Value = tableName.ToUpper();
			OleDbDataAdapter da = new OleDbDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds);
			return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
		}

		public void CreateTable(string tableName)
		{
			// LogID has no default of its own; its values come from the AUTONUM_ sequence that
			// CheckSequence creates just after this statement.
			OleDbCommand cmdTable = new OleDbCommand("CREATE TABLE " + tableName.ToUpper() + " (LogID NUMBER(38) PRIMARY KEY NOT NULL , "
			                                         +
			                                         "LogDate Date NOT NULL , Message CLOB NOT NULL, Additional CLOB NULL, "
			                                         +
			                                         " ElapsedMilliseconds NUMBER NOT NULL , LogLevel varchar2(50) NOT NULL , MachineName varchar2(100) NOT NULL, UserName varchar2(100) NOT NULL ," +
			                                         "\tProcessName varchar2(100) NOT NULL , CallingMethod varchar2(255) NULL, LineNumber varchar2(100) NOT NULL )", _conn);
			cmdTable.CommandType = CommandType.Text;
			cmdTable.ExecuteNonQuery();
			CheckSequence(tableName);
		}

		public bool StoredProcedureExists(string storedProcedureName)
		{
			// user_objects covers every object type, so any object that has this name, not just a
			// procedure, makes the result true.
			OleDbCommand cmd = new OleDbCommand("select * from user_objects where object_name like ?", _conn);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add("object_name", OleDbType.VarChar).Value = storedProcedureName;
			OleDbDataAdapter da = new OleDbDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds);
			return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
		}

		public void CreateStoredProcedure(string storedProcedureName, string tableName)
		{
			string sql = "CREATE PROCEDURE " + storedProcedureName + "\r\n" +
							"(pLogDate DATE,pMessage CLOB,pAdditional CLOB,pElapsedMilliseconds NUMBER,pLogLevel varchar2,pMachineName varchar2,pUserName varchar2,pProcessName varchar2,pCallingMethod varchar2,pLineNumber varchar2,pMaxEntries NUMBER)\r\nIS\r\n";
			sql += "BEGIN\r\n";
			// Trims by id range. For example, with a maximum LogID of 100 and pMaxEntries 10, ids
			// up to 91 are deleted, and the following insert brings the total back to 10 when the
			// ids are contiguous.
			sql += "\tdelete from " + tableName + " where LogID <= (select max(LogID) from " + tableName + ") - pMaxEntries + 1 and pMaxEntries > 0;\r\n";
			sql += "\tINSERT INTO " + tableName.ToUpper() + "(LogID,LogDate,Message,Additional,ElapsedMilliseconds,LogLevel,MachineName,UserName,ProcessName,CallingMethod,LineNumber)\r\n";
			// Each insert takes the next value of the AUTONUM_ sequence as its LogID.
			sql += "\tVALUES(AUTONUM_" + tableName.ToUpper() + ".nextval,pLogDate,pMessage,pAdditional,pElapsedMilliseconds,pLogLevel,pMachineName,pUserName,pProcessName,pCallingMethod,pLineNumber);\r\n";
			sql += "END;\r\n";
			OleDbCommand cmdSp = new OleDbCommand(sql, _conn);
			cmdSp.CommandType = CommandType.Text;
			cmdSp.ExecuteNonQuery();
		}

		/// <summary>
		/// Creates the AUTONUM_ sequence only when no object with that name exists; an existing one
		/// is left as it is.
		/// </summary>
		private void CheckSequence(string tableName)
		{
			OleDbCommand cmd = new OleDbCommand("select * from user_objects where object_name like ?", _conn);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add("object_name", OleDbType.VarChar).Value = "AUTONUM_" + tableName.ToUpper();
			OleDbDataAdapter da = new OleDbDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds);
			if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
			{
			}
			else
			{
				// CACHE 20 has Oracle preallocate 20 values in memory, so LogIDs can skip numbers,
				// which the id-based trim in the procedure tolerates.
				string sql = "CREATE SEQUENCE AUTONUM_" + tableName.ToUpper() + " MINVALUE 1 MAXVALUE 99999999999999999999999999 START WITH 1 INCREMENT BY 1 CACHE 20";
				cmd = new OleDbCommand(sql, _conn);
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
			}
		}

		#region Overrides of BaseDatabaseTarget

		/// <summary>
		/// Clears a table of all entries
		/// </summary>
		/// <param name="tableName">The table name to clear</param>
		public override void ClearTable(string tableName)
		{
			// TRUNCATE removes all rows but leaves the AUTONUM_ sequence untouched, so new LogIDs
			// continue from where the sequence stopped.
			OleDbCommand cmd = new OleDbCommand("Truncate Table " + tableName, _conn);
			cmd.CommandType = CommandType.Text;
			cmd.ExecuteNonQuery();
		}

		#endregion
	}
}
