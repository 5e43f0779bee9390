using System;
using System.IO;
using System.Text;
using System.Timers;
using WelroFen.Common;


namespace WelroFen.Targets
{
	/// <summary>
	/// A file based log target for FileLog derived logs
	/// </summary>
	[Serializable]
	public class BaseFileTarget : BaseTarget, ICloseConnection
	{
		#region Fields

		/// <summary>
		/// This is the buffer size
		/// </summary>
		private const int BUFFER_SIZE = 1000000;

		private FileStream _stream;
		private BinaryWriter _writer;
		private StreamReader _reader;
		private LogEntry _currentEntry;
		private string _currentLine;
		private char[] _header;
		private char[] _footer;
		private int _headerLength;
		private int _footerLength;
		private bool _connectionOpen;
		private string _logFilePath;
		private int _currentCount;
		private bool _archiving;

		private int _maxLogEntries;
		private RollingStyle _rollingStyle;
		private int _maxArchiveFiles;
		private int _fileRollingMaxSize;
		private RollingTimePeriod _fileRollingTimePeriod;
		private string _headerText;
		private string _footerText;
		private static readonly object _locker = new object();
		private DateTime _lastLogTime = DateTime.MinValue;
		private Timer _closeTimer;

		#endregion

		#region Properties

		/// <summary>
		/// The maximum log entries
		/// </summary>
		public int MaxLogEntries
		{
			get
			{
				return _maxLogEntries;
			}
			set
			{
				_maxLogEntries = value;
			}
		}

		/// <summary>
		/// The rolling type to perform in the event the file reaches its maximum size.
		/// </summary>
		public RollingStyle FileRollingStyle
		{
			get
			{
				return _rollingStyle;
			}
			set
			{
				_rollingStyle = value;
			}
		}

		/// <summary>
		/// The maximum number of archive files.
		/// </summary>
		public int FileRollingMaxArchiveFiles
		{
			get
			{
				return _maxArchiveFiles;
			}
			set
			{
				_maxArchiveFiles = value;
			}
		}

		/// <summary>
		/// The maximum file size.
		/// </summary>
		public int FileRollingMaxSize
		{
			get
			{
				return _fileRollingMaxSize;
			}
			set
			{
				_fileRollingMaxSize = value;
			}
		}

