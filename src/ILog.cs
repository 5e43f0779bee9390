using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using WelroFen.Targets;
using System.Runtime.CompilerServices;

namespace WelroFen
{
	/// <summary>
	/// This interface contains all of the methods and properties for providing functionality
	/// with the WelroFen Component Pack.
	/// </summary>
    public interface ILog : IDisposable
	{
		#region Properties
		/// <summary>
		/// This string is displayed at the start of every log message.
		/// </summary>
		string MessagePrefix { get; set; }

		/// <summary>
		/// The configuration data
		/// </summary>
		Configuration Config { get; set; }

		/// <summary>
		/// The name of the version 4.0 or greater configuration manager
		/// </summary>
		string ConfigurationXml { get; set; }

		/// <summary>
		/// This property gets the total number of log messages that have been
		/// logged in the lifetime of the component.  This value does not append after closing the component.
		/// </summary>
		long TotalLogCount { get; }

		/// <summary>
		/// This property shows the total length of the queue and is always zero, unless 
		/// using the asynchronous mode, in which case it shows the remaining number of log entries.
		/// </summary>
		long QueueLength { get; }

		/// <summary>
		/// This property holds the most recent exception thrown within the internal logging of WelroFen.  This
		/// property is useful when testing the WelroFen logging code, as exceptions are not thrown by default as
		/// throwing exceptions is not recommended behavior.  Instead, errors are typically logged to the Windows EventLog .
		/// </summary>
		Exception LoggingException { get; set; }

		/// <summary>
		/// This property returns the set user name of the WelroFen class, which can be accessed in configuration using
		/// promary configuration.
		/// </summary>
		string UserName { get; set; }

		/// <summary>
		/// This property gives a license key to all of the actual logging code
		/// </summary>
		string LicenseKey { get; set; }

		#endregion

		#region Debugging Methods
		/// <summary>
		/// This function formats an error message using the following format:
		/// string.Format(format, args)
		/// 
		/// You can use {0}, {1}, {2}, {3} as parameters to the format string, which will then be replaced
		/// by the format values.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The Result of the Format String + File + Line + Class Name + Method Name + 
		/// StackTrace + Microsoft .NET + Version + Machine Name.
		/// </summary>
		/// <param name="format">A format string</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void DebugEx(string format, params object[] args);

		/// <summary>
		/// This function formats an info message using the following format:
		/// string.Format(format, args)
		/// 
		/// You can use {0}, {1}, {2}, {3} as parameters to the format string, which will then be replaced
		/// by the format values.  
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The Result of the Format String + Machine Name.
		/// </summary>
		/// <param name="format">The format to use when logging debug information</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void InfoEx(string format, params object[] args);

		/// <summary>
		/// This function formats an warning message using the following format:
		/// string.Format(format, args)
		/// 
		/// You can use {0}, {1}, {2}, {3} as parameters to the format string, which will then be replaced
		/// by the format values. 
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The Result of the Format String + Machine Name.
		/// </summary>
		/// <param name="format">The format to use when logging debug information</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void WarnEx(string format, params object[] args);

		/// <summary>
		/// This function formats an error message using the following format:
		/// string.Format(format, args)
		/// 
		/// You can use {0}, {1}, {2}, {3} as parameters to the format string, which will then be replaced
		/// by the format values.  
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The Result of the Format String + Machine Name.
		/// </summary>
		/// <param name="format">The format to use when logging debug information</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void ErrorEx(string format, params object[] args);

		/// <summary>
		/// This function formats an fatal message using the following format:
		/// string.Format(format, args)
		/// 
		/// You can use {0}, {1}, {2}, {3} as parameters to the format string, which will then be replaced
		/// by the format values.  
		/// 
		/// The log message created will consist of:
		/// Message + Message Prefix + Machine Name.
		/// </summary>
		/// <param name="format">The format to use when logging debug information</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void FatalEx(string format, params object[] args);
		#endregion

		#region Methods
		/// <summary>
		/// This function saves the configuration data to the xml configuration specified
		/// by FullFilePath (if any).
		/// </summary>
		void SaveConfigurationToXmlFile();

