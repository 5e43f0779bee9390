using System;
using System.Diagnostics;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes errors to a Microsoft EventLog
    /// </summary>
    [Serializable]
    public class EventLogTarget : BaseTarget, ICloseConnection
    {
        /// <summary>
        /// Represents a Microsoft Windows event log
        /// </summary>
        private EventLog _eventLogger;

        /// <summary>
        /// Represents the default event log.
        /// </summary>
        private const string DEFAULT_LOG_NAME = "Application";

        private string _eventLogName;
        private string _eventLogSource;

        /// <summary>
        /// Gets or sets the name of the log to write messages to
        /// </summary>
        public string EventLogName
        {
            get { return _eventLogName; }
            set { _eventLogName = value; }
        }

        /// <summary>
        /// Gets or sets the source object for log events
        /// </summary>
        public string EventLogSource
        {
            get { return _eventLogSource; }
            set { _eventLogSource = value; }
        }

        public EventLogTarget()
        {
            //set the default values for the target
            Name = "EventLogTarget";
            // Both the log and the source default to "Application", so the target works without
            // configuration.
            EventLogName = DEFAULT_LOG_NAME;
            EventLogSource = DEFAULT_LOG_NAME;
        }

        /// <summary>
        /// Maps a Logging level to an Event Log level
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Enum of EventLogEntryType</returns>
        private EventLogEntryType GetLogType(LogEntry entry)
        {
            switch (entry.Level)
            {
                case LoggingLevel.DEBUG:
                    // Debug entries map to SuccessAudit, as the event log has no debug type.
                    return EventLogEntryType.SuccessAudit;
                case LoggingLevel.ERROR:
                case LoggingLevel.FATAL:
                    return EventLogEntryType.Error;
                case LoggingLevel.INFO:
                    return EventLogEntryType.Information;
                case LoggingLevel.WARN:
                    return EventLogEntryType.Warning;
                // Levels not listed fall back to Information rather than failing.
                default:
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Logs a message to the target
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Boolean - true if entry was succesfully written, 
        /// false if there was an error</returns>
        public override bool LogMessage(LogEntry entry)
        {
            //make sure a connection is available
            Initialize();

            //get the log type
            EventLogEntryType type = GetLogType(entry);

            //write the info
            _eventLogger.WriteEntry(FormatMessage(entry), type);

            // Any exception from WriteEntry reaches the caller; true only means the write
            // returned.
            return true;
        }

        private void Initialize()
        {
            // The EventLog is created once and reused until CloseConnection sets it back to null.
            if (_eventLogger == null)
            {
                // Checking and creating a source needs administrative rights; on failure the catch
                // below falls back to the Application source.
                try
                {
                    //see if the event source has been created
                    if (!EventLog.SourceExists(EventLogSource))
                    {
                        //create the Event Source
                        EventLog.CreateEventSource(EventLogSource, EventLogName);

                        //create an instance of the event viewer so we can write to it
                        _eventLogger = new EventLog();

                        //set the event source
                        _eventLogger.Source = EventLogSource;

                        // Sets the log to overwrite as needed when full; the 7 is the
                        // retention-days argument, which this overflow action ignores.
                        _eventLogger.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);

                        /*
                         * NOTE:
                         * 
                         * The above code requires that the person executing this has permissions
                         * to create the Event Source. This will be true most of the time but if not
                         * we need to be able to default to the Application Event Log and make us
                         * as the source name
                         * 
                         */
                    }
                    else
                    {
                        //create an instance of the event viewer so we can write to it
                        _eventLogger = new EventLog();

                        //set the event source
                        _eventLogger.Source = EventLogSource;
                    }
                }
                catch (Exception) //if error, set it to the safe default
                {
                    // The fallback writes under the "Application" source name instead of the
                    // configured one.
                    _eventLogger = new EventLog();
                    _eventLogger.Source = DEFAULT_LOG_NAME;
                }
            }
        }

        public void CloseConnection()
        {
            if (_eventLogger != null)
            {
                // After Close the field is cleared so the next LogMessage builds a new EventLog.
                _eventLogger.Close();
                _eventLogger = null;
            }
        }

        /// <summary>
        /// Clears all messages in the target
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            // Clearing needs an open logger, so nothing is cleared if no entry has been written
            // since the last close.
            if (_eventLogger != null)
            {
                try
                {
                    // Clear wipes the whole log, not just this source's entries; failures, such as
                    // missing rights, are swallowed so ClearLog never throws.
                    _eventLogger.Clear();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
