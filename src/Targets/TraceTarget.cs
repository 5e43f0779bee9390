using System;
using System.Diagnostics;

namespace WelroFen.Targets
{

    /// <summary>
    /// Outputs log to System.Diagnostics.Trace; configure the trace listeners in your .config/app.config file.
    /// 
    /// You can set this up to use the XmlWriterTraceListener or any others as necessary. 
    /// 
    /// </summary>
    /// <remarks>
    /// This example trace will direct output to both a text file and the Event Log:
    ///  * <system.diagnostics> 
    ///    *  <trace autoflush="true">
    ///    *    <listeners>
    ///    *      <add name="textWriterListener" type="System.Diagnostics.TextWriterTraceListener, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"  initializeData="myListener.log" />
    ///    *      <add name="eventLogListener" type="System.Diagnostics.EventLogTraceListener, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"  initializeData="Application" />
    ///    *      <remove name="Default" />
    ///    *    </listeners>
    ///     * </trace>
    ///     * </system.diagnostics>
    /// </remarks>
    [Serializable]
    public class TraceTarget : BaseTarget
    {
        public TraceTarget() : base()
        {
            Name = "TraceTarget";
        }
        /// <summary>
        /// Writes a log message to the .NET System.Diagnostics and hence to the Trace Listeners.
        /// Using Trace allows you to use any of the pluggable Trace Listener interfaces like the XmlWriterTraceListener
        /// </summary>
        /// <param name="entry">LogEntry object with the log info.</param>		
        public override bool LogMessage(LogEntry entry)
        {
            try
            {
                // The level name becomes the trace category. Where output ends up depends entirely
                // on the listeners configured for Trace, and with none it goes nowhere visible.
                Trace.Write(FormatMessage(entry), entry.Level.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
