using System;
using System.Diagnostics;

namespace WelroFen.Targets
{
    /// <summary>
    /// Debug target is a target that will log any message to the Visual Studio Debug output
    /// and is primarly used for a quick check of your logging to ensure code is actually logging....
    /// </summary>
    [Serializable]
    public class DebugTarget : BaseTarget
    {
        /// <summary>
        /// Default .ctor - Just sets the name
        /// </summary>
        public DebugTarget()
        {
            Name = nameof(DebugTarget);
        }

        /// <summary>
        /// Log a message to the Visual Studio debug console
        /// </summary>
        /// <param name="entry">The entry you want to log</param>
        public override bool LogMessage(LogEntry entry)
        {
            // Debug.Write is compiled in only when DEBUG is defined, so release builds send
            // nothing.
            Debug.Write(FormatMessage(entry));
            return true;
        }
    }
}
