using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Xml.Serialization;
using WelroFen.Common;

namespace WelroFen.Targets
{
	/// <summary>
	/// This interface is a generic Target, which is a target for logging messages, whether it is a file, database, etc.
	/// </summary>
	public interface ITarget
	{
		/// <summary>
		/// This is a name unique to the logger instance, which allows you to retrieve an instance.
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// This set of flags specifies which types of messages will be logged to this
		/// target.
		/// </summary>
		LoggingLevel MinimumLevel { get; set; }

		/// <summary>
		/// This string filters log messages that come from the given log assembly, which can be determined by All, none, or a particular assembly.
		/// </summary>
		string AssemblyNameFilter { get; set; }

		/// <summary>
		/// This string holds a list of namespaces that messages are logged from (e.g. System.Windows.Forms)
		/// </summary>
		string NamespaceFilter { get; set; }

		/// <summary>
		/// This string holds a list of class-based log filter messages, which only log those class messages within a given list.
		/// </summary>
		string ClassNameFilter { get; set; }

		/// <summary>
		/// This string contains a list of method names to filter messages to (e.g. ASPX_Page_Load)
		/// </summary>
		string MethodNameFilter { get; set; }

		/// <summary>
		/// This string contains a list of thread names to filter messages to (e.g. MAIN, MAIN/ASPX_Page_Load)
		/// </summary>
		string ThreadNameFilter { get; set; }


		/// <summary>
		/// This string contains a list of user names to filter messages to (e.g. JOHNDOE, JANEDOE)
		/// </summary>
		string UserNameFilter { get; set; }

		/// <summary>
		/// This string contains a list of machine names to filter messages to 
		/// </summary>
		string MachineNameFilter { get; set; }

		/// <summary>
		/// This property returns whether there are any filters currently on this target.
		/// </summary>
		bool AnyFilters { get;}

		/// <summary>
		/// This is the format of the message you'd like logged to this target.  It consists of
		/// specific tags that are embedded in a string, like "%Indent%[%Date%] - %Message%", which
		/// get replaced dynamically by the component.  This lets users customize their output
		/// to meet their own needs.
		/// </summary>
		string MessageFormat { get; set; }

		/// <summary>
		/// This is the date format you'd like logged to this target.  It consists of specific tags
		/// embedded in a string, like "M/dd/yyyy hh:mm tt", which gets replaced dynamically by the component.
		/// This lets users customize their output to meet their own needs.
		/// </summary>
		string DateFormat { get; set; }

		/// <summary>
		/// This function returns the number of times this target logged a message.
		/// </summary>
		long LogCount { get;}

		/// <summary>
		/// This function logs a message to this particular target.  It does not check for filters, as it
		/// is assumed that the logger does that itself on a logger by logger basis (e.g. log this
		/// to all database targets, etc).
		/// </summary> 
		/// <param name="entry">The entry to log to the target</param>
		/// <returns>A structure so we can return more than one value when logging data to a target</returns>
		bool LogMessage(LogEntry entry);

		/// <summary>
		/// This function clears the logs of a given target.  For a file, this means emptying the
		/// file.  For a database, this means issuing a delete statement.  For a web service, this means have that 
		/// web service clear the log.
		/// </summary>
		void ClearLog();
	}
}