		/// <summary>
		/// This function saves the configuration data to the file specified.
		/// </summary>
		/// <param name="filePath">The path to the configuration file</param>
		void SaveConfigurationToXmlFile(string filePath);

		/// <summary>
		/// This function saves the configuration back to the app.config or web.config of an application.
		/// </summary>
		void SaveConfigurationToAppConfigOrWebConfig();

		/// <summary>
		/// This function saves the configuration back to the app.config or web.config of an application.  Use this
		/// function if you get a "element not found exception` or "access denied" error, perhaps for not
		/// being able to create a new version of an App.Config or Web.Config.
		/// </summary>
		/// <param name="filePath">The path of configuration file to save</param>
		void SaveConfigurationToAppConfigOrWebConfig(string filePath);

		/// <summary>
		/// This function manually closes all connections when the target needs to be closed (e.g. files and database
		/// connections when not being used).
		/// </summary>
		void CloseAllConnections();

		/// <summary>
		/// This function loads all of the configuration options that are specified within 
		/// configuration sections of the Web.Config or App.Config.
		/// </summary>
		void LoadConfiguration();

		/// <summary>
		/// This function specifically loads configuration settings from an XML file.
		/// </summary>
		/// <param name="filePath">The path of the configuration file to open</param>
		void LoadConfigurationFromXml(string filePath);

		/// <summary>
		/// This function specifically loads configuration settings from an Web.Config or App.Config.
		/// </summary>
		/// <param name="filePath">The path of the application (e.g. c:\\inetpub\\wwwroot\\web.config)</param>
		void LoadConfigurationFromAppConfig(String filePath);

		/// <summary>
		/// This function logs an attachment based upon a physical path, which when added to the log, is actually 
		/// copied to the log path (if it does not already exist).  
		/// 
		/// For example, if logging KB0929.gif, then that gif file will be copied to the log path for display within
		/// applications like the WelroFen (or any file / database created by WelroFen).  
		/// 
		/// The log message created will consist of:
		/// Message Prefix + message parameter + Machine Name
		/// </summary>
		/// <param name="level">The level of the message</param>
		/// <param name="message">The message to use as we log the attachment</param>
		/// <param name="filePath">The URL or filepath of the attachment to be logged</param>
		void LogAttachment(WelroFen.LoggingLevel level, String message, String filePath);

		/// <summary>
		/// This function logs an attachment to the log using a stream (which is then placed in a file).
		/// 
		/// The log message created will consist of:
		/// Message Prefix + message parameter + Machine Name.
		/// </summary>
		/// <param name="level">The type of the message (e.g. debug or info)</param>
		/// <param name="message">The message to log</param>
		/// <param name="attachmentName">The attachment name</param>
		/// <param name="attachmentStream">The attachment stream</param>
		void LogAttachment(WelroFen.LoggingLevel level, String message, String attachmentName, Stream attachmentStream);

		/// <summary>
		/// This function logs the current stack trace, which can be useful when you are curious who exactly is
		/// calling a method.
		/// 
		/// The log message will be:
		/// Message Prefix + Stack Trace + Machine Name.
		/// </summary>
		/// <param name="skipFrame">The number of call back levels to go to last call</param>
		void LogStackTrace(int skipFrame);

		/// <summary>
		/// This function logs the current stack trace, which can be useful when you are curious who exactly is
		/// calling a method.
		/// 
		/// The log message will be:
		/// Message Prefix + Stack Trace + Machine Name.
		/// </summary>
		void LogStackTrace();

		/// <summary>
		/// This function logs a debug (and up) level message.
		/// </summary>
		/// <param name="message">The message to be logged</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void Debug(string message, string additionalInfo);

		/// <summary>
		/// This function logs a debug (and up) level message.
		/// </summary>
		/// <param name="message">The message to be logged</param>
		void Debug(string message);		
		
		/// <summary>
		/// This function logs an info and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		void Info(string message);

		/// <summary>
		/// This function logs an info and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void Info(string message, string additionalInfo);

