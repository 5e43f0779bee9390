using System;

namespace WelroFen.Targets
{
    /// <summary>
    /// A simple logging target that logs to the console.
    /// </summary>
    [Serializable]
    public class ConsoleTarget : BaseTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConsoleTarget()
        {
            Name = "ConsoleTarget";
        }

        /// <summary>
        /// Send message to Console without color
        /// </summary>
        /// <param name="entry">The LogEntry to send to the logging target.</param>
        /// <returns>
        /// true if the flush succeeds, otherwise false.
        /// </returns>
        public override bool LogMessage(LogEntry entry)
        {
            Console.Write(FormatMessage(entry));
            return true;
        }

        /// <summary>
        /// Clear's the console
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            try
            {
                // Console.Clear throws IOException when output is redirected; that is ignored
                // here.
                Console.Clear();
            }
            catch (Exception)
            {
            }
        }
    }
}
