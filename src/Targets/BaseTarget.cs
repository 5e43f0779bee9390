/*
 * Abstract base for log targets: it keeps the level, formats, filter strings and entry count a
 * target is set up with, and sends each entry either straight to the subclass's LogMessage or to a
 * wrapper, according to Mode. LogMessageEntry is the entry point: in Synchronous mode it calls
 * LogMessage under one lock shared by all targets, while Buffered and Asynchronous modes go
 * through a wrapper created on first use and kept afterwards. FormatMessage builds the output text
 * by replacing placeholders in MessageFormat with entry values, passing most of them through
 * ProcessField, which escapes them for the XML and CSV layouts. The XmlInclude list lets
 * XmlSerializer handle these target types through a BaseTarget reference.
 */
namespace WelroFen.Targets
{
    using System;
    using System.Text;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents the base of the targets ,  you may not use this directly , instead use one of the targets that inherit it
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(OdbcTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(AzureTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(WpfRichTextboxTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(MessageBoxTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(IsolatedXmlTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(MemoryStreamTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(Log4ViewUdpTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(NullTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(PerfCounterTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(XmlLog4jTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(AspTraceTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(BinaryFileTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(ChainSawTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(ColoredConsoleTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(ConsoleTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(CsvTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(DataTableTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(EmailTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(EventLogTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(FileTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(HtmlTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(IsolatedCsvTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(IsolatedFileTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(IsolatedHtmlTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(UdpTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(MsmqTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(NLogViewerTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(XmlTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(TelnetTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(ResponseWriteTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(RichTextboxTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(StringBuilderTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(TcpIpTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(TextboxTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(TraceTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(OracleTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(WebserviceTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(WpfTextboxTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(MsAccessTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(MySqlTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(SqlServerTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(OleDbTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(SqLiteTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(FirebirdTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(DebugTarget))]
    [System.Xml.Serialization.XmlInclude(typeof(HttpPostTarget))]
    public abstract class BaseTarget : ITarget
    {
        // The epoch for %MillisecondsSince1970%; DateTime subtraction compares ticks only, so
        // subtracting it from a UTC time gives the time elapsed since that epoch in UTC.
        private static readonly DateTime _date1970 = new DateTime(1970, 1, 1);
        #region Fields (6) 

        // this is used to synchronize all the synchronous targets
        private static object _locker = new object();

        // it is too bad but we need this storage because we can't create wrappers on the fly
        // we decided to trade little memory for CPU cycles

        private BufferedWrapper _bufferedWrapper;

        // Stays null until Asynchronous mode is first used or flushed, which is why QueueLength
        // and Dispose check it for null.
        private AsyncWrapper _asyncWrapper;

        // indicates whether the wrapper has been already initialized
        private bool _wrapperInitialized;

        // Backing field for Mode; all writes go through the Mode setter so that
        // _wrapperInitialized is reset along with it.
        private LoggingMode _loggingMode;
        private bool _disposed;
        private string _name;
        private string _assemblyNameFilter;
        private string _namespaceFilter;
        private string _classNameFilter;
        private string _methodNameFilter;
        private string _threadNameFilter;
        private string _userNameFilter;
        private string _machineNameFilter;
        // Set to true by any filter setter given a non-empty value; nothing in this class sets it
        // back to false, so it stays true after a filter is later cleared.
        private bool _anyFilters;
        #endregion Fields 

        #region Constructors (1) 

        // Initialize runs before any subclass constructor body, so a subclass starts with the
        // defaults in place and can overwrite them.
        protected BaseTarget()
        {
            Initialize();
        }

        /// <summary>
        /// Initializes with default values
        /// </summary>
        private void Initialize()
        {
            MinimumLevel = LoggingLevel.DEBUG;
            MessageFormat = Defaults.DefaultMessageFormat;
            DateFormat = Defaults.DefaultDateFormat;
            LogCount = 0;
            // Assigned through the setter, which also clears _wrapperInitialized, so the first
            // LogMessageEntry builds the wrapper the mode needs.
            Mode = Defaults.DefaultLoggingMode;
            // BufferSize is copied into the buffered wrapper only when that wrapper is created, so
            // a later change must come before the first buffered write or Flush to take effect.
            BufferSize = Defaults.DefaultBufferSize;
        }
        #endregion Constructors 

        #region Properties (14) 

        internal virtual int QueueLength
        {
            // Reports zero when no asynchronous wrapper exists yet, for example for a target that
            // has only logged synchronously.
            get { return _asyncWrapper != null ? _asyncWrapper.QueueLength : 0; }
        }

        public virtual LoggingMode Mode
        {
            get
            {
                return _loggingMode;
            }
            set
            {
                _loggingMode = value;
                // Clearing the flag makes the next LogMessageEntry run InitializeWrappers again,
                // so switching from Synchronous to Asynchronous creates the async wrapper before
                // it is used; a wrapper created earlier is reused as it is.
                _wrapperInitialized = false;
            }
        }

        public virtual string MessageFormat { get; set; }

        public virtual string DateFormat { get; set; }

        /// <summary>
        /// The name of the target.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // Null or an empty string throws NoNullAllowedException, so once set a target
                // always has a non-empty name, which is also what %LoggerName% prints.
                if (string.IsNullOrEmpty(value)) throw new System.Data.NoNullAllowedException("Target Name cannot be null or empty");

                _name = value;
            }
        }

        public virtual LoggingLevel MinimumLevel { get; set; }

        public virtual string AssemblyNameFilter
        {
            get
            {
                return _assemblyNameFilter;
            }
            set
            {
                _assemblyNameFilter = value;
                // A null or empty value is stored as given but leaves _anyFilters unchanged; the
                // other filter setters below follow the same rule.
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string NamespaceFilter
        {
            get
            {
                return _namespaceFilter;
            }
            set
            {
                _namespaceFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string ClassNameFilter
        {
            get
            {
                return _classNameFilter;
            }
            set
            {
                _classNameFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string MethodNameFilter
        {
            get
            {
                return _methodNameFilter;
            }
            set
            {
                _methodNameFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string ThreadNameFilter
        {
            get
            {
                return _threadNameFilter;
            }
            set
            {
                _threadNameFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string UserNameFilter
        {
            get
            {
                return _userNameFilter;
            }
            set
            {
                _userNameFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        public virtual string MachineNameFilter
        {
            get
            {
                return _machineNameFilter;
            }
            set
            {
                _machineNameFilter = value;
                if (!string.IsNullOrEmpty(value)) _anyFilters = true;
            }
        }

        /// <summary>
        /// Used to determine if filters are assigned or not , used for optimization.
        /// </summary>
        [XmlIgnore]
        public bool AnyFilters
        {
            // True once any of the seven filter setters has received a non-empty value.
            get { return _anyFilters; }
        }

        [XmlIgnore]
        public virtual long LogCount { get; internal set; }

        internal ILog ParentLog { get; set; }
        #endregion Properties 

        #region Methods (15) 

        // Public Methods (3) 

        public void Dispose()
        {
            // Runs the managed cleanup path; a second call finds _disposed set and does no cleanup
            // again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract bool LogMessage(LogEntry entry);

        public int BufferSize { get; set; }

        /// <summary>
        /// Cleans up all managed and unmanaged resources held by this instance
        /// </summary>
        /// <param name="disposing">
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Only a target that has been used in Asynchronous mode has a wrapper here;
                    // the buffered wrapper is not touched.
                    if (_asyncWrapper != null)
                        _asyncWrapper.ClearQueue();

                    // Targets that implement ICloseConnection have their connection closed; any
                    // other target skips this step.
                    var connection = this as ICloseConnection;

                    if (connection != null)
                    {
                        connection.CloseConnection();
                    }

                }
            }
            // Set whether disposing is true or false, so any later call skips the cleanup block.
            _disposed = true;
        }

        internal bool LogMessageEntry(LogEntry entry)
        {
            // Wrappers are built lazily on the first entry and again after every Mode change.
            if (!_wrapperInitialized)
            {
                InitializeWrappers();
                _wrapperInitialized = true;
            }
            switch (Mode)
            {
                case LoggingMode.Synchronous:


                    // _locker is static, so synchronous writes to different targets run one at a
                    // time; the lock is released on return even if LogMessage throws.
                    lock (_locker)
                    {
                        // for sync mode we go directly
                        return LogMessage(entry);
                    }


                case LoggingMode.Buffered:
                    // The wrapper exists here because InitializeWrappers ran for Buffered mode at
                    // the top of this method.
                    return _bufferedWrapper.LogMessage(entry);

                case LoggingMode.Asynchronous:
                    return _asyncWrapper.LogMessage(entry);

                default:
                    // Any value not handled above, such as an integer cast to LoggingMode outside
                    // the named values, ends here.
                    throw new NotSupportedException("Mode not supported " + Mode);
            }

        }

        /// <summary>
        /// Initializes the wrappers based on the Mode property
        /// This needs to be called only once.  
        /// </summary>
        private void InitializeWrappers()
        {
            // Synchronous mode needs no wrapper, so nothing is created for it.
            switch (Mode)
            {

                case LoggingMode.Buffered:
                    InitializeBufferedWrapper();
                    break;
                case LoggingMode.Asynchronous:
                    InitializeAsyncWrapper();
                    break;
            }
        }

        /// <summary>
        /// Initializes the asynchronous wrapper.
        /// </summary>
        private void InitializeAsyncWrapper()
        {
            // The null check keeps one async wrapper per target across mode switches and across
            // the repeated calls made by Flush.
            if (_asyncWrapper == null)
            {
                // create async wrapper only when needed
                _asyncWrapper = new AsyncWrapper(this);
            }
        }

        /// <summary>
        /// Initializes the buffered wrapper.
        /// </summary>
        private void InitializeBufferedWrapper()
        {
            if (_bufferedWrapper == null)
            {
                _bufferedWrapper = new BufferedWrapper(this);
                // The only place BufferSize reaches the wrapper.
                _bufferedWrapper.BufferSize = BufferSize;
            }
        }

        /// <summary>
        /// Clears the log. Used by AsyncWrapper to notify the target that 
        /// queue has been cleared. It should be overridden by descendants.
        /// </summary>
        public virtual void ClearLog()
        {
            // Overrides such as AspTraceTarget.ClearLog call this first and then clear their own
            // storage.
            LogCount = 0;
        }

        public virtual void Flush()
        {
            // Called on every flush instead of checking _wrapperInitialized; the null checks make
            // repeat calls cheap and make sure the wrapper exists even if nothing has been logged.
            // In Synchronous mode there is nothing to flush.
            InitializeWrappers();
            switch (Mode)
            {
                case LoggingMode.Buffered:
                    _bufferedWrapper.Flush();
                    break;
                case LoggingMode.Asynchronous:
                    _asyncWrapper.Flush();
                    break;
            }
        }



        /// <summary>
        /// Formats the message.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public string FormatMessage(LogEntry entry)
        {
            // Twice the format length is only an initial capacity; the builder grows if the values
            // are longer.
            StringBuilder sb = new StringBuilder(MessageFormat.Length * 2);

            sb.Append(MessageFormat);
            // Each Replace acts on the whole builder: a placeholder the format lacks changes
            // nothing, and every occurrence of one that appears is replaced.
            sb.Replace("%Indent%", GetStackIndent(entry));
            sb.Replace("%Message%", ProcessField(entry.Message));
            // No culture is given, so LogDate and LastLogTime are written with DateFormat in the
            // current culture.
            sb.Replace("%LogTime%", ProcessField(entry.LogDate.ToString(DateFormat)));
            sb.Replace("%LastLogTime%", ProcessField(entry.LastLogTime.ToString(DateFormat)));
            // Invariant culture keeps the decimal separator a period, so 1.5 is written "1.5" on
            // every machine.
            sb.Replace("%TotalMilliseconds%", ProcessField(entry.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            sb.Replace("%TotalSeconds%", ProcessField(entry.ElapsedSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            sb.Replace("%LogLevel%", ProcessField(entry.Level.ToString()));
            sb.Replace("%MachineName%", ProcessField(entry.MachineName));
            sb.Replace("%CurrentAppDomain%", ProcessField(entry.CurrentAppDomain));
            sb.Replace("%UserName%", ProcessField(entry.UserName));
            sb.Replace("%ProcessName%", ProcessField(entry.ProcessName));
            sb.Replace("%AssemblyName%", ProcessField(entry.AssemblyName));
            sb.Replace("%Namespace%", ProcessField(entry.Namespace));
            sb.Replace("%CallingMethod%", ProcessField(entry.CallingMethod));
            sb.Replace("%ClassName%", ProcessField(entry.ClassName));
            sb.Replace("%MethodName%", ProcessField(entry.MethodName));
            sb.Replace("%FileName%", ProcessField(entry.FileName));
            sb.Replace("%Additional%", ProcessField(entry.AdditionalData));
            sb.Replace("%LineNumber%", ProcessField(entry.LineNumber));
            // The stack trace is taken when FormatMessage runs, on the calling thread, not when
            // the entry was created.
            sb.Replace("%StackTrace%", ProcessField(System.Environment.StackTrace));
            sb.Replace("%LoggerName%", ProcessField(Name));

            // The epoch value is computed only when the format asks for it; for a LogDate 1.5
            // seconds past the epoch in UTC it prints 1500, and the cast to long drops any
            // fraction of a millisecond.
            if (MessageFormat.Contains("%MillisecondsSince1970%"))
            {
                TimeSpan ts = entry.LogDate.ToUniversalTime() - _date1970;
                sb.Replace("%MillisecondsSince1970%", ((long)ts.TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (MessageFormat.Contains("%8601DateFormat%"))
            {
                // Written with seven fractional digits and the UTC offset, for example ending in
                // ".1234567+02:00", and not passed through ProcessField.
                sb.Replace("%8601DateFormat%", entry.LogDate.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
            }

            // With no binary data or an empty array, the literal text %Attachment% stays in the
            // output.
            if (MessageFormat.Contains("%Attachment%") && entry.BinaryData!=null && entry.BinaryData.Length>0)
            {
                sb.Replace("%Attachment%", ProcessField(Convert.ToBase64String(entry.BinaryData)));
            }

            // Done last and outside ProcessField, so the new lines are never escaped for the XML
            // or CSV layouts.
            sb.Replace("%NewLine%", System.Environment.NewLine);

            return sb.ToString();
        }

        protected virtual string ProcessField(string field)
        {
            // Escaping is chosen by exact string equality with the layout constants, so a format
            // that differs from them in any character gets no escaping.
            if (MessageFormat == MessageFormatList.XmlLog4jLayout
                || MessageFormat == MessageFormatList.XmlLog4NetLayout)
                return Common.Util.ReplaceXMLCharacters(field);

            if (MessageFormat == MessageFormatList.CsvFormat)
                return Common.Util.EscapeCsvCharacters(field);

            return field;
        }

        private static string GetStackIndent(LogEntry entry)
        {
            // Four spaces per indent level: StackIndent 3 gives 12 spaces, and 0 gives an empty
            // string.
            return entry.StackIndent == 0 ? string.Empty : string.Empty.PadRight(entry.StackIndent * 4, ' ');
        }
        #endregion Methods 
    }
}
