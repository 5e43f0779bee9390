using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

namespace WelroFen.Targets
{
	/// <summary>
	/// A file based log target writing to isolated storage
	/// </summary>
	[Serializable]
	public class BaseIsolatedFileTarget : BaseTarget, ICloseConnection
	{

		#region Fields

		/// <summary>
		/// The store is per user and per application domain, so the same LogFilePath in another
		/// domain or for another user points to a different file.
		/// </summary>
		readonly IsolatedStorageFile _store = IsolatedStorageFile.GetUserStoreForDomain();
		private LogEntry _currentEntry;
		private char[] _header;
		private char[] _footer;
		private int _headerLength;
		private int _footerLength;
		private bool _connectionOpen;
		private IsolatedStorageFileStream _fileStream;
		private string _currentLine;
		private string _logFilePath;
		private string _headerText;
		private string _footerText;

		#endregion

		#region Properties

		/// <summary>
		/// Current log entry.
		/// </summary>
		public LogEntry CurrentEntry
		{
			get
			{
				return _currentEntry;
			}
		}

		/// <summary>
		/// Current log file line.  For the timer thread.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		protected string CurrentLine
		{
			get
			{
				return _currentLine;
			}
			set
			{
				_currentLine = value;
			}
		}

		/// <summary>
		/// Log file path
		/// </summary>
		public string LogFilePath
		{
			get
			{
				return _logFilePath;
			}
			set
			{
				_logFilePath = value;
			}
		}

		/// <summary>
		/// Extension to use
		/// </summary>
		protected virtual string Extension
		{
			get
			{
				return ".txt";
			}
		}

		/// <summary>
		/// Header of log file
		/// </summary>
		public string Header
		{
			get
			{
				return _headerText;
			}
			set
			{
				_headerText = value;
			}
		}

		/// <summary>
		/// Footer of log file
		/// </summary>
		public string Footer
		{
			get
			{
				return _footerText;
			}
			set
			{
				_footerText = value;
			}
		}

		/// <summary>
		/// Get the connection open status
		/// </summary>
		public bool ConnectionOpen
		{
			get
			{
				return _connectionOpen;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public BaseIsolatedFileTarget()
		{
			Setup();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="path">Path</param>
		public BaseIsolatedFileTarget(string path)
		{
			LogFilePath = path;
			Setup();
		}

		/// <summary>
		/// Setup
		/// </summary>
		private void Setup()
		{
			Header = String.Empty;
			Footer = String.Empty;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Write entry to log
		/// </summary>
		/// <param name="entry">Log entry</param>
		/// <returns>True if logged</returns>
		public override bool LogMessage(LogEntry entry)
		{
			try
			{
				_currentEntry = entry;
				OpenConnection();
				ProcessHeaderAndFooter();
				WriteLogEntry();
			}
			catch ( IOException ioe )
			{
				if ( entry.InternalFailure )
				{
					// Don't record internal failure log entries for IO.
					return false;
				}
				if ( ioe.Message.IndexOf( "cannot access the file" ) >= 0 )
				{
					return false;
				}
				throw;
			}
			catch ( Exception )
			{
				if ( entry.InternalFailure )
				{
					// Don't record internal failure log entries for IO.
					return false;
				}
				throw;
			}
			return true;
		}

		/// <summary>
		/// Clear the log
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();
			// The stream is closed first so the store can delete the file.
			CloseConnection();
			// Can't use File.Delete because this is isolated.
			if ( FileExists( LogFilePath ) )
				_store.DeleteFile( LogFilePath );
		}

		/// <summary>
		/// Close the log connection 
		/// </summary>
		public void CloseConnection()
		{
			if ( _connectionOpen )
			{
				_connectionOpen = false;
				_fileStream.Close();
			}
		}

		/// <summary>
		/// Open the file for logging.  Will setup the target if it's not setup..
		/// </summary>
		private void OpenConnection()
		{
			// A null LogFilePath throws NullReferenceException here rather than ArgumentException;
			// the parameterless constructor never sets the path.
			if ( LogFilePath.Length == 0 )
			{
				throw new ArgumentException( "LogFileName is blank for " + Extension );
			}
			if ( !_connectionOpen )
			{
				Initialize();
				// Unlike the plain file target, this target has no rolling, no close timer and no
				// lock, and it stays open until CloseConnection or ClearLog.
				_fileStream = new IsolatedStorageFileStream( LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, _store );
				_connectionOpen = true;
			}
		}

		/// <summary>
		/// Initialize the target
		/// </summary>
		protected virtual void Initialize()
		{
			_header = Header.ToCharArray();
			_footer = Footer.ToCharArray();
			// Header and footer are written as UTF-8, so the lengths are counted in its bytes.
			_headerLength = Encoding.UTF8.GetByteCount( _header );
			_footerLength = Encoding.UTF8.GetByteCount( _footer );
		}

		/// <summary>
		/// Writes the current line in front of the footer.
		/// </summary>
		protected virtual void WriteLogEntry()
		{
			ProcessLine();

			// The seek goes back over the footer's UTF-8 bytes.
			_fileStream.Seek( -_footerLength, SeekOrigin.End );
			_fileStream.Write( Encoding.UTF8.GetBytes( CurrentLine ), 0, Encoding.UTF8.GetByteCount( CurrentLine ) );
			_fileStream.Write( Encoding.UTF8.GetBytes( _footer ), 0, Encoding.UTF8.GetByteCount( _footer ) );
		}

		/// <summary>
		/// This method is overridden in derived classes.
		/// </summary>
		protected virtual void ProcessLine()
		{
			
		}

		/// <summary>
		/// If there is a header, it will process the file accordingly.  This
		/// will write a header to a blank file.
		/// </summary>
		protected virtual void ProcessHeaderAndFooter()
		{
			// The existence check runs after the stream has opened the file with OpenOrCreate, so
			// the length test is the one that decides.
			if ( !FileExists( LogFilePath ) || _fileStream.Length < _headerLength + _footerLength )
			{
				// have to handle string to bytes differently for these isolated stores
				_fileStream.Write( Encoding.UTF8.GetBytes( _header ), 0, Encoding.UTF8.GetByteCount( _header ) );
				_fileStream.Write( Encoding.UTF8.GetBytes( _footer ), 0, Encoding.UTF8.GetByteCount( _footer ) );
			}
		}

		#region File System Accessors

		/// <summary>
		/// Does the file exist?
		/// </summary>
		/// <param name="path">Relative file path</param>
		/// <returns>True if the file exists</returns>
		public bool FileExists(string path)
		{
			// GetFileNames takes a search pattern, so wildcard characters in the path can match
			// other files.
			return _store.GetFileNames( path ).Length > 0;
		}

		/// <summary>
		/// Get the file bytes.
		/// </summary>
		/// <param name="path">Relative file path</param>
		/// <returns>Bytes for the file</returns>
		public byte[] GetFileBytes(string path)
		{
			// Reading opens the log and leaves it open, and the position stays at the end of the
			// data read. A single Read call is assumed to fill the whole buffer.
			OpenConnection();
			var fileBytes = new byte[_fileStream.Length];
			_fileStream.Seek( 0, SeekOrigin.Begin );
			_fileStream.Read( fileBytes, 0, (int) _fileStream.Length );
			return fileBytes;
		}

		#endregion

		#endregion

	}
}
