/*
 * Holds the process-wide logging settings in static properties that every Configuration instance
 * reads and writes. The static constructor fills the starting values through Initialize before any
 * first access. Initialize is public, so a later call puts every value back to its start,
 * overwriting values set through Configuration or loaded from config.
 */
using System.Diagnostics;

namespace WelroFen
{
    /// <summary>
    /// Defaults
    /// </summary>
    internal static class Defaults
    {
        /// <summary>
        /// Initializes the <see cref="Defaults"/> class.
        /// </summary>
        static Defaults()
        {
            // Runs once before the first member access, so the getters never return unset zeros or
            // nulls.
            Initialize();
        }

        public static void Initialize()
        {
            // The starting limit is ten thousand entries, and DiscardMaxLogEntries below is the
            // matching rolling style.
            DefaultMaxLogEntries = 10000;

            DefaultFileRollingStyle = RollingStyle.DiscardMaxLogEntries;

            DefaultRollingTimePeriod = RollingTimePeriod.Daily;

            // At most seven archive files, alongside daily rolling.
            DefaultFileRollingMaxArchiveFiles = 7;

            // Four-digit year, 24-hour clock and milliseconds, with fields ordered so that text
            // order follows time order.
            DefaultDateFormat = "yyyy-MM-dd HH:mm:ss.fff";

            // Every level, from debug to fatal, starts enabled.
            IsDebugEnabled = true;

            IsInfoEnabled = true;

            IsWarnEnabled = true;

            IsErrorEnabled = true;

            IsFatalEnabled = true;

            IgnoreDuplicates = false;

            // In seconds: a pushed method older than this is taken as abandoned.
            StackInactivityTimeout = 180;

            AutoIncreaseLevel = false;

            IsFailSafeLoggingEnabled = true;

            // Taken from MessageFormatList, so the default format is defined outside this class.
            DefaultMessageFormat = MessageFormatList.DefaultMessageFormat;

            DefaultLoggingMode = LoggingMode.Synchronous;

            GetCallingMethodDetails = true;

            GetEnvironmentInfo = true;

            // The starting size is 100; MaxDuplicates below starts at 10.
            DefaultBufferSize = 100;

            MaxDuplicates = 10;

            // 1 takes the first frame outside this library as the caller.
            SkipFrames = 1;
        }

        public static LoggingMode DefaultLoggingMode
        { get; set; }

        public static string DefaultMessageFormat
        { get; set; }

        public static int DefaultMaxLogEntries
        { get; set; }

        public static RollingStyle DefaultFileRollingStyle
        { get; set; }

        public static RollingTimePeriod DefaultRollingTimePeriod
        { get; set; }

        public static int DefaultFileRollingMaxArchiveFiles
        { get; set; }

        public static string DefaultDateFormat
        { get; set; }

        public static bool IsDebugEnabled
        { get; set; }

        public static bool IsInfoEnabled
        { get; set; }

        public static bool IsWarnEnabled
        { get; set; }

        public static bool IsErrorEnabled
        { get; set; }

        public static bool IsFatalEnabled
        { get; set; }

        public static bool IgnoreDuplicates
        { get; set; }

        public static int StackInactivityTimeout
        { get; set; }

        public static bool AutoIncreaseLevel
        { get; set; }

        public static bool IsFailSafeLoggingEnabled
        { get; set; }

        public static bool GetCallingMethodDetails
        { get; set; }

        public static bool GetEnvironmentInfo
        { get; set; }

        public static int DefaultBufferSize
        { get; set; }

        public static int MaxDuplicates
        { get; set; }

        public static int SkipFrames
        { get; set; }
    }
}