		/// <summary>
		/// This function logs an warn and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		void Warn(string message);

		/// <summary>
		/// This function logs an warn and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void Warn(string message, string additionalInfo);

		/// <summary>
		/// This function logs an error and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		void Error(string message);

		/// <summary>
		/// This function logs an error and up level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void Error(string message, string additionalInfo);

		/// <summary>
		/// This function logs an fatal level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		void Fatal(string message);

		/// <summary>
		/// This function logs an fatal level message.
		/// </summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void Fatal(string message, string additionalInfo);

		/// <summary>
		/// This function gets a target based upon its name (this name can be set by the user so that they hold names that 
		/// are useful for them (e.g. "Database Target").
		/// </summary>
		/// <param name="name">The name of the target.</param>
		/// <returns>The target with the specified name.</returns>
		BaseTarget GetTargetByName(string name);

		/// <summary>
		/// This function can be used to add an object to be logged to the log.  This is not guaranteed to work with all
		/// complex classes, which are intended to be simple and probably not have many interdependencies (you can pass complex objects,
		/// but if they have complex nested objects within them, then you may not get results the way you expect, however the code should 
		/// not error out).
		/// 
		/// The log message created will consist of:
		/// Message Prefix + Formatted Object + Full Type Name
		/// </summary>
		/// <typeparam name="T">This is an avalue type (e.g. a class, an object) that is passed to the function that we want to log.  It has to be a class.</typeparam>
		/// <param name="level">The logging level that should be used when logging the values in the class</param>
		/// <param name="value">The object we want to log, which will call it's ToString() method to determine the actual output.</param>
		void LogObject<T>(LoggingLevel level, T value) where T : class;

		/// <summary>
		/// This function lets one log a DataTable object, which can be useful for logging database data.  If you are using a 
		/// dataset, then get the table and pass it to this object to log the results.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The data table + Machine Name.  
		/// </summary>
		/// <param name="level">The logging level that should be used when logging the values in the DataTable</param>
		/// <param name="table">The DataTable object to log</param>
		/// <param name="maxRows">The maximum number of rows from the DataTable to log</param>
		void LogDataTable(LoggingLevel level, DataTable table, int maxRows);
		
		/// <summary>
		/// This function lets one log a DataSet object, which can be useful for logging database data.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The data set + Machine Name.
		/// </summary>
		/// <param name="level">The logging level that should be used when logging the values in the DataTable</param>
		/// <param name="dataset">The DataSet object to log.</param>
		/// <param name="maxRows">The maximum number of rows from the DataSet to log.</param>
		void LogDataSet(LoggingLevel level, DataSet dataset, int maxRows);

		/// <summary>
		/// This function logs a data view, which is useful for target rows from a database or dataset that match a certain filter.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The data view + Machine Name.
		/// </summary>
		/// <param name="level">The logging level that should be used when logging the values in the DataView</param>
		/// <param name="view">The DataView to log</param>
		/// <param name="maxRows">The maximum number of rows to log at a time</param>
		void LogDataView(LoggingLevel level, DataView view, int maxRows);

		/// <summary>
		/// This function logs an XmlDocument, which can be useful for logging SOAP requests and 
		/// responses that might be useful for debugging in a test environment.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + The Xml Document + Machine Name.
		/// </summary>
		/// <param name="level">The logging level that should be used when logging the XML Document</param>
		/// <param name="document">The Xml Document to log</param>
		void LogXmlDocument(LoggingLevel level, XmlDocument document);

		/// <summary>
		/// This function fully clears the log, which is useful for target completely new information or clearing out information not
		/// condusive to new results.
		/// </summary>
		void ClearLog();

		/// <summary>
		/// This function logs an entry to the list.  It understands levels of
		/// logging messages (useful for filtering) and sending to different
		/// output mechanisms (files, databases, MSMQ queues, browsers, etc).
		/// 
		/// When the first part of the method is meant to trace thrown exception or print
		/// stack-trace-type information, call PushMethod and PopMethod to create a stack
		/// used in logging.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + log.PushMethod(className ... + log.PopMethod(className, methodName) + Machine Name
		/// </summary>
		/// <param name="className">The name of the class</param>
		/// <param name="methodName">The name of the method</param>
		void PushMethod(string className, string methodName);

