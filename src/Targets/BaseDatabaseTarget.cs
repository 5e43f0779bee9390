using System;
using System.Data;

namespace WelroFen.Targets
{
	/// <summary>
	/// Base database target for other database based targets. Some properties are just so
	/// other code can parse them.
	/// </summary>
	[Serializable]
	public abstract class BaseDatabaseTarget : BaseTarget, ICloseConnection
	{
		#region Fields

		private string _connectionString;
		private string _tableName;
		private bool _initialized = false;
		private bool _setup = false;
		private int _maxEntries;

		#endregion

		#region Properties

		/// <summary>
		/// ADO.NET database connection
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public abstract IDbConnection Connection { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		protected BaseDatabaseTarget()
		{
			MaxEntries = Defaults.DefaultMaxLogEntries;
			TableName = "tblLog";
		}

		#endregion

		#region Methods

		/// <summary>
		/// Open the database connection
		/// </summary>
		/// <param name="connectionString">Connection string</param>
		public abstract void OpenConnection(string connectionString);

		/// <summary>
		/// Clear the log table.
		/// </summary>
		/// <param name="tableName">Table name</param>
		public abstract void ClearTable(string tableName);

		/// <summary>
		/// Insert a log record
		/// </summary>
		/// <param name="entry">Log entry</param>
		public abstract void InsertLogRecord(LogEntry entry);

		#region Properties

		/// <summary>
		/// Get/set the connection string
		/// </summary>
		public string ConnectionString
		{
			get
			{
				return _connectionString;
			}
			set
			{
				_connectionString = value;
				// Close the connection if it is open.
				CloseConnection();
				// The connection object is kept, so it takes the new string for its next open.
				if ( Connection != null ) Connection.ConnectionString = value;
				// Make sure to re-initialize next time a log statement comes in.
				_setup = false;
				_initialized = false;
			}
		}

		/// <summary>
		/// Get/set the table name
		/// </summary>
		public virtual string TableName
		{
			get
			{
				return _tableName;
			}
			set
			{
				_tableName = value;
				// Close the connection if it is open.
				CloseConnection();
				// Make sure to re-initialize next time a log statement comes in.
				_setup = false;
				_initialized = false;
			}
		}

		/// <summary>
		/// Get/set the max entries
		/// </summary>
		public int MaxEntries
		{
			get
			{
				return _maxEntries;
			}
			set
			{
				_maxEntries = value;
			}
		}

		#endregion

		/// <summary>
		/// Setup the database
		/// </summary>
		private void SetupDatabase()
		{
			// Table and procedure creation runs once per configuration and runs again after
			// ConnectionString or TableName changes, because both setters reset this flag.
			if ( !_setup )
			{
				AutoCreateTable();
				AutoCreateStoredProcedure();
				_setup = true;
			}
		}

		/// <summary>
		/// Will automatically create the table.
		/// </summary>
		private void AutoCreateTable()
		{
			// Auto creation only happens for subclasses that also implement IAutoSetupTable and
			// turn it on; otherwise the table must already exist.
			var target = this as IAutoSetupTable;
			if ( target != null )
			{
				if ( target.AutoCreateTable )
				{
					if ( !target.TableExists( TableName ) )
					{
						target.CreateTable( TableName );
					}
				}
			}
		}

		/// <summary>
		/// Will automatically create the stored procedure if it's not there.
		/// </summary>
		private void AutoCreateStoredProcedure()
		{
			// The procedure is created against the current TableName, so changing the table name
			// leads to a new existence check on the next write.
			var target = this as IAutoSetupStoredProcedure;
			if ( target != null )
			{
				if ( target.AutoCreateStoredProcedure )
				{
					if ( !target.StoredProcedureExists( target.StoredProcedureName ) )
					{
						target.CreateStoredProcedure( target.StoredProcedureName, TableName );
					}
				}
			}
		}

		/// <summary>
		/// Write entry to log
		/// </summary>
		/// <param name="entry">Log entry</param>
		/// <returns>True if logged</returns>
		public override bool LogMessage(LogEntry entry)
		{
			Initialize();
			OpenConnection();
			SetupDatabase();
			RollMaxEntries();
			InsertLogRecord( entry );
			return true;
		}

		/// <summary>
		/// Open the connection
		/// </summary>
		private void OpenConnection()
		{
			// A supplied Connection takes precedence; the connection string is only used while
			// Connection is null.
			if ( Connection != null )
			{
				if ( Connection.State == ConnectionState.Closed )
				{
					Connection.Open();
				}
			}
			else
			{
				OpenConnection( ConnectionString );
			}
		}

		/// <summary>
		/// Close connection
		/// </summary>
		public void CloseConnection()
		{
			if ( Connection != null && Connection.State == ConnectionState.Open )
			{
				Connection.Close();
			}
		}

		/// <summary>
		/// Will roll the maximum entries.
		/// </summary>
		private void RollMaxEntries()
		{
			// Trimming to MaxEntries is left to subclasses that implement IDatabaseRolling;
			// MaxEntries is only stored here.
			var target = this as IDatabaseRolling;
			if ( target != null )
			{
				target.RollMaxEntries();
			}
		}

		/// <summary>
		/// Clear the log
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();

			try
			{
				OpenConnection();
				SetupDatabase();
				ClearTable( TableName );
			}
			finally
			{
				CloseConnection();
			}
		}

		/// <summary>
		/// Perform basic initialization.
		/// </summary>
		protected void Initialize()
		{
			if ( _initialized ) return;
			
			if ( Connection == null && String.IsNullOrEmpty( ConnectionString ) )
			{
				throw new Exception( "Either Connection or the Connection string must be set" );
			}
			if ( String.IsNullOrEmpty( TableName ) )
			{
				throw new Exception( "Table name is missing" );
			}
			_initialized = true;
		}

		#endregion

	}

}
