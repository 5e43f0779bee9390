using System;
using System.Linq;
using WelroFen.Targets;

namespace WelroFen
{
    /// <summary>
    /// Reports a failure of the logger itself to the targets of Log.Config.
    /// </summary>
    internal static class LogInternalFailureLogic
    {
        /// <summary>
        /// Writes the failure as an ERROR entry to each target; a target that throws is passed
        /// over, so this never throws.
        /// </summary>
        public static void LogException(Exception ex)
        {
            Configuration config = Log.Config;
            if (config == null) return;

            foreach (BaseTarget target in config.Targets.ToList())
            {
                try
                {
                    target.LogMessage(new LogEntry
                    {
                        Level = LoggingLevel.ERROR,
                        InternalFailure = true,
                        Message = ObjectLogging.GetExceptionLines(ex, string.Empty),
                        AdditionalData = string.Empty
                    });
                }
                catch
                {
                }
            }
        }
    }
}