		/// <summary>
		/// This function logs an entry to the list and removes references to the 
		/// log level and a given classname and methodname.
		/// 
		/// The log message created will consist of:
		/// Message Prefix + log.PushMethod(className ... + log.PopMethod(className, methodName) + Machine Name
		/// </summary>
		/// <param name="className">The name of the class</param>
		/// <param name="methodName">The name of the method</param>
		void PopMethod(string className, string methodName);


		/// <summary>
		/// This function logs an exception message that displays all of the exception details in the given
		/// exception, including the stack trace.
		/// </summary>
		/// <param name="ex">The exception object to format into lines</param>
		void LogException(Exception ex);

		/// <summary>
		/// This function logs an exception message that displays all of the exception details in the given
		/// exception, including the stack trace.
		/// </summary>
		/// <param name="ex">The exception object to format into lines</param>
		/// <param name="additionalInfo">The additional information to be logged</param>
		void LogException(Exception ex, string additionalInfo);

		/// <summary>
		/// This function logs an exception message that displays all of the exception details in the given
		/// exception, including the stack trace.
		/// </summary>
		/// <param name="ex">The exception object to format into lines</param>
		/// <param name="format">The format to use when logging debug information</param>
		/// <param name="args">Any number of arguments to be placed into the format</param>
		void LogExceptionEx(Exception ex, string format, params object[] args);

		/// <summary>
		/// This function resets all of the configuration file data and resets the singleton instance.  This function is
		/// typically called by calling code that changes the configuration information and than forces the WelroFen class
		/// to refresh in order to grab the new settings (which is not overly needed in Web server applications).
		/// 
		/// If targets are not affected then it is unlikely this function needs to be called as the configuration system can refresh itself and load
		/// new configuration data on it's own.
		/// </summary>
		void ResetConfiguration();

		/// <summary>
		/// This function waits for all of the targets in a logger to log their
		/// final data.  For instance, an asynchronous event queue might still have log data in it and must be
		/// emptied appropriately.
		/// </summary>
		/// <param name="maxMillisecondsToWait">The maximum number of milliseconds that we'll wait for the Flush</param>
		/// <returns>True when it is safe to continue logging and False otherwise</returns>
		bool Flush(int maxMillisecondsToWait);

		/// <summary>
		/// This function emails a log file to a preset list of addresses (via the EmailParameters object).
		/// </summary>
		/// <param name="parameters">The set of email options to use when emailing the log file</param>
		void EmailLogFile(EmailParameters parameters);

		/// <summary>
		/// This function emails a log file to a preset list of addresses (via the EmailParameters object).
		/// </summary>
		/// <param name="parameters">The set of email options to use when emailing the log file</param>
		/// <param name="fileTarget">The file target to use other than the one setup by default</param>
		void EmailLogFile(EmailParameters parameters, BaseFileTarget fileTarget);

		/// <summary>
		/// This function makes sure that a user name is setup, which has one use as dictatating the
		/// date that the evaluation period should be started from.  This function should always be 
		/// stand alone and not located anywhere but the start of your application load time.
		/// </summary>
		/// <param name="notifyOptions">A setting that determines what to do when the appropriate information is not set.</param>
		/// <returns>True if the user name is valid, otherwise false (no user name set)</returns>
		bool ValidateUserNameAndKey(InvalidNotifyOptions notifyOptions);

		#endregion
    }
	#region Class Enums

	/// <summary>
	/// This enumeration represents the possible mode of log to use when logging events.
	/// </summary>
	public enum LoggingMode 
	{
		/// <summary>
		/// A log message is guaranteed to be logged by the time
		/// the logging method call returns.
		/// </summary>
		Synchronous,	
		