		/// <summary>
		/// The time period that applies to archives.
		/// </summary>
		public RollingTimePeriod FileRollingTimePeriod
		{
			get
			{
				return _fileRollingTimePeriod;
			}
			set
			{
				_fileRollingTimePeriod = value;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public BaseFileTarget()
		{
			LogFilePath = "Log" + Extension;
			Setup();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="path">Path</param>
		public BaseFileTarget(string path)
		{
			LogFilePath = path;
			Setup();		
		}

		/// <summary>
		/// Setup
		/// </summary>
		private void Setup()
		{
			MaxLogEntries = Defaults.DefaultMaxLogEntries;
			FileRollingStyle = Defaults.DefaultFileRollingStyle;
			FileRollingTimePeriod = Defaults.DefaultRollingTimePeriod;
			FileRollingMaxArchiveFiles = Defaults.DefaultFileRollingMaxArchiveFiles;
			Header = string.Empty;
			Footer = string.Empty;
			_currentCount = 0;
		}

		#endregion

		#region Methods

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
				CloseConnection();
			}
		}

		/// <summary>
		/// Log file path with its tags replaced
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		protected string LogFilePathExpanded
		{
			get
			{
				return Util.ReplaceFilePathTags( LogFilePath );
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
		/// Write entry to log
		/// </summary>
		/// <param name="entry">Log entry</param>
		/// <returns>True if logged</returns>
		public override bool LogMessage(LogEntry entry)
		{
			// The lock is static, so every file target in the process writes one at a time, and
			// the close timer takes the same lock.
			try
			{
				lock ( _locker ) {
					OpenConnection();
					_currentEntry = entry;
					ProcessHeaderAndFooter();
					WriteLogEntry();
					_currentCount++;
					// Only do one rolling, yet allow the timer thread to do it all.
					if ( this.NeedRolling(false)) {
						FileRolling();
					}
					this._lastLogTime = DateTime.Now;
					this.StartCloseTimer();
				}
			}
			catch ( IOException ioe )
			{
				if ( entry.InternalFailure )
				{
					// Don't record internal failure log entries for IO.
					return false;
				}
				// This matches on message text, so it only catches the sharing failure while the
				// runtime reports it in this wording.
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
			// Under the lock of the writes and the close timer, so the file is not deleted in use.
			lock ( _locker )
			{
				CloseConnection();
				if ( File.Exists( LogFilePathExpanded ) )
					File.Delete( LogFilePathExpanded );
			}
		}

		/// <summary>
		/// Clear archive files
		/// </summary>
		public void ClearArchiveFiles()
		{
			for ( var i = 1; i <= FileRollingMaxArchiveFiles; i++ )
			{
				if ( File.Exists( GetArchiveName( i ) ) )
					File.Delete( GetArchiveName( i ) );
			}
		}

		/// <summary>
		/// Close the log connection 
		/// </summary>
		public virtual void CloseConnection()
		{
			// The final roll happens here, before the streams are closed, because the discard
			// style needs the open reader and writer. The lock keeps a path change or ClearLog
			// from closing while the close timer does.
			lock ( _locker )
			{
				if ( _connectionOpen )
				{
					if ( this.NeedRolling( true ) ) {
						FileRolling();
					}
					_connectionOpen = false;
					_writer.Close();
					_stream.Close();
				}
			}
		}

		/// <summary>
		/// Open the file for logging.  Will setup the target if it's not setup..
		/// </summary>
		private void OpenConnection()
		{
			if ( LogFilePath.Length == 0 )
			{
				throw new ArgumentException( "LogFileName is blank for " + Extension );
			}
			if ( !_connectionOpen )
			{
				// Opening resets the entry count, so rolling by count only counts entries written
				// since this open.
				Initialize();
				bool created = !File.Exists( LogFilePathExpanded );
				_stream = new FileStream( LogFilePathExpanded, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, BUFFER_SIZE, false );
				// A file made again under an archived file's name may be given its creation time
				// by the file system, so a new file is stamped now for time rolling.
				if ( created ) File.SetCreationTime( LogFilePathExpanded, DateTime.Now );
				_writer = new BinaryWriter( _stream );
				_reader = new StreamReader( _stream );
				_connectionOpen = true;
			}
		}

		/// <summary>
		/// Initialize the target.
		/// </summary>
		private void Initialize()
		{
			_header = Header.ToCharArray();
			_footer = Footer.ToCharArray();
			// The writer writes UTF-8, so the lengths are counted in its bytes.
			_headerLength = Encoding.UTF8.GetByteCount( _header );
			_footerLength = Encoding.UTF8.GetByteCount( _footer );
			_currentCount = 0;
		}

		/// <summary>
		/// Switch on the rolling style.
		/// </summary>
		private void FileRolling()
		{
			switch ( FileRollingStyle )
			{
				case RollingStyle.ArchiveMaxLogEntries:
					ArchiveMaxEntries();
					break;
				case RollingStyle.DiscardMaxLogEntries:
					ProcessMaxEntries();
					break;
				case RollingStyle.ArchiveTimePeriod:
					ProcessArchiveTimePeriod();
					break;
				case RollingStyle.ArchiveSize:
					ProcessArchiveSize();
					break;
				case RollingStyle.NoRolling:
					break;
			}
		}

		/// <summary>
		/// Get the archive name
		/// </summary>
		/// <param name="revision">Revision file</param>
		/// <returns>File path</returns>
		private string GetArchiveName(int revision)
		{
			return string.Format( "{0}{1}-Archive-{2}{3}",
				Util.PathSlash( Util.ExtractPath( LogFilePathExpanded ) ),
				Path.GetFileNameWithoutExtension( LogFilePathExpanded ),
				revision,
				Extension );
		}

		/// <summary>
		/// This one just archives the files.
		/// </summary>
		private void ArchiveFiles()
		{
			// The flag stops CloseConnection from starting another roll while it is called from
			// inside this loop.
			_archiving = true;
			var file = FileRollingMaxArchiveFiles;
			while ( file >= 1 )
			{
				string srcFile;
				if ( file == 1 )
				{
					// The log has to be closed before it can be moved; the next write then reopens
					// a fresh file.
					CloseConnection();
					srcFile = LogFilePathExpanded;
				}
				else
				{
					srcFile = GetArchiveName( file - 1 );
				}

				var destFile = GetArchiveName( file );
				if ( File.Exists( destFile ) )
				{
					File.Delete( destFile );
				}

				if ( File.Exists( srcFile ) )
				{
					File.Move( srcFile, destFile );
				}
				file--;
			}
			_archiving = false;
		}

		/// <summary>
		/// Process archive size
		/// </summary>
		private void ProcessArchiveSize()
		{
			if ( !File.Exists( LogFilePathExpanded ) ) return;

			var info = new FileInfo( LogFilePathExpanded );

			if ( FileRollingMaxSize > 0 && info.Length > FileRollingMaxSize )
			{
				ArchiveFiles();
			}
		}
		
		/// <summary>
		/// Process archive time period
		/// </summary>
		private void ProcessArchiveTimePeriod()
		{
			if ( !File.Exists( LogFilePathExpanded ) ) return;

			var info = new FileInfo( LogFilePathExpanded );

			// Minute and hourly count elapsed time from file creation. The longer periods use
			// calendar boundaries of the creation date.
			var timeSpan = DateTime.Now - info.CreationTime;
			var date = info.CreationTime.Date;
			switch ( FileRollingTimePeriod )
			{
				case RollingTimePeriod.Minute:
					if ( timeSpan.TotalMinutes >= 1 )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Daily:
					if ( DateTime.Now > date.AddDays( 1 ) )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Hourly:
					if ( timeSpan.TotalHours >= 1 )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Weekly:
					if ( DateTime.Now > date.AddDays( 7 ) )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Monthly:
					var month = new DateTime( date.Year, date.Month, 1 );
					if ( DateTime.Now > month.AddMonths( 1 ) )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Quarterly:
					// The quarter starts at the first month of the creation date's quarter. For
					// example, creation in August gives July 1, and rolling happens after October
					// 1.
					var quarter = new DateTime( date.Year, ( ( date.Month - 1 ) / 3 ) * 3 + 1, 1 );
					if ( DateTime.Now > quarter.AddMonths( 3 ) )
					{
						ArchiveFiles();
					}
					break;
				case RollingTimePeriod.Yearly:
					var year = new DateTime( date.Year, 1, 1 );
					if ( DateTime.Now > year.AddYears( 1 ) )
					{
						ArchiveFiles();
					}
					break;
			}
		}

		/// <summary>
		/// Archive max entries
		/// </summary>
		private void ArchiveMaxEntries()
		{
			var maxEntries = MaxLogEntries;

			// This rolling method allows max entries to be infinite..
			if ( maxEntries <= 0 ) return;

			_reader.BaseStream.Position = 0;
			var contents = _reader.ReadToEnd();

			var index = contents.LastIndexOf( Environment.NewLine, contents.Length - 1 );

			// The search counts newlines from the end. With no footer the trailing unterminated
			// line counts as one, so the file is archived once more than maxEntries lines end in a
			// newline.
			var lines = HasFooter() ? 0 : 1;
			while ( index != -1 && lines < maxEntries )
			{
				lines++;
				index = contents.LastIndexOf( Environment.NewLine, index - 1 );
			}

			if ( index != -1 )
			{
				ArchiveFiles();
			}
		}
		
		/// <summary>
		/// Process max entries
		/// </summary>
		private void ProcessMaxEntries()
		{
			var maxEntries = MaxLogEntries;

			// This rolling method allows max entries to be infinite..
			if ( maxEntries <= 0 ) return;

			_reader.BaseStream.Position = 0;
			var contents = _reader.ReadToEnd();

			var index = contents.LastIndexOf( Environment.NewLine, contents.Length - 1 );

			var lines = HasFooter() ? 0 : 1;
			// Unlike archiving, this uses <=, so it finds the newline before the last maxEntries
			// lines and keeps only those.
			while ( index != -1 && lines <= maxEntries )
			{
				lines++;
				index = contents.LastIndexOf( Environment.NewLine, index - 1 );
			}

			if ( index != -1 )
			{
				// Now we have the end-of-the-line. The kept text is cut from the contents read, since
				// the index counts characters and not the file's bytes.
				var newContents = contents.Substring( index + Environment.NewLine.Length );
				// Going to close the stream so I can truncate the file, and rewrite it.
				_stream.Close();

				// Open a stream to truncate. (Won't be able to do this easily with StreamWriter).
				_stream = new FileStream( LogFilePathExpanded, FileMode.Truncate, FileAccess.ReadWrite, FileShare.Read, BUFFER_SIZE, false );

				// The OpenConnection won't see that the connection is closed.
				_writer = new BinaryWriter( _stream );
				_reader = new StreamReader( _stream );

				// The header is written again in front of the kept lines, because the cut removed
				// it along with the oldest entries.
				_writer.Write( string.Format( "{0}{1}", Header, newContents ).ToCharArray() );
				_writer.Flush();
			}
		}

		/// <summary>
		/// Writes the current line in front of the footer.
		/// </summary>
		private void WriteLogEntry()
		{
			ProcessLine();

			// Each entry overwrites the footer from where it starts, and the footer is then
			// written again after it, so the footer stays last. The offset is the footer's length
			// in bytes.
			_writer.Seek( -_footerLength, SeekOrigin.End );
			_writer.Write( CurrentLine.ToCharArray() );
			_writer.Write( _footer );
			_writer.Flush();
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
		private void ProcessHeaderAndFooter()
		{
			// The header and footer are written only while the file is shorter than the two
			// together. A file that already holds other content gets no header.
			if ( _stream.Length < _headerLength + _footerLength )
			{
				// just process the header if the footer is blank.
				_writer.Write( _header );
				_writer.Write( _footer );
				_writer.Flush();
			}
		}

		/// <summary>
		/// Start close timer.
		/// </summary>
		private void StartCloseTimer()
		{
			if ( this._closeTimer == null ) {
				this._closeTimer = new Timer();
				this._closeTimer.Elapsed += this.CloseTimerTick;
				this._closeTimer.Interval = 1000D; // one second
				this._closeTimer.Start();
			} else if ( ! this._closeTimer.Enabled ) {
				this._closeTimer.Enabled = true;
			}
		}

		/// <summary>
		/// Lets the archiving occur on close connection.
		/// </summary>
		private void CloseTimerTick(object source, ElapsedEventArgs e)
		{
			// The timer closes the file after a second without writes, which also runs the roll at
			// close time.
			lock ( _locker )
			{
				TimeSpan diff = DateTime.Now - _lastLogTime;
				// Could make this two seconds if needed to, but the timer itself is probably not accurate to
				// milliseconds.
				if ( diff.TotalSeconds >= 1 )
				{
					CloseConnection();
					this._closeTimer.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Has footer?
		/// </summary>
		/// <returns>True if there is a footer</returns>
		private bool HasFooter()
		{
			if ( _footer != null && _footer.Length > 0 )
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Is it time to roll?
		/// </summary>
		/// <param name="isCloseConnection">Is this logic in the close connection?</param>
		/// <returns>Do the rolling logic..</returns>
		private bool NeedRolling(bool isCloseConnection) {
			// Don't want to try and archive if there are no files to archive.
			if ( isCloseConnection && _archiving ) {
				return false;
			}
			// Size and period styles check on every write and every close, because they read the
			// file each time.
			if ( FileRollingStyle == RollingStyle.ArchiveSize || FileRollingStyle == RollingStyle.ArchiveTimePeriod ) {
				return true;
			}
			if ( isCloseConnection ) {
				return ( this._currentCount > MaxLogEntries );
			}
			return ( this._currentCount > ( MaxLogEntries * 2 ) );
		}

		#region File System Accessors

		/// <summary>
		/// Does the file exist?
		/// </summary>
		/// <param name="path">Relative file path</param>
		/// <returns>True if the file exists</returns>
		public bool FileExists(string path)
		{
			return File.Exists( path );
		}

		/// <summary>
		/// Get the file bytes.
		/// </summary>
		/// <param name="path">Relative file path</param>
		/// <returns>Bytes for the file</returns>
		public byte[] GetFileBytes(string path)
		{
			return File.ReadAllBytes( path );
		}

		#endregion

		#endregion

	}
}