		/// <summary>
		/// Log messages are temporarily buffered and then logged in one big chunk.  This
		/// can free up the thread for a long time for file targets and database targets (which have
		/// high overhead costs).  However, no messages are logged until the logging object is closed
		/// or a log.Flush function is called.
		/// </summary>
		Buffered,	
		
		/// <summary>
		/// Log messages are all literally saved right away.  This significantly improves performance by
		/// several orders of magnitude, however is slightly more complex since there are threading issues.
		/// Additionally, log messages might not be logged immediately, which users needs to be aware of
		/// (usually only an issue if you exit an applicaiton before all of the log messages are saved to a file).
		/// </summary>
		Asynchronous	
	}

	/// <summary>
	/// Messages are logged based on a logging level, which is useful
	/// for filtering unwanted messages out of spewing and also helping
	/// get messages out to the right places (i.e., "errors" might go to
	/// an event log, but "debug messages" might not, or they should go
	/// to different log output targets.
	/// </summary>
	[Serializable] 
	public enum LoggingLevel	
	{
		/// <summary> 
		/// A debug level message is one that is meant for debugging more
		/// intensive log information about the way code works.  You'd
		/// want to use these levels right before trying to track down
		/// a bug.  This level is intended to be logged frequently.
		/// </summary>
		DEBUG = 1, 

		/// <summary>
		/// An info level message is meant to impart simple information about
		/// the state of a system, and should typically occur frequently
		/// enough that it shows you visibly where things are within an app.
		/// </summary>
		INFO = 2, 

		/// <summary>
		/// A warning level message is meant to bring attention to something
		/// that really should be looked at, such as a non-fatal error that
		/// indicates a problem, or perhaps a behavior that isn't supported,
		/// but that wasn't completely unacceptable.  Warning messages should
		/// be looked at sometimes, but if they're never cleared, they are meaningless.
		/// </summary>
		WARN = 3, 

		/// <summary>
		/// An error messages is generally the most important message level
		/// other than a fatal, which would imply that the system is no
		/// longer functioning as expected.  Error messages deserve a good,
		/// thorough look and can be the target of audits and log checkers
		/// to look for failures or unexpected system behavior.
		/// </summary>
		ERROR = 4, 

		/// <summary>
		/// A fatal level message is meant to indicate that an application
		/// has terminated execution in an altogether untimely way.  This
		/// message level should be used sparingly.
		/// </summary>
		FATAL = 5, 

		/// <summary>
		/// An off level message isn't really a message level, however a developer can
		/// choose this level in order to turn off all appropriate logging messages of the
		/// given target.
		/// </summary>
		OFF = 6
	}
	#endregion

	#region Global Enumerations
	/// <summary>
	/// This enumeration represents the method of rolling that should be used on a file.
	/// There are four methods included:
	/// 
	/// ArchiveMaxLogEntries - Create an archived file when we reach a certain size, e.g. every 500 entries
	/// 
	/// ArchiveSize - Archive the log file every time it becomes a certain number of bytes, e.g. every 100 MB
	/// 
	/// ArchiveTimePeriod - Archive the log file every time period given, e.g. every day
	/// 
	/// DiscardMaxLogEntries - Throw away old log entries after a certain length is reached
	/// 
	/// NoRolling - Do not roll the database or file logs
	/// </summary>
	public enum RollingStyle
	{
		/// <summary>
		/// Do not allow the database to remove old log entries
		/// </summary>
		NoRolling,

		/// <summary>
		/// Archive the file when the number of log entries in the size becomes some fixed length (which is 2000,
		/// by default).
		/// </summary>
		ArchiveMaxLogEntries,

		/// <summary>
		/// Archive the file when the log grows to a certain number of bytes (which is 1 mege, by default)
		/// </summary>
		ArchiveSize,
		
		/// <summary>
		/// Archive the file when a certain time period has passed (e.g. Hourly, every 60 minutes, or daily,
		/// every 24 hours).  The time period might change slightly, however, in the future as holidays 
		/// introduce alternative definitions for a day and the way time works.
		/// </summary>
		ArchiveTimePeriod,

		/// <summary>
		/// Allow the database to automatically remove the old records when the
		/// number of database records becomes a preset limit.  For example, this can ensure that there are
		/// only 10,000 records, and will delete all the ones that are olded each time a new entry is added.
		/// 
		/// IMPORTANT!  This option is currently NOT SUPPORTED for file logging as there can be issues with
		/// file concurrency as files are accessed by multiple threads and perhaps processes.  No error is thrown, just
		/// an entry is logged to the event log.  For archive rolling, then concurrency behavior is not as well defined,
		/// since it must move files around potentially.
		/// </summary>
		DiscardMaxLogEntries
	}

	/// <summary>
	/// This enumeration represents the time period used when using the RolloverTimePeriod
	/// rolling type.  The time period can be Minute, Hourly, Daily, Weekly, Monthly,
	/// Quarterly, or Yearly.
	/// 
	/// Hourly - This file will be rolled over every hour
	/// Daily - This file will be rolled over every day (i.e., 1,440 minutes)
	/// Weekly - This file will be rolled over every seven days (i.e., 10080 minutes)
	/// Monthly - This file will be rolled over every month (i.e., 43,200 minutes)
	/// Quarterly - This file will be rolled over every quarter (0, 90, 180, or 270 days)
	/// Yearly - This file will be rolled over every year (i.e., 525,600 minutes)
	/// </summary>
	[Serializable]
	public enum RollingTimePeriod
	{
		/// <summary>
		/// This rolling file will be rolled every minute
		/// </summary>
		Minute,

		/// <summary>
		/// This rolling file will be rolled over every hour
		/// </summary>
		Hourly,
		
		/// <summary>
		/// This file will be rolled over every day (i.e., 1,440 minutes)
		/// </summary>
		Daily,
		
		/// <summary>
		/// This file will be rolled over every seven days (i.e., 10080 minutes)
		/// </summary>
		Weekly,
		
		/// <summary>
		/// This file will be rolled over every month (i.e., 43,200 minutes)
		/// </summary>
		Monthly,
		
		/// <summary>
		/// This file will be rolled over every quarter (0, 90, 180, or 270 days)
		/// </summary>
		Quarterly,
		
		/// <summary>
		/// This file will be rolled over every year (i.e., 525,600 minutes)
		/// </summary>
		Yearly
	}

	/// <summary>
	/// This enumeration represents that action that should be taken when a WelroFen component
	/// fails validation, such as throwing a component error or logging a component
	/// error to all log locations.
	/// </summary>
	[Serializable]
	public enum InvalidNotifyOptions
	{		
		/// <summary>
		/// This option throws an exception from a constructor.  You might
		/// want to catch these exceptions and handle them appropriately.  If
		/// you do throw an exception from your application, please make sure that
		/// you handle it appropriately and set a 500 network status code (where applicable) and print out
		/// a message about the component not being installed correctly.
		/// </summary>
		ThrowError=0x01, 

		/// <summary>
		/// This option logs a MCLOGCOMPONENTERROR error to every log output
		/// location to which this component can write (e.g., it would write them
		/// to a debug output window, to a log file, to a windows event log,
		/// to a database, etc.  XML log4j output, etc).
		/// The error messages that it writes will be placed in all uppercase,
		/// like all other component error messages, and look something like this:
		/// 
		/// MCLOGCOMPONENTERROR - The user name must be set in order to use the component
		/// </summary>
		LogToAllLocations=0x02
	};
	#endregion
}
namespace WelroFen
{
	/// <summary>
	/// This enumeration represents the mode of TCP/IP communication used during network access.  Choose HTTP for http 
	/// requests (the MCLogger Transfer Agent v.5.0 or later), UDP for unacknowledge network packets, or 
	/// TCP for reliable acknowledged network packets using Windows sockets (reliable TCP/IP).
	/// 
	/// NOT SUPPORTED AT THE MOMENT
	/// </summary>
	public enum NetworkType
	{
		/// <summary>
		/// The message queue is HTTP based network adapter; the adapter is the welrofen agent, which can be replicated (hosted by a customer) 
		/// </summary>
		HTTP, 

		/// <summary>
		/// The message queue is relying on UDP for network communications (for instance, no acknowledge bits on networked packets); this can be used to test for failures of logs
		/// </summary>
		UDP,
		
		/// <summary>
		/// The message queue is relying on TCP for network communications (such as acknowledge bits on networked packets), so that
		/// broken networked linkes can be detected.  Please note that this is recommended, however *not* help.  TCP is the best option available.
		/// </summary>
		TCP
	};
	#region Log Format Strings

	/// <summary>
	/// This class holds all of the message formats that can be used to display log messages.
	/// For instance, you can set a specific format for each each target that doesn't apply
	/// to the rest of the overall format.
	/// </summary>
	public static class MessageFormatList
	{
		/// <summary>
		/// The default message format, which logs time, message, additional information, total milliseconds, log level, Machine Name, User Name, Process Name, Methods, lines, Desc., etc.  Mimics the
		/// default format.
		/// </summary>
		public const string DefaultMessageFormat = "%Indent%[%LogTime%] %Message%, Last Milliseconds: %TotalMilliseconds% [%LogLevel%] Machine: %MachineName% User: %UserName% Process: %ProcessName% CallingMethod: %CallingMethod% LineNumber: %LineNumber% %Additional%%NewLine%";

		/// <summary>
		/// The default format for an XML log4j layout.  This logs the lines in the appropriate logging format (although it may not be an exact adherence).
		/// </summary>
		public const string XmlLog4jLayout = "<log4j:event logger=\"%LoggerName%\" timestamp=\"%MillisecondsSince1970%\" level=\"%LogLevel%\" thread=\"%ProcessName%\">" +
			"<log4j:message>%Message%</log4j:message><log4j:properties><log4j:data name=\"log4jmachinename\" value=\"%MachineName%\" />" +
			"<log4j:data name=\"log4net:HostName\" value=\"%CurrentAppDomain%\" />" +
			"<log4j:data name=\"log4net:UserName\" value=\"%UserName%\" />" +
			"<log4j:data name=\"log4japp\" value=\"%AssemblyName%\" />" +
			"</log4j:properties><log4j:locationInfo class=\"%Namespace%.%ClassName%\" method=\"%MethodName%\" file=\"%FileName%\" line=\"%LineNumber%\" />" +
			"</log4j:event>%NewLine%";

		/// <summary>
		/// The default format for log4net (close to log4j)
		/// </summary>
		public const string XmlLog4NetLayout = "<log4net:event logger=\"%LoggerName%\" timestamp=\"%8601DateFormat%\" level=\"%LogLevel%\" thread=\"%ProcessName%\" domain=\"%CurrentAppDomain%\" username=\"%UserName%\">" +
			"<log4net:message>%Message%</log4net:message><log4net:properties><log4net:data name=\"log4jmachinename\" value=\"%MachineName%\" />" +
			"<log4net:data name=\"log4net:HostName\" value=\"%CurrentAppDomain%\" />" +
			"<log4net:data name=\"log4net:UserName\" value=\"%UserName%\" />" +
			"<log4net:data name=\"log4japp\" value=\"%AssemblyName%\" />" +
			"</log4net:properties><log4net:locationInfo class=\"%Namespace%.%ClassName%\" method=\"%MethodName%\" file=\"%FileName%\" line=\"%LineNumber%\" />" +
			"</log4net:event>%NewLine%";

		/// <summary>
		/// The comma delimited format for logging in CSV.  This can be useful when parsing log information.
		/// </summary>
		public const string CsvFormat = "%LogTime%,%Message%,%Additional%,%TotalMilliseconds%,%LogLevel%,%MachineName%,%UserName%,%ProcessName%,%CallingMethod%,%LineNumber%%NewLine%";

		/// <summary>
		/// The format used to print out both the log level and the message, but nothing else (no additional info, no time, no process).
		/// </summary>
		public const string SimpleFormat  = "%LogLevel% - %Message%";
	}
	#endregion
}
